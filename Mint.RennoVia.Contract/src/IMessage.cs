namespace Mint.RennoVia.Contract
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Base interface for messages that are passed around as base 64 text; both value and value
    /// request messages implement it.
    /// </summary>
    [Guid("F4E7A8BA-71F5-4ECE-99C4-19A0F3AF5518")]
    public interface IMessage
    {
        /// <summary>
        /// Converts message to base 64 encoded string
        /// </summary>
        /// <returns>Base 64 encoded string of the message</returns>
        string ToBase64String();
    }
}
