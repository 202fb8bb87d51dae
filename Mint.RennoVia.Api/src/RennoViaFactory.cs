/*
 * Singleton factory handed to COM clients through the container. CreateRennoVia makes a new
 * RennoVia on each call. The internal members hide the base ones and forward to them, giving the
 * rest of this assembly the Core parsing helpers and converter.
 */
namespace Mint.RennoVia.Api
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using Mint.RennoVia.Contract;
    using Mint.RennoVia.Core;
    [ComVisible(true)]
    [Guid("81DD784C-ED8C-44B7-9963-AD60AF0C2F58")]
    [ClassInterface(ClassInterfaceType.None)]
    public class RennoViaFactory : Mint.RennoVia.Core.RennoViaFactory, IRennoViaFactory
    {
        /// <summary>
        /// Created eagerly at type load; the accessor and RennoVia take their converter from this
        /// instance.
        /// </summary>
        private static RennoViaFactory sInstance = new RennoViaFactory();

        public static RennoViaFactory Instance
        {
            get
            {
                return sInstance;
            }
        }

        private RennoViaFactory()
        {
        }

        /// <summary>
        /// Each call returns a fresh object; nothing is cached in the factory.
        /// </summary>
        public override IRennoVia CreateRennoVia()
        {
            return new RennoVia();
        }
        /// <summary>
        /// Forwards the raw bytes untouched to the Core implementation; no checks are made here.
        /// </summary>
        internal new RennoViaInfo CreateRennoViaInfo(byte[] rawData)
        {
            return base.CreateRennoViaInfo(rawData);
        }
        internal new IRennoViaStatus CreateRennoViaStatus(byte[] rawData)
        {
            return base.CreateRennoViaStatus(rawData);
        }
        internal new ILogEntry CreateLogEntry(LogType logType, int index, byte[] rawData)
        {
            return base.CreateLogEntry(logType, index, rawData);
        }

        internal new IConverter Converter
        {
            get 
            {
                return base.Converter;
            }
        }

    }

}
