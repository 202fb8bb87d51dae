namespace Mint.RennoVia.Api
{
    using System.Runtime.InteropServices;
    using Mint.RennoVia.Contract;
    /// <summary>
    /// Used to create the RennoVia object. 
    /// </summary>
    [ComVisible(true)]
    [Guid("9A467401-7D5D-4D2C-842A-EEFE37DC791A")]
    public interface IRennoViaFactory
    {
        /// <summary>
        /// Creates a RennoVia instance. 
        /// </summary>
        /// <returns>A RennoVia object</returns>
        IRennoVia CreateRennoVia();
    }
}
