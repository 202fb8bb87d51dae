/*
 * COM-visible contract that exposes two read-only factories, one for RennoVia objects and one for
 * messages.
 */
namespace Mint.RennoVia.Api
{
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Interface for RennoViaContainer
    /// </summary>
    [ComVisible(true)]
    [Guid("A40164B3-777B-4C98-845D-8B5347617543")]
    public interface IRennoViaContainer
    {
        IRennoViaFactory RennoViaFactory
        {
            get;
        }

        IMessageFactory MessageFactory
        {
            get;
        }
    }
}
