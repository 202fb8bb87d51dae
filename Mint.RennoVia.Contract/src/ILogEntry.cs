namespace Mint.RennoVia.Contract
{
    using System;

    using System.Runtime.InteropServices;

    /// <summary>
    /// Fixed COM interface GUID; changing it breaks COM clients bound to this interface.
    /// </summary>
    [Guid("4D3BC586-A586-4A60-B5CC-6492E1193A9E")]
    public interface ILogEntry
    {
        /// <summary>
        /// Gets the amount transferred
        /// </summary>
        int Amount { get; }

        /// <summary>
        /// Gets the challenge ID provided by the payee
        /// </summary>
        int Challenge { get; }

        /// <summary>
        /// Gets the log entry index in cardholders transaction log
        /// </summary>
        int Index { get; }

        /// <summary>
        /// Gets log entry type
        /// </summary>
        LogType LogType { get; }

        /// <summary>
        /// Gets the Payee RennoVia ID
        /// </summary>
        string PayeeId { get; }

        /// <summary>
        /// Gets the Payer RennoVia ID
        /// </summary>
        string PayerId { get; }

        /// <summary>
        /// Gets the date when the transaction occurred
        /// </summary>
        DateTime TransactionTime { get; }
    }
}
