namespace Mint.RennoVia.Contract
{
    using System;

    using System.Runtime.InteropServices;

    /// <summary>
    /// Snapshot of balance, limits and log capacity returned by IRennoVia.GetStatus; all values are
    /// plain integers in the chip's own units.
    /// </summary>
    [Guid("16A738D6-B6C8-475A-9FD7-DF516CE19102")]
    public interface IRennoViaStatus
    {
        /// <summary>
        /// Gets RennoVia's balance
        /// </summary>
        int Balance { get; }

        /// <summary>
        /// Gets credit log count remained
        /// </summary>
        int CreditLogCountRemaining { get; }

        /// <summary>
        /// Gets credit log count
        /// </summary>
        int CreditLogCount { get; }

        /// <summary>
        /// GEts debit log count remained
        /// </summary>
        int DebitLogCountRemaining { get; }

        /// <summary>
        /// Gets debit log count
        /// </summary>
        int DebitLogCount { get; }

        /// <summary>
        /// Gets maximum amount of credit allowed
        /// </summary>
        int MaxCreditAllowed { get; }

        /// <summary>
        /// Gets max amount debit allowed
        /// </summary>
        int MaxDebitAllowed { get; }
    }
}
