/*
 * Tests the RennoVia card API end to end against simulated reader cards, where card 1 pays and
 * card 2 receives. Insert picks the card through an environment variable and opens a new
 * connection, so every call sees whichever card was chosen last. Pay builds a payment request
 * addressed to card 2 and has card 1 sign it as a value message. Card balances and logs persist
 * across tests, so assertions compare before and after states. Parallel runs are switched off
 * because the variable is process-wide.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Mint.RennoVia.Api;
using Mint.RennoVia.Contract;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mint.RennoVia.Tests
{
    /// <summary>
    /// Runs against the cards of the reader stand-in in stubs/; their state lives as long as the
    /// test process, so each test checks changes rather than absolute balances.
    /// </summary>
    public class CardTests
    {
        private const string Card1Id = "1111222233334444";
        private const string Card2Id = "5555666677778884";

        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own container and
        /// factories; only the card state is shared.
        /// </summary>
        private readonly RennoViaContainer mContainer = new RennoViaContainer();

        private IRennoVia Insert(int card)
        {
            // The stand-in puts card RENNOVIA_CARD in the reader at each connect.
            Environment.SetEnvironmentVariable("RENNOVIA_CARD", card.ToString());
            // The variable must be set before CreateRennoVia, because the card is chosen at
            // connect time.
            return mContainer.RennoViaFactory.CreateRennoVia();
        }

        private IValueMessage Pay(int amount, int challenge, string annotation)
        {
            IValueRequestMessage request = mContainer.MessageFactory.CreateValueRequestMessage(Card2Id, amount, CurrencyCode.EUR);
            request.Challenge = challenge;
            request.Annotation = annotation;
            // Card 1 answers the request, so it is the payer and card 2, named in the request, is
            // the payee.
            return Insert(1).CreateValueMessage(request);
        }

        [Fact]
        public void CardReportsIdentityStatusAndCertificate()
        {
            IRennoVia card = Insert(2);

            Assert.Equal(Card2Id, card.Id);
            Assert.Equal(CurrencyCode.EUR, card.CurrencyCode);
            Assert.Equal("1.2", card.Version);
            IRennoViaStatus status = card.GetStatus();
            // Used and remaining entries add up to a fixed log capacity of 1000, whatever earlier
            // tests have written.
            Assert.Equal(1000, status.CreditLogCount + status.CreditLogCountRemaining);
            Assert.Equal(1000, status.DebitLogCount + status.DebitLogCountRemaining);
            Assert.Equal(500000, status.MaxCreditAllowed);
            Assert.Equal(500000, status.MaxDebitAllowed);
            // The certificate subject carries the card id as its common name.
            Assert.Contains("CN=" + Card2Id, new X509Certificate2(card.Certificate).Subject);
            Assert.True(MessageFactory.Instance.VerifyCertificate(card.Certificate));
        }

        [Fact]
        public void IsValidIdChecksTheCheckDigit()
        {
            IRennoVia card = Insert(1);

            Assert.True(card.IsValidId(Card2Id));
            // Changing only the last digit of a valid id must fail, and non-digit characters must
            // also fail.
            Assert.False(card.IsValidId("5555666677778885"));
            Assert.False(card.IsValidId("55556666777788AB"));
        }

        [Theory]
        [InlineData(31337)]
        [InlineData(0)]
        public void PayerCardPaysARequest(int challenge)
        {
            IRennoViaStatus before = Insert(1).GetStatus();

            IValueMessage message = Pay(250, challenge, "Invoice 7");

            Assert.Equal(Card1Id, message.PayerId);
            Assert.Equal(Card2Id, message.PayeeId);
            Assert.Equal(250, message.Amount);
            Assert.Equal(CurrencyCode.EUR, message.CurrencyCode);
            Assert.Equal(challenge, message.Challenge);
            Assert.Equal("Invoice 7", message.Annotation);
            IRennoViaStatus after = Insert(1).GetStatus();
            // Only the change is checked, because earlier tests have already spent from card 1.
            Assert.Equal(before.Balance - 250, after.Balance);
            Assert.Equal(before.DebitLogCount + 1, after.DebitLogCount);
        }

        [Fact]
        public void PayeeCardLoadsAVerifiedValueMessage()
        {
            string text = Pay(120, 99, "Coffee").ToBase64String();

            // Parsing the Base64 text gives back a value message with the same fields as the one
            // card 1 created.
            var received = Assert.IsAssignableFrom<IValueMessage>(mContainer.MessageFactory.ToMessage(text));
            Assert.Equal(Card1Id, received.PayerId);
            Assert.Equal(Card2Id, received.PayeeId);
            Assert.Equal(120, received.Amount);
            Assert.Equal(99, received.Challenge);
            Assert.Equal("Coffee", received.Annotation);
            Assert.Equal("1.2", received.RennoViaVersion);

            IRennoVia payee = Insert(2);
            IRennoViaStatus before = payee.GetStatus();
            payee.LoadValueMessage(received);
            IRennoViaStatus after = payee.GetStatus();

            Assert.Equal(before.Balance + 120, after.Balance);
            // The newest credit entry sits at index CreditLogCount - 1, so reading one entry from
            // there returns this load.
            ILogEntry entry = Assert.Single(payee.ReadTransactionLog(LogType.CREDIT, after.CreditLogCount - 1, 1));
            Assert.Equal(LogType.CREDIT, entry.LogType);
            Assert.Equal(Card1Id, entry.PayerId);
            Assert.Equal(Card2Id, entry.PayeeId);
            Assert.Equal(120, entry.Amount);
            Assert.Equal(99, entry.Challenge);
        }

        [Fact]
        public void LastCreatedValueMessageIsReadBack()
        {
            // Card 2 only ever receives in these tests, so it has no created message to return.
            Assert.Null(Insert(2).GetLastCreatedValueMessage("none"));

            IValueMessage created = Pay(40, 5, "Parking");
            IValueMessage last = Insert(1).GetLastCreatedValueMessage("Parking again");

            // The signed value bytes match the earlier message; only the annotation passed here
            // replaces the old one.
            Assert.Equal(created.Value, last.Value);
            Assert.Equal("Parking again", last.Annotation);
        }

        [Fact]
        public void TransactionLogIsReadInOrderAndClipped()
        {
            Pay(11, 1, null);
            Pay(12, 2, null);
            IRennoVia card = Insert(1);
            int count = card.GetStatus().DebitLogCount;

            // Asking for 5 entries from count - 2 returns only the 2 that exist, oldest first.
            ILogEntry[] entries = card.ReadTransactionLog(LogType.DEBIT, count - 2, 5);

            Assert.Equal(2, entries.Length);
            Assert.Equal(new[] { count - 2, count - 1 }, new[] { entries[0].Index, entries[1].Index });
            Assert.Equal(new[] { 11, 12 }, new[] { entries[0].Amount, entries[1].Amount });
            Assert.Equal(LogType.DEBIT, entries[1].LogType);
            // Starting at count is past the newest entry, which gives an empty array rather than
            // an error; a negative start throws instead.
            Assert.Empty(card.ReadTransactionLog(LogType.DEBIT, count, 1));
            Assert.Throws<ArgumentException>(() => card.ReadTransactionLog(LogType.DEBIT, -1, 1));
        }

        [Fact]
        public void AmountOverTheBalanceIsRefused()
        {
            int balance = Insert(1).GetStatus().Balance;

            var error = Assert.Throws<RennoViaException>(() => Pay(balance + 1, 0, null));

            // A refused payment surfaces as RennoViaException with the card's error code and
            // message.
            Assert.Equal(0x6A82, error.ErrorCode);
            Assert.Equal("Insufficient value available.", error.Message);
            // The failed payment must leave the balance unchanged.
            Assert.Equal(balance, Insert(1).GetStatus().Balance);
        }

        [Fact]
        public void AlteredValueMessageIsRefused()
        {
            IValueMessage message = Pay(10, 3, null);
            byte[] packet = Convert.FromBase64String(message.ToBase64String());
            // Change the amount: the last byte of its OCTET STRING lies 33 bytes into the value data.
            int valueStart = BitConverter.ToString(packet).IndexOf(BitConverter.ToString(message.Value)) / 3;
            packet[valueStart + 33] ^= 0x01;

            // Flipping one bit of the amount must make parsing throw IOException, because the
            // signed content no longer matches.
            Assert.Throws<IOException>(() => mContainer.MessageFactory.ToMessage(Convert.ToBase64String(packet)));
        }

        [Fact]
        public void CertificateNotFromTheCaOrRevokedIsRefused()
        {
            // The certificate file is read from the test output directory.
            byte[] untrusted = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "untrusted.cer"));

            Assert.False(MessageFactory.Instance.VerifyCertificate(untrusted));

            // The stand-in's third card holds a certificate that the CA's revocation list revokes.
            IValueRequestMessage request = mContainer.MessageFactory.CreateValueRequestMessage(Card2Id, 10, CurrencyCode.EUR);
            // Card 3 still creates and signs the message; the revocation is only detected when the
            // message is parsed.
            string text = Insert(3).CreateValueMessage(request).ToBase64String();
            Assert.Throws<IOException>(() => mContainer.MessageFactory.ToMessage(text));
        }
    }
}
