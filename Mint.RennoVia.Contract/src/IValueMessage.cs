namespace Mint.RennoVia.Contract
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Message produced by a payer chip in answer to a value request; Value holds the TLV payload
    /// that LoadValueMessage consumes on the payee side.
    /// </summary>
    [Guid("7E5205B4-7B42-4CEE-8E0A-992703950DE8")]
    public interface IValueMessage : IMessage
    {
        /// <summary>
        /// Gets requested transaction amount (indicated in currency details)
        /// </summary>
        int Amount { get; }

        /// <summary>
        /// Gets the annotation field associated with the request.
        /// </summary>
        string Annotation { get; }

        /// <summary>
        /// Gets the challenge ID of the request
        /// </summary>
        int Challenge { get; }

        /// <summary>
        /// Gets the currency code (Part 4 section 9.3.5 – in Table 34)
        /// </summary>
        CurrencyCode CurrencyCode { get; }

        /// <summary>
        /// Gets the Payee’s RennoVia ID 
        /// </summary>
        string PayeeId { get; }

        /// <summary>
        /// Gets the Payer's RennoVia ID
        /// </summary>
        string PayerId { get; }

        /// <summary>
        /// Gets the Payer RennoVia root certificate 
        /// </summary>
        byte[] PayerCertificate { get; }

        /// <summary>
        /// Gets the TLV encoded RennoVia value message
        /// </summary>
        byte[] Value { get; }

        /// <summary>
        /// Gets RennoVia version
        /// </summary>
        string RennoViaVersion { get; }

        /// <summary>
        /// Gets the time when the RennoVia created the message
        /// </summary>
        DateTime CreatedTime { get; }
    }
}
