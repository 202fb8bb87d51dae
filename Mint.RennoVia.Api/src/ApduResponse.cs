namespace Mint.RennoVia.Api
{
    internal sealed class ApduResponse
    {
        // outData 256 bytes, status 2 bytes.
        public const int MAX_DATA_SIZE = 256;
        public const int STATUS_SIZE = 2;

        /// <summary>
        /// writable only from this class 
        /// </summary>
        internal int Status {
            get;
            private set;
        }
        /// <summary>
        /// writable only from this class 
        /// </summary>
        internal byte[] Data
        {
            get;
            private set;
        }

        internal ApduResponse(int status, byte[] data)
        { 
            Status = status;
            Data = data;
        }
    }
}
