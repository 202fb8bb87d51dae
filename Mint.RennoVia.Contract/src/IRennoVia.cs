namespace Mint.RennoVia.Contract
{
    using System;

    using System.Runtime.InteropServices;

    /// <summary>
    /// Main entry contract for a chip; the GUID identifies it to COM clients and must stay stable.
    /// </summary>
    [Guid("F406883F-F750-4F7E-8703-F86DFD531EBC")]
    public interface IRennoVia
    {
        /// <summary>
        /// Gets the RennoVia ID
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the RennoVia Certificate
        /// </summary>
        byte[] Certificate { get; }

        /// <summary>
        /// Gets the account currency code (Part 4 section 9.3.5 : Table 34)
        /// </summary>
        CurrencyCode CurrencyCode { get; }

        /// <summary>
        /// Gets RennoVia version
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Gets RennoVia status
        /// </summary>
        /// <returns>RennoViaStatus</returns>
        IRennoViaStatus GetStatus();

        /// <summary>
        /// Loads ValueMessage
        /// </summary>
        /// <param name="valueMessage">IValueMessage</param>
        void LoadValueMessage(IValueMessage valueMessage);

        /// <summary>
        /// Creates ValueMessage for corresponding ValueRequestMessage
        /// </summary>
        /// <param name="request">IValueRequestMessage</param>
        /// <returns>IValueMessage</returns>
        IValueMessage CreateValueMessage(IValueRequestMessage request);

        /// <summary>
        /// Gets last ValueMessage created by the RennoVia with specified annotation string
        /// </summary>
        /// <param name="annotation">Annotation string</param>
        /// <returns>IValueMessage</returns>
        /// <remarks>If an available ValueMessage is not found, return null.</remarks>
        IValueMessage GetLastCreatedValueMessage(string annotation);

        /// <summary>
        /// Reads RennoVia transactionLog
        /// </summary>
        /// <param name="logType">Log type</param>
        /// <param name="startIndex">Start index of the log</param>
        /// <param name="numOfEntries">Number of entries to retrieve</param>
        /// <returns>Array of ILogEntry</returns>
        ILogEntry[] ReadTransactionLog(LogType logType, int startIndex, int numOfEntries);

        /// <summary>
        /// Confirms the id is valid RennoVia Id
        /// </summary>
        /// <param name="rennoViaId">RennoVia Id to be verified</param>
        /// <returns>true, valid id.  false, invalid id.</returns>
        bool IsValidId(string rennoViaId);
    }
}
