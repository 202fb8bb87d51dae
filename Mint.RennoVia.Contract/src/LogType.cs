/*
 * Selects credit or debit entries; ReadTransactionLog takes it and each ILogEntry reports it.
 */
namespace Mint.RennoVia.Contract
{
    public enum LogType
    {
        CREDIT = 0x0,

        DEBIT = 0x1
    }
}
