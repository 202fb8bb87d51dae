/*
 * Runs one payment between two cards from the command line: card 2 asks for an amount, card 1 pays
 * it, and card 2 loads the value and prints its credit log. Both cards come from one container,
 * and messages pass between them only as Base64 text that the message factory parses back. Before
 * each card is created or used, UseCard selects that card, so calls on a card must follow its own
 * UseCard. The exit code is 2 for bad arguments, 1 for any exception and 0 on success.
 */
using System;
using Mint.RennoVia.Api;
using Mint.RennoVia.Contract;

namespace Mint.RennoVia.Example
{
    /// <summary>
    /// Card 2 asks card 1 for an amount, card 1 pays it and card 2 loads the value.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int amount;
            // A missing, non-integer or negative amount prints the usage line; zero is accepted,
            // so "0" runs a zero payment while "-5" exits with 2.
            if (args.Length < 1 || !int.TryParse(args[0], out amount) || amount < 0)
            {
                Console.Error.WriteLine("usage: mono MintRennoViaExample.exe AMOUNT [ANNOTATION]");
                return 2;
            }
            string annotation = args.Length > 1 ? args[1] : "Example payment";

            try
            {
                RennoViaContainer container = new RennoViaContainer();

                // The card is selected before each factory call here, and again below before each
                // card's own operations.
                UseCard(1);
                IRennoVia payer = container.RennoViaFactory.CreateRennoVia();
                PrintCard("Card 1", payer);
                UseCard(2);
                IRennoVia payee = container.RennoViaFactory.CreateRennoVia();
                PrintCard("Card 2", payee);

                // The request carries the payee's own id and currency, so the payer learns where
                // the value goes and in which currency.
                IValueRequestMessage request = container.MessageFactory.CreateValueRequestMessage(payee.Id, amount, payee.CurrencyCode);
                request.Annotation = annotation;
                string requestText = request.ToBase64String();
                Console.WriteLine("Value request from card 2: " + requestText);

                UseCard(1);
                // The cast throws if the text parses to another message kind, and the catch below
                // turns that into exit code 1.
                IValueRequestMessage received = (IValueRequestMessage)container.MessageFactory.ToMessage(requestText);
                string valueText = payer.CreateValueMessage(received).ToBase64String();
                Console.WriteLine("Value message from card 1: " + valueText);
                Console.WriteLine("Card 1 balance: " + payer.GetStatus().Balance);

                UseCard(2);
                payee.LoadValueMessage((IValueMessage)container.MessageFactory.ToMessage(valueText));
                IRennoViaStatus status = payee.GetStatus();
                Console.WriteLine("Card 2 balance: " + status.Balance);
                // Status is read after the load, so reading from index 0 for CreditLogCount
                // entries covers the log as it stands after this payment.
                foreach (ILogEntry entry in payee.ReadTransactionLog(LogType.CREDIT, 0, status.CreditLogCount))
                {
                    Console.WriteLine("Card 2 credit {0}: {1} from {2}, challenge {3}, at {4:MM-dd HH:mm}",
                        entry.Index, entry.Amount, entry.PayerId, entry.Challenge, entry.TransactionTime);
                }
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception's message is printed, for card errors and failed casts alike.
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        private static void UseCard(int card)
        {
            // Stands for moving to the other card's reader: the stand-in reads RENNOVIA_CARD at each connect.
            Environment.SetEnvironmentVariable("RENNOVIA_CARD", card.ToString());
        }

        /// <summary>
        /// GetStatus queries the card, so the matching card must be selected before this is called.
        /// </summary>
        private static void PrintCard(string name, IRennoVia card)
        {
            Console.WriteLine("{0}: id {1}, currency {2}, version {3}, balance {4}",
                name, card.Id, card.CurrencyCode, card.Version, card.GetStatus().Balance);
        }
    }
}
