/*
 * Tests the message factory: a value request with all optional fields survives a Base64 round
 * trip, bad creation arguments raise ArgumentException, and empty, oversized or wrongly tagged
 * Base64 input raises IOException.
 */
using System;
using System.IO;
using Mint.RennoVia.Api;
using Mint.RennoVia.Contract;
using Xunit;

namespace Mint.RennoVia.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// The factory accepts this id, while the test below shows the same digits ending in 6 are
        /// rejected.
        /// </summary>
        private const string PayeeId = "1234567890123452";

        private readonly IMessageFactory mFactory = new RennoViaContainer().MessageFactory;

        /// <summary>
        /// A zero challenge is included so a zero value must also come back unchanged rather than
        /// be lost.
        /// </summary>
        [Theory]
        [InlineData(0x12345678)]
        [InlineData(0)]
        public void ValueRequestSurvivesBase64RoundTrip(int challenge)
        {
            IValueRequestMessage request = mFactory.CreateValueRequestMessage(PayeeId, 1500, CurrencyCode.EUR);
            request.Challenge = challenge;
            request.Annotation = "Invoice 42";
            request.ResponseAddress = "http://localhost/pay";

            // IsAssignableFrom checks that the parsed message is a value request and returns it
            // typed for the field checks.
            var parsed = Assert.IsAssignableFrom<IValueRequestMessage>(mFactory.ToMessage(request.ToBase64String()));

            Assert.Equal(PayeeId, parsed.PayeeId);
            Assert.Equal(1500, parsed.Amount);
            Assert.Equal(CurrencyCode.EUR, parsed.CurrencyCode);
            Assert.Equal(challenge, parsed.Challenge);
            Assert.Equal("Invoice 42", parsed.Annotation);
            Assert.Equal("http://localhost/pay", parsed.ResponseAddress);
        }

        [Fact]
        public void InvalidRequestArgumentsAreRejected()
        {
            Assert.Throws<ArgumentException>(() => mFactory.CreateValueRequestMessage("1234567890123456", 1, CurrencyCode.EUR));
            Assert.Throws<ArgumentException>(() => mFactory.CreateValueRequestMessage("not a number", 1, CurrencyCode.EUR));
            Assert.Throws<ArgumentException>(() => mFactory.CreateValueRequestMessage(PayeeId, -1, CurrencyCode.EUR));
        }

        [Fact]
        public void MalformedMessagesAreRejected()
        {
            Assert.Throws<IOException>(() => mFactory.ToMessage(string.Empty));
            // Valid Base64 of 2052 characters must still be rejected.
            Assert.Throws<IOException>(() => mFactory.ToMessage(new string('A', 2052)));
            // Root tag is a SEQUENCE instead of the message packet tag.
            Assert.Throws<IOException>(() => mFactory.ToMessage(Convert.ToBase64String(
                new byte[] { 0x30, 0x0A, 0x30, 0x08, 0xA0, 0x03, 0x0A, 0x01, 0x01, 0xA2, 0x01, 0xA1 })));
            // Well-formed packet whose inner payload tag is neither a request nor a value message.
            Exception unknown = Assert.Throws<IOException>(() => mFactory.ToMessage(Convert.ToBase64String(
                new byte[] { 0x60, 0x0A, 0x30, 0x08, 0xA0, 0x03, 0x0A, 0x01, 0x01, 0xA2, 0x01, 0xA5 })));
            // Checking the text ties this failure to the unknown-payload case rather than to any
            // other parse error.
            Assert.Contains("Unknown inner packet", unknown.Message);
        }
    }
}
