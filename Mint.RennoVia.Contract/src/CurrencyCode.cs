/*
 * Currencies an account or message may use, each with an explicit integer value.
 */
namespace Mint.RennoVia.Contract
{
    public enum CurrencyCode
    {
        CHF = 0,

        CAD = 1,

        USD = 2,

        EUR = 3,

        GBP = 4,

        JPY = 5,

        AUD = 6,

        INR = 7,

        RUB = 8
    }
}
