/*
 * Sends commands through the shared ApduProcessor and turns status words into results or
 * RennoViaException errors. Constructing an accessor opens the processor connection and Dispose
 * closes it, so calls belong between the two, typically inside a using block. Each public method
 * builds an ApduCommand, runs it and checks the status. Certificates move in chunks: input is
 * split into 240-byte blocks, and output is collected across repeated reads. Both static fields
 * are shared by every instance, so all accessors use one processor and one converter.
 */
namespace Mint.RennoVia.Api
{
    using System;
    using Mint.RennoVia.Contract;
    using Mint.RennoVia.Core;
    internal sealed class RennoViaAccessor : IDisposable 
    {
        private const byte INS_READ_CARD_INFO = 0xB0;
        private const byte INS_INPUT_CERTIFICATE = 0xD4;
        private const byte INS_OUTPUT_CERTIFICATE = 0xD2;
        private const byte INS_CREATE_VALUE = 0xD0;
        private const byte INS_LOAD_VALUE = 0xD6;
        private const byte INS_READ_LOG = 0xB2;
        private const byte INS_READ_LAST_DEBIT = 0xDA;

        /// <summary>
        /// 0x9000 means success. ReadLastDebit and OutputCertificate treat 0x6a82 as "not found",
        /// but CreateValue and LoadValue map that same code to value and balance errors.
        /// </summary>
        private const int STATUS_OK = 0x9000;
        private const int STATUS_NOT_FOUND = 0x6a82;
        /// <summary>
        /// A certificate longer than this goes out in several INS_INPUT_CERTIFICATE commands.
        /// </summary>
        private const int CERT_BLOCK_SIZE = 240;
        private const int MAX_AMOUNT = 16777215;    // 2^24 - 1 - max amount that can be put in 3 byte integer

        /// <summary>
        /// These fields are static, so they are initialised once for the type and shared by all
        /// instances. The converter comes from the eagerly built factory singleton.
        /// </summary>
        private static ApduProcessor sApduProcessor = ApduProcessor.Instance;
        private static IConverter sConverter = RennoViaFactory.Instance.Converter;

        /// <summary>
        /// The constructor opens the connection, so every accessor has to be disposed to close it
        /// again.
        /// </summary>
        public RennoViaAccessor()
        {
            sApduProcessor.OpenConnection();
        }

        public void Dispose()
        {
            sApduProcessor.CloseConnection();
        }
        /// <summary>
        /// Returns the raw response bytes without parsing them; any status other than success
        /// throws with that status attached.
        /// </summary>
        public byte[] ReadCardInfo()
        {
            ApduCommand command = new ApduCommand(INS_READ_CARD_INFO);

            ApduResponse response = sApduProcessor.executeCommand(command);

            if (response.Status != STATUS_OK)
            {
                throw new RennoViaException("Failed to read the RennoVia information.",
                                              response.Status);
            }
            return response.Data;
        }

        /// <summary>
        /// Validation happens before any command is sent. The amount must lie between 0 and
        /// MAX_AMOUNT, the largest 3-byte value, and payeeId must convert to exactly
        /// SIZE_RENNOVIA_ID bytes. After CheckCreateValueResponse passes, the response data is
        /// returned raw.
        /// </summary>
        public byte[] CreateValue(string payeeId, CurrencyCode currency, int amount, 
                    int challenge)  
        {
            if ((amount < 0) || (amount > MAX_AMOUNT))
                throw new ArgumentException("amount is out of range.");

            byte[] idBin = sConverter.ConvertRennoViaId(payeeId);
            if ((idBin == null) || (idBin.Length != RennoViaData.SIZE_RENNOVIA_ID))
                throw new ArgumentException("Invalid payeeId.");

            int dataLen;
            byte p1;
            // A challenge of 0 selects the no-challenge mode (P1 0x01), so zero can never be sent
            // as an actual challenge value.
            if (challenge == 0)
            {
                p1 = 0x01;      // no challenge
                dataLen = 15;   // payee RennoVia id(8) + currency(1) + amount(3) + timestamp(3)
            }
            else
            {
                p1 = 0;                     //use challenge
                dataLen = 19;   // payee RennoVia id(8) + currency(1) + amount(3) + challenge(4) + timestamp(3)
            }

            // Using the sizes in the layout comments, with no challenge the id sits at 0-7, the
            // currency at 8, the amount at 9-11 and the timestamp at 12-14. With a challenge, the
            // challenge takes 12-15 and the timestamp moves to 16-18.
            byte[] data = new byte[dataLen];
            int index = 0;

            // payee rennovia id(8)
            ArrayUtility.CopyArray(idBin, data, index);
            index += RennoViaData.SIZE_RENNOVIA_ID;

            // currency(1)
            data[index] = Convert.ToByte(currency);
            index++;

            //amount(3)
            ArrayUtility.CopyArray(sConverter.Convert3ByteInt(amount), data, index);
            index += RennoViaData.SIZE_AMOUNT;

            if (challenge != 0)
            {
                //Challenge(4)    
                // currently only 4 byte challenge is supported. 
                ArrayUtility.CopyArray(sConverter.ConvertInt(challenge), data, index);
                index += RennoViaData.SIZE_CHALLENGE;
            }

            // Uses the local clock time, read just before the command is built.
            DateTime timestamp = System.DateTime.Now;
            // timestamp(3)
            ArrayUtility.CopyArray(sConverter.ConvertDateTime(timestamp), data, index);

            ApduCommand command = new ApduCommand(INS_CREATE_VALUE, p1, data);

            ApduResponse response = sApduProcessor.executeCommand(command);

            CheckCreateValueResponse(response.Status);

            return response.Data;
        }

        /// <summary>
        /// Sends the DER value bytes as the command body with P1 and P2 set to zero. Only null is
        /// rejected here; every other problem surfaces through the status check.
        /// </summary>
        public void LoadValue(byte[] derValueData) 
        {
            if (derValueData == null)
                throw new ArgumentException("derValueData cannot be null."); 

            ApduCommand command = new ApduCommand(INS_LOAD_VALUE, derValueData);

            ApduResponse response = sApduProcessor.executeCommand(command);

            CheckLoadValueResponse(response.Status);
        }

        /// <summary>
        /// A not-found status is not an error here: it means no last debit exists, and the method
        /// returns null.
        /// </summary>
        public byte[] ReadLastDebit()
        {
            ApduCommand command = new ApduCommand(INS_READ_LAST_DEBIT);

            ApduResponse response = sApduProcessor.executeCommand(command);

            if (response.Status != STATUS_OK)
            {
                if (response.Status == STATUS_NOT_FOUND)
                    return null;

                throw new RennoViaException("Failed to read the last debit transaction.",
                                              response.Status);
            }
            return response.Data;
        }

        /// <summary>
        /// P1 carries the log type, and the data field carries the first two bytes of
        /// Convert2ByteInt(index), so the index is sent as two bytes.
        /// </summary>
        public byte[] ReadTransactionLog(LogType logType, int index)
        {
            byte[] param = ArrayUtility.CopyArray(sConverter.Convert2ByteInt (index), 0, 2);
            ApduCommand command = new ApduCommand(INS_READ_LOG, Convert.ToByte(logType), param);

            ApduResponse response = sApduProcessor.executeCommand(command);

            if (response.Status != STATUS_OK)
            {
                throw new RennoViaException("Failed reading the transaction log.",
                                              response.Status);
            }
            return response.Data;
        }

        public void InputCertificate(byte[] certificate)
        {
            if (certificate == null)
                throw new ArgumentException("certificate cannot be null.");

            // Get number of full blocks
            int fullBlocks = certificate.Length / CERT_BLOCK_SIZE;
            // For example, 500 bytes give 2 full blocks and a 20-byte remainder, sent with P1
            // values 0, 0 and then 0x01. 480 bytes give 2 full blocks, and the second one carries
            // 0x01. An empty array sends no command at all.
            int partialBlockLength = certificate.Length % CERT_BLOCK_SIZE;

            // 0x01 is the P1 value used on the last chunk only; every earlier chunk uses 0.
            byte next = 0x01;
            int index = 0;
            for (int i = 1; i <= fullBlocks; i++ ) 
            {
                byte[] data = ArrayUtility.CopyArray(certificate, index, CERT_BLOCK_SIZE);

                byte p1 = 0;
                // The last full block is the final chunk only when no remainder follows it.
                if ((i == fullBlocks) && (partialBlockLength==0))
                     p1 = next;

                ApduCommand command = new ApduCommand(INS_INPUT_CERTIFICATE, p1, data);

                ApduResponse response = sApduProcessor.executeCommand(command);
                if (response.Status != STATUS_OK)
                {
                    throw new RennoViaException("Failed to input the certificate.", 
                                                response.Status);
                }

                index += CERT_BLOCK_SIZE;
            }

            // When a remainder exists it is always the final chunk, so it always carries next.
            if (partialBlockLength > 0)
            {
                byte[] data = ArrayUtility.CopyArray(certificate, index, partialBlockLength);

                ApduCommand command = new ApduCommand(INS_INPUT_CERTIFICATE, next, data);

                ApduResponse response = sApduProcessor.executeCommand(command);
                if (response.Status != STATUS_OK)
                {
                    throw new RennoViaException("Failed to input the certificate.", 
                                                response.Status);
                }
            }

        }
        /// <summary>
        /// Repeats the same command while the status is success, appending each response's data. A
        /// not-found status ends the loop normally, and any data it carries is appended too; any
        /// other status throws. If no response carries data, the result stays null.
        /// </summary>
        public byte[] OutputCertificate()
        {
            byte[] certificate=null;
            ApduCommand command;
            ApduResponse response;
            do 
            {
                command = new ApduCommand(INS_OUTPUT_CERTIFICATE);

                response = sApduProcessor.executeCommand(command);

                if ((response.Status != STATUS_OK) && (response.Status != STATUS_NOT_FOUND))
                {
                    throw new RennoViaException("Failed to output the certificate.",
                                                    response.Status);
                }
                // Null data is skipped, so a response without a body, whether success or the final
                // not-found, adds nothing.
                if (response.Data != null)
                    certificate = ArrayUtility.AppendArray(certificate, response.Data);
            } while (response.Status == STATUS_OK);

            if (response.Status != STATUS_NOT_FOUND)
            {
                throw new RennoViaException("Failed to output the certificate.",
                                                    response.Status);
            }


            return certificate;
        }

        /// <summary>
        /// Maps create-value status words to messages and always throws on anything other than
        /// success. 0x6993, 0x6a83, 0x6a85 and unknown codes all share one generic message.
        /// </summary>
        private static void CheckCreateValueResponse(int responseStatus)
        {
            if (responseStatus != STATUS_OK)
            {
                string errorStr = "";
                switch (responseStatus)
                {
                    case 0x6700:
                        errorStr = "Incorrect length of input data.";
                        break;
                    case 0x6984:
                        errorStr = "Invalid input data.";
                        break;
                    case 0x6983:
                        errorStr = "A duplicate debit transaction log entry exists.";
                        break;
                    case 0x6988:
                        errorStr = "Invalid Data: payee RennoVia id is same as own id.";
                        break;
                    case 0x6d00:
                        errorStr = "The RennoVia is not in an active state.";
                        break;
                    case 0x6a86:
                        errorStr = "Incorrect input parameters (P1 and/or P2).";
                        break;
                    case 0x6a84:
                        errorStr = "Debit transaction log is full.";
                        break;
                    case 0x6a82:
                        errorStr = "Insufficient value available.";
                        break;
                    case 0x6991:
                        errorStr = "Maximum debit transaction value was exceeded";
                        break;
                    case 0x6992:
                        errorStr = "Maximum debit transaction count exceeded.";
                        break;
                    case 0x6994:
                        errorStr = "Maximum cumulative debit transaction value was exceeded.";
                        break;
                    case 0x6993:         
                    case 0x6a83:
                    case 0x6a85:
                        errorStr = "An unexpected error happened while creating the value message.";
                        break;
                    default:
                        errorStr = "An unexpected error happened while creating the value message.";
                        break;
                }
                throw new RennoViaException(errorStr, responseStatus);
            }        
        }

        /// <summary>
        /// Follows the same pattern for load-value, but several codes mean something else here; for
        /// example, 0x6a82 reports that the balance would exceed storage rather than insufficient
        /// value.
        /// </summary>
        private static void CheckLoadValueResponse(int responseStatus)
        {
            if (responseStatus != STATUS_OK)
            {
                string errorStr = "";
                switch (responseStatus)
                {
                    case 0x6d00:
                        errorStr = "The RennoVia is not in an active state.";
                        break;
                    case 0x6a86:
                        errorStr = "Incorrect input parameters (P1 and/or P2).";
                        break;
                    case 0x6700:
                        errorStr = "Incorrect length of input data.";
                        break;
                    case 0x6a84:
                        errorStr = "Credit transaction log is full.";
                        break;
                    case 0x6984:
                        errorStr = "Invalid input data.";
                        break;
                    case 0x6983:
                        errorStr = "A duplicate credit transaction log entry exists.";
                        break;
                    case 0x6a82:
                        errorStr = "Balance will exceed storage limit.";
                        break;
                    case 0x6982:
                        errorStr = "Security verification failed.";
                        break;
                    case 0x6991:
                        errorStr = "Maximum credit transaction value will be exceeded.";
                        break;
                    case 0x6992:
                        errorStr = "Maximum number of credit transactions allowed will be exceeded.";
                        break;
                    case 0x6993:
                        errorStr = "Balance will exceed maximum allowed balance.";
                        break;
                    case 0x6994:
                        errorStr = "Cumulative value of credit transactions allowed will be exceeded.";
                        break;
                    default:
                        errorStr = "Unexpected error happened while loading the value message.";
                        break;
                }
                throw new RennoViaException(errorStr, responseStatus);
            }
        }


    }
}
