/*
 * COM-visible contract for turning a base64 string into a message and for building a value request
 * from a payee, an amount and a currency.
 */
namespace Mint.RennoVia.Api
{
    using Mint.RennoVia.Contract;
    using System.Runtime.InteropServices;
    [ComVisible(true)]
    [Guid("6968A682-23FB-4BF4-889A-3B3DC2BC0521")]
    public interface IMessageFactory
    {
        IMessage ToMessage(string base64Message);
        IValueRequestMessage CreateValueRequestMessage(
            string  payeeId,
            int amount,
            CurrencyCode currencyCode);

    }
}
