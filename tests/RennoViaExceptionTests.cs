/*
 * Tests that RennoViaException keeps its optional error code through BinaryFormatter serialization
 * and that ToString shows the code in hex only when one is set.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Mint.RennoVia.Contract;
using Xunit;

namespace Mint.RennoVia.Tests
{
    public class RennoViaExceptionTests
    {
        /// <summary>
        /// Serializes into memory, rewinds and deserializes, so the returned object is rebuilt only
        /// from the serialized data.
        /// </summary>
        private static RennoViaException RoundTrip(RennoViaException exception)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, exception);
                // Without rewinding, Deserialize would start at the end of the stream.
                stream.Position = 0;
                return (RennoViaException)formatter.Deserialize(stream);
            }
        }

        [Fact]
        public void ErrorCodeSurvivesSerializationAndShowsInHex()
        {
            RennoViaException copy = RoundTrip(new RennoViaException("Insufficient value available.", 0x6A82));

            Assert.Equal(0x6A82, copy.ErrorCode);
            Assert.Equal("Insufficient value available.", copy.Message);
            // 0x6A82 is expected in the text as uppercase hex after the padded label.
            Assert.Contains("Error Code:       6A82", copy.ToString());
        }

        [Fact]
        public void MissingErrorCodeStaysNull()
        {
            RennoViaException copy = RoundTrip(new RennoViaException("No RennoVia found."));

            // An absent code stays null rather than becoming zero.
            Assert.Null(copy.ErrorCode);
            Assert.DoesNotContain("Error Code", copy.ToString());
        }
    }
}
