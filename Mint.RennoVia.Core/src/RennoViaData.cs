namespace Mint.RennoVia.Core
{
    /// <summary>
    /// This static class contains a number of constants and configuration for the RennoVia
    /// API.
    /// </summary>
    public static class RennoViaData
    {
        /// <summary>
        /// Size (in bytes) of a RennoVia amount.
        /// 
        /// Max value = 16777215 (15 bits representing standard monetary units, and 9 bits 
        /// used for fractional units).
        /// </summary>
        public const int SIZE_AMOUNT = 3;

        /// <summary>
        /// Size (in bytes) of a boolean value.
        /// </summary>
        public const int SIZE_BOOLEAN = 1;

        /// <summary>
        /// Size (in bytes) of a transaction challenge value.
        /// </summary>
        public const int SIZE_CHALLENGE = 4;

        ///<summary>
        /// Size (in bytes) of a currency code value.
        ///</summary>
        public const int SIZE_CURRENCY_CODE = 1;

        /// <summary>
        /// Size (in bytes) of a RennoVia ID.
        /// </summary>
        public const int SIZE_RENNOVIA_ID = 8;

        /// <summary>
        /// Size (in bytes) of a RennoVia version.
        /// </summary>
        public const int SIZE_RENNOVIA_VERSION = 1;

        /// <summary>
        /// Size (in bytes) of a Transaction Authentication Code value.
        /// </summary>
        public const int SIZE_TAC = 24;

        /// <summary>
        /// Size (in bytes) of a certificate signature.
        /// </summary>
        public const int SIZE_SIGNATURE = 128;

        /// <summary>
        /// Size (in bytes) of a RennoVia timestamp.
        /// </summary>
        public const int SIZE_TIMESTAMP = 3;

        /// <summary>
        /// Size (in bytes) of the identity component in a RennoVia device certificate.
        /// </summary>
        internal const int SIZE_CHIP_INFO = 27;

        /// <summary>
        /// Maximum number of log (un)loads per RennoVia.
        /// </summary>
        public const int MAX_LOG_COUNT = 65535;
    }
}
