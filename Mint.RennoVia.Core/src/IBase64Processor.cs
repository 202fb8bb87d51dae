using System;

namespace Mint.RennoVia.Core
{
    /// <summary>
    /// Abstraction of Base64 encoding/decoding mecahnism.
    /// 
    /// Allows potential implementation of more efficient implementations (non .NET framework).
    /// </summary>
    internal interface IBase64Processor
    {
        /// <summary>
        /// Decode base64 encoded character string.
        /// </summary>
        /// <param name="base64String">Base64 encoded character string.</param>
        /// <returns>Decoded data.</returns>
        byte[] Decode(String base64String);

        /// <summary>
        /// Encode data into a base64 encoded character string.
        /// </summary>
        /// <param name="data">Data to encode.</param>
        /// <returns>Encoded string.</returns>
        String Encode(byte[] data);
    }
}
