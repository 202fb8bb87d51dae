namespace Mint.RennoVia.Contract
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Marked serializable so the exception and its error code can cross serialization boundaries;
    /// the special constructor and GetObjectData below keep the code.
    /// </summary>
    [System.Serializable]
    public class RennoViaException : System.Exception
    {
        /// <summary>
        /// Gets RennoVia card Error code.
        /// </summary>
        public int? ErrorCode { get; private set; }

        /// <summary>
        /// Initializes a new instance of the RennoViaException class.
        /// </summary>
        /// <param name="message">Error message.</param>
        public RennoViaException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RennoViaException class.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="errorCode">Error code.</param>
        public RennoViaException(string message, int errorCode) : base(message)
        {
            // ErrorCode stays null unless one of the overloads taking an error code is used.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the RennoViaException class.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="innerException">Inner exception.</param>
        public RennoViaException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RennoViaException class.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="errorCode">Error code.</param>
        /// <param name="innerException">Inner exception.</param>
        public RennoViaException(string message, int errorCode, System.Exception innerException) : base(message, innerException)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the RennoViaException class.
        /// </summary>
        public RennoViaException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : 
                base(info, context)
        {
            // Reading a missing "ErrorCode" entry throws, so the catch leaves ErrorCode null when
            // the serialized exception had none.
            if (info != null)
            {
                // code is nullable
                try
                {
                    this.ErrorCode = info.GetInt32("ErrorCode");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Gets object data of the RennoViaException
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Streaming context.</param>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);

            if (info != null)
            {
                // The value is written only when present, which is why deserialization has to
                // tolerate its absence.
                if (this.ErrorCode != null)
                {
                    info.AddValue("ErrorCode", this.ErrorCode);
                }
            }
        }

        /// <summary>
        /// Returns exception string.
        /// </summary>
        public override string ToString()
        {
            string s = base.ToString();

            if (this.ErrorCode != null)
            {
                // Formats the code as hexadecimal right-aligned in ten characters, e.g. 27265
                // becomes "      6A81".
                s = string.Format("{0} \nError Code: {1,10:X}", s, this.ErrorCode);
            }

            return s;
        }
    }
}
