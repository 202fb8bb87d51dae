namespace Mint.RennoVia.Api
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    /// <summary>
    /// Container class to generate RennoVia factories.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("697718D0-A6F1-4991-9BC2-31EAA918DDF5")]
    [ComVisible(true)]
    public class RennoViaContainer : IRennoViaContainer
    {
        /// <summary>
        /// Gets the RennoViaFactory.
        /// </summary>
        public IRennoViaFactory RennoViaFactory
        {
            get
            {
                return Api.RennoViaFactory.Instance;
            }
        }
 
        /// <summary>
        /// Gets the MessageFactory.
        /// </summary>
        public IMessageFactory MessageFactory
        {
            get
            {
                return Api.MessageFactory.Instance;
            }
        }
    }
}
