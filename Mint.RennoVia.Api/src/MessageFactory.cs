/*
 * Singleton message factory handed to COM clients. It inherits from the Core factory and
 * implements IMessageFactory without declaring any of those members itself, so they come from the
 * base class.
 */
namespace Mint.RennoVia.Api
{
    using System;
    using System.Runtime.InteropServices;
    using Mint.RennoVia.Core;
    using Mint.RennoVia.Contract;
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("A8D32D5F-B096-4B4F-8509-CFB6DDBBFD17")]
    [ComVisible(true)]
    public class MessageFactory : Mint.RennoVia.Core.MessageFactory, IMessageFactory 
    {
        private static MessageFactory sInstance = new MessageFactory();

        public static MessageFactory Instance
        {
            get
            {
                return sInstance ;
            }
        }

        private MessageFactory()
        {
        }

        /// <summary>
        /// Hides the base method with an internal one that forwards the three arguments unchanged,
        /// so code in this assembly can call it through this type.
        /// </summary>
        internal new IValueMessage CreateValueMessage(byte[] derValueData, 
                                                      byte[] payerCertificate,
                                                      string annotation) 
        {
            return base.CreateValueMessage(derValueData, payerCertificate, annotation);
        }

    }

}
