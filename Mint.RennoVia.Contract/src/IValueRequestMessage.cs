namespace Mint.RennoVia.Contract
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Request built by the payee and handed to the payer chip's CreateValueMessage; the challenge
    /// and annotation come back in the resulting value message.
    /// </summary>
    [Guid("CEDBC001-2CA4-4B76-8DF1-8BCAEF829C99")]
    public interface IValueRequestMessage : IMessage
    {
        /// <summary>
        /// Gets or sets requested transaction amount (indicated in currency details)
        /// </summary>
        int Amount { get; set; }

        /// <summary>
        /// Gets or sets the annotation field which allows merchants to
        /// communicate transaction details to consumer
        /// </summary>
        string Annotation { get; set; }

        /// <summary>
        /// Gets or sets the currency code (Part 4 section 9.3.5 – in Table 34)
        /// </summary>
        CurrencyCode CurrencyCode { get; set; }

        /// <summary>
        /// Gets or sets the Payee’s RennoVia Id
        /// </summary>
        string PayeeId { get; set; }

        /// <summary>
        /// Gets or sets the challenge ID (could be a transaction ID or invoice number)
        /// which allows the merchant to associate transactions in their transaction
        /// log with transactions in RennoVia
        /// </summary>
        int Challenge { get; set; }

        /// <summary>
        /// Gets or sets optional URL that Payee uses to pass value message to the Payer
        /// </summary>
        string ResponseAddress { get; set; }
    }
}
