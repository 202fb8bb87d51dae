/*
 * Implements IRennoVia on top of RennoViaAccessor, turning raw chip replies into value messages,
 * log entries, info and status objects through the shared factories. Each chip operation wraps its
 * accessor in a using block, so the controller is reset even when a step throws. The certificate
 * and the identity info are cached per instance, while status and logs are read fresh each time.
 * Factory IOExceptions are rethrown as RennoViaException carrying the original exception text.
 */
namespace Mint.RennoVia.Api
{
    using Mint.RennoVia.Core;
    using System;
    using Mint.RennoVia.Contract;
    using System.IO;

    /// <summary>
    /// Each operation opens and closes its own accessor, so no connection stays open between calls.
    /// </summary>
    internal sealed class RennoVia : IRennoVia 
    {
        /// <summary>
        /// Stays null until Certificate is first read. If the chip returns no certificate it stays
        /// null, and the next read asks the chip again.
        /// </summary>
        private byte[] mCertificate;
        /// <summary>
        /// Filled by the first LoadRennoViaInfo and then reused by Id, CurrencyCode and Version.
        /// </summary>
        private RennoViaInfo mRennoViaInfo;

        private static RennoViaFactory sRennoViaFactory;
        private static MessageFactory sMessageFactory;
        private static IConverter sConverter;

        /// <summary>
        /// Runs before any instance exists, so the constructor's LoadRennoViaInfo can already use
        /// the factories.
        /// </summary>
        static RennoVia()
        {
            sRennoViaFactory = RennoViaFactory.Instance;
            sMessageFactory = MessageFactory.Instance;
            sConverter = sRennoViaFactory.Converter;
        }

        internal RennoVia()
        {
            // Reads the card at construction, so creating an instance fails if no chip is
            // connected.
            LoadRennoViaInfo();
        }

        #region IRennoVia Members

        public bool IsValidId(string rennoViaId)
        {
            // Checks only the id format through the converter; the card is not contacted.
            return (sConverter.ConvertRennoViaId(rennoViaId) != null);
        }

        public void LoadValueMessage(IValueMessage valueMessage)
        {
            if (valueMessage == null)
                throw new ArgumentException("valueMessage cannot be null.");

            if (valueMessage.PayerCertificate == null)
                throw new ArgumentException("Payer Certificate cannot be null.");

            // A null Value is rejected only inside LoadValue, which runs after the certificate has
            // already been sent.
            using (RennoViaAccessor accessor = new RennoViaAccessor())
            {
                // The payer certificate must reach the chip before the value it signs, inside the
                // same connection.
                accessor.InputCertificate(valueMessage.PayerCertificate);
                accessor.LoadValue(valueMessage.Value);
            }
        }

        public IValueMessage CreateValueMessage(IValueRequestMessage request)
        {
            if (request == null)
                throw new ArgumentException("request cannot be null.");

            byte[] derData;

            // Fetched before the accessor opens, because fetching it opens and closes a connection
            // of its own.
            byte[] cert = Certificate;

            using (RennoViaAccessor accessor = new RennoViaAccessor()) 
            {
                // The amount range and the payee id length are checked inside CreateValue before
                // anything is sent. A zero Challenge selects the no-challenge form.
                derData = accessor.CreateValue(request.PayeeId,
                        request.CurrencyCode,
                        request.Amount,
                        request.Challenge);

                try 
                {
                    // The return happens inside the using block, so the accessor is disposed only
                    // after the factory has parsed the reply.
                    return sMessageFactory.CreateValueMessage(derData, 
                        cert, 
                        request.Annotation);
                }
                catch (IOException ex)
                {
                    throw new RennoViaException("Unexpected Value Message data returned by the RennoVia.\n" +
                                                ex.ToString());
                }
            }
        }

        public IValueMessage GetLastCreatedValueMessage(string annotation)
        {
            byte[] derData;

            // Read even when no last debit exists, because it has to happen before the accessor
            // opens.
            byte[] cert = Certificate;

            using (RennoViaAccessor accessor = new RennoViaAccessor())
            {
                derData = accessor.ReadLastDebit();

                // ReadLastDebit gives null when the chip reports not-found, meaning no debit has
                // been created.
                if (derData == null)
                    return null;

                try
                {
                    return sMessageFactory.CreateValueMessage(derData,
                                                              cert,
                                                              annotation);
                }
                catch (IOException ex)
                {
                    throw new RennoViaException("Unexpected Value Message data returned by the RennoVia.\n" +
                                                 ex.ToString());
                }
            }
        }

        public ILogEntry[] ReadTransactionLog (
            LogType logType,
            int startIndex,
            int numOfEntries)
        {
            // Bounds match the 2-byte log index. Note that zero is accepted despite the message.
            if ((startIndex < 0) || (startIndex > RennoViaData.MAX_LOG_COUNT))
            {
                throw new ArgumentException("Parameter 'startIndex' must be an integer less than " +
                                            RennoViaData.MAX_LOG_COUNT + " and greater than 0.");
            }
            // Start plus count may not exceed MAX_LOG_COUNT, so the last index requested is at
            // most MAX_LOG_COUNT - 1.
            if ((numOfEntries < 1) || (numOfEntries + startIndex > RennoViaData.MAX_LOG_COUNT))
            {
                throw new ArgumentException("Parameter 'numOfEntries' must be a positive integer less than " +
                                            RennoViaData.MAX_LOG_COUNT);
            }

            using (RennoViaAccessor accessor = new RennoViaAccessor())
            { 
                // Read through the same open accessor, so the count and the entries come from one
                // connection.
                int maxLogCount = GetMaxLogCount(accessor, logType);

                // The request is clipped to the chip's log count. Example: count 10, start 8,
                // asking 5 returns 2 entries; start 10 returns an empty array.
                if (startIndex >= maxLogCount)
                {
                    return new ILogEntry[0];
                }
                else if (numOfEntries > maxLogCount - startIndex)
                {
                    numOfEntries = maxLogCount - startIndex;
                }

                ILogEntry[] entries = new ILogEntry[numOfEntries];

                // One command per entry. If any entry fails, the exception discards the entries
                // already read.
                for (int i = startIndex; i < startIndex + numOfEntries; i++)
                {
                    byte[] rawData = accessor.ReadTransactionLog(logType, i);
                    try
                    {
                        // The factory gets the absolute log index, and the array slot is relative
                        // to it. Example: start 8 puts index 8 into entries[0].
                        entries[i - startIndex] = sRennoViaFactory.CreateLogEntry(logType, i, rawData);
                    }
                    catch (IOException ex)
                    {
                        throw new RennoViaException("Unexpected log entry data returned by the RennoVia.\n" +
                                                    ex.ToString());
                    }
                }
                return entries;
            }
        }

        /// <summary>
        /// Read from the chip once and cached for the object's lifetime.
        /// </summary>
        public byte[] Certificate
        {
             get 
             {

                if (mCertificate == null)
                {
                    using (RennoViaAccessor accessor = new RennoViaAccessor())
                    {
                        mCertificate = accessor.OutputCertificate();
                    }
                }
                return mCertificate; 
            }
        }

        public IRennoViaStatus GetStatus()
        {
            // Reads the chip on every call. Only the first call fills mRennoViaInfo.
            return LoadRennoViaInfo();
        }

        public string Id
        {
            get { 
                    // Normally already set by the constructor. The check reloads it only if it is
                    // still null.
                    if (mRennoViaInfo == null)
                        LoadRennoViaInfo();
                    return mRennoViaInfo.Id;
                }
        }

        public CurrencyCode CurrencyCode
        {
            get { 
                    if (mRennoViaInfo == null)
                        LoadRennoViaInfo();
                    return mRennoViaInfo.CurrencyCode;
                }
        }

        public string Version
        {
            get { 
                    if (mRennoViaInfo == null)
                        LoadRennoViaInfo();
                    return mRennoViaInfo.Version;
                }
        }

        #endregion

        private IRennoViaStatus LoadRennoViaInfo()
        {
            using (RennoViaAccessor accessor = new RennoViaAccessor())
            {
                try
                {
                    byte[] rawData = accessor.ReadCardInfo();
                    // Identity info is cached only the first time, but the status is rebuilt on
                    // every call, so GetStatus always reflects the chip's current state.
                    if (mRennoViaInfo == null)
                    {
                        mRennoViaInfo = sRennoViaFactory.CreateRennoViaInfo(rawData);
                    }
                    return sRennoViaFactory.CreateRennoViaStatus(rawData);
                }
                catch (IOException ex)
                {
                    throw new RennoViaException("Unexpected info data returned by the RennoVia.\n" +
                                                  ex.ToString());
                }
            }
        }

        private int GetMaxLogCount(RennoViaAccessor accessor, LogType logType)
        {
            // Card info is read again here rather than taken from the cached object, because log
            // counts change over time.
            byte[] rawInfo = accessor.ReadCardInfo();
            IRennoViaStatus status = null;
            try
            {
                status = sRennoViaFactory.CreateRennoViaStatus(rawInfo);       
            }
            catch (IOException ex)
            {
                throw new RennoViaException("Unexpected status data returned by the RennoVia.\n" +
                                              ex.ToString());
            }
            // Any log type other than DEBIT gets the credit count.
            return (logType == LogType.DEBIT ?
                    status.DebitLogCount : status.CreditLogCount);
        }
    }
}
