/*
 * Sends APDU commands to the chip through a native library and turns the replies into ApduResponse
 * objects. One static instance holds one static device handle. OpenConnection lists readers once,
 * drops any old handle and connects. executeCommand transmits over that handle and assumes
 * OpenConnection has already succeeded. On a 61xx or 6Cxx reply it makes one follow-up exchange
 * before it splits off the status word. CloseConnection switches the controller to power saving
 * and leaves the handle set for the next OpenConnection to disconnect.
 */
namespace Mint.RennoVia.Api
{
    using System;
    using System.Runtime.InteropServices;
    using Mint.RennoVia.Contract;
    using Mint.RennoVia.Core;
    using System.Text;

    internal sealed class ApduProcessor
    {
        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCBeginTransaction(IntPtr hDevice);

        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCConnectDev([MarshalAs(UnmanagedType.LPStr)]StringBuilder pszDrive, out IntPtr phDevice);

        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCDisconnectDev(IntPtr hDevice);

        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCEndTransaction(IntPtr hDevice);

        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCGetDriveName(IntPtr hDevice, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszDrive, int[] pulDriveLen);

        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCGetSCIOType(IntPtr hDevice, int[] pulSCIOType);

        /// <summary>
        /// OpenConnection passes the buffer size through pulDrivesLen and treats a zero left in
        /// pulDriveNum as no reader present.
        /// </summary>
        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCListDevs([MarshalAs(UnmanagedType.LPStr)] StringBuilder pszDrives, int[] pulDrivesLen, int[] pulDriveNum);

        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCResetCard(IntPtr hDevice,
             [MarshalAs(UnmanagedType.LPStr)] StringBuilder pbAtr, int[] pulAtrLen);

        /// <summary>
        /// The power mode that CloseConnection passes to SDSCResetController.
        /// </summary>
        private const int SDSC_SC_POWER_SAVING_MODE = 1;
        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCResetController(IntPtr hDevice,
             int ulSCPowerMode);
        /// <summary>
        /// pulOutDataLen is a one-element array used both ways: executeCommand stores the buffer
        /// size in it before the call and reads the received byte count from it afterwards.
        /// </summary>
        [DllImport("GTSDUpi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int SDSCTransmitEx(IntPtr hDevice,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbCommand, int ulCommandLen, int ulTimeOutMode, 
            [MarshalAs(UnmanagedType.LPArray), Out] byte[] pbOutData, int[] pulOutDataLen );

        /// <summary>
        /// Passed as the timeout mode to every transmit.
        /// </summary>
        private const int SDSC_DEV_DEFAULT_TIME_OUT = 0; 

        /// <summary>
        /// Created eagerly and reachable only through Instance, so every caller shares sConnection.
        /// </summary>
        private static ApduProcessor sInstance = new ApduProcessor();
        /// <summary>
        /// A zero value means no connection; IsNullOrEmpty is the only test used on it.
        /// </summary>
        private static IntPtr sConnection;
        /// <summary>
        /// The reader list is fetched once and reused, so later connects go to the same drive
        /// string.
        /// </summary>
        private static StringBuilder sDrives = new StringBuilder(1000);

        private ApduProcessor()
        {
            sConnection = new IntPtr(0);
        }

        public static ApduProcessor Instance
        {
            get { return sInstance; }
        }

        public void OpenConnection()
        {
            // Any previous handle is dropped first, so only one connection exists at a time.
            Disconnect();

            int resultCode = 0;

            // The list is fetched only while sDrives is empty, so later calls skip the native
            // listing.
            if (sDrives.Length < 1)
            {
                // Get the list of readers.
                int[] len = new int[1];
                int[] numReaders = new int[1];
                // Buffer length hint handed to the native list call.
                len[0] = 1000;
                resultCode = SDSCListDevs(sDrives, len, numReaders);

                // A failing call, zero readers or an empty name buffer all count as no device, and
                // the error is raised before any connect is tried.
                if ((resultCode != 0) || numReaders[0] == 0 || (sDrives == null) || (sDrives.Length < 1))
                {
                    throw new RennoViaException("No RennoVia found.");
                }
            }

            // Open connection.
            try
            {
                resultCode = SDSCConnectDev(sDrives, out sConnection );
            }
            catch (Exception e)
            {
                // Exceptions from the native call itself, such as a missing DLL, are wrapped
                // together with the original exception text.
                throw new RennoViaException("Failed to connect to the RennoVia. Internal error: " + e);
            }

            // A success code that comes with a zero handle still counts as a failed connect.
            if ((resultCode != 0) || IsNullOrEmpty(sConnection))
            {
                throw new RennoViaException("Failed to connect to the RennoVia.");
            }
        }

        public void CloseConnection()
        {
            // Puts the controller into power-saving mode instead of disconnecting; the handle
            // stays set until the next OpenConnection calls Disconnect.
            if (!IsNullOrEmpty(sConnection))
            {
                try
                {
                    SDSCResetController(sConnection, SDSC_SC_POWER_SAVING_MODE);
                }
                catch (Exception )
                {
                    sConnection = new IntPtr(0);
                }
            }
        }

        public ApduResponse executeCommand(ApduCommand command)
        {
            if (command == null)
                throw new ArgumentException("command cannot be null");

            // Whatever handle is stored is used as is; executeCommand does not open a connection
            // itself.
            IntPtr connection = sConnection;
            byte[] apduCmd = command.createApdu();
            // Sized for the largest data reply plus the two status bytes.
            byte[] output = new byte[ApduResponse.MAX_DATA_SIZE + ApduResponse.STATUS_SIZE];
            int[] receivedCount;
            int resultCode;

            receivedCount = new int[1];
            receivedCount[0] = output.Length;
            resultCode = SDSCTransmitEx(connection, apduCmd, apduCmd.Length, SDSC_DEV_DEFAULT_TIME_OUT, output, receivedCount);
            // A reply shorter than two bytes has no status word to read, so it fails here.
            if ((resultCode != 0) || (receivedCount[0] < ApduResponse.STATUS_SIZE))
            {
                throw new RennoViaException("Failed to communicate with the RennoVia.");
            }

            // Read the rest of data. 
            if (output[ receivedCount[0] - ApduResponse.STATUS_SIZE] == 0x61)
            {
                apduCmd[0] = 0x00;
                apduCmd[1] = 0xC0;
                apduCmd[2] = 0x00;
                apduCmd[3] = 0x00;
                apduCmd[4] = output[receivedCount[0] - 1];
                receivedCount[0] = output.Length;
                resultCode = SDSCTransmitEx(connection, apduCmd, 5, SDSC_DEV_DEFAULT_TIME_OUT, output, receivedCount);
            }
            else if (output[receivedCount[0] - ApduResponse.STATUS_SIZE] == 0x6C)
            {
                apduCmd[4] = output[receivedCount[0] - 1];
                receivedCount[0] = output.Length;
                resultCode = SDSCTransmitEx(connection, apduCmd, 5, SDSC_DEV_DEFAULT_TIME_OUT, output, receivedCount);
            }

            // Only one follow-up is made. If the follow-up reply is again 61xx or 6Cxx, it is
            // returned as the status.
            if (resultCode != 0 )
            {
                throw new RennoViaException("Failed to communicate with the RennoVia.");
            }

            // A reply of exactly two bytes carries status only, so Data stays null.
            byte[] data = null;
            if (receivedCount[0] > ApduResponse.STATUS_SIZE)
            {
                // The data is everything before the last two bytes of whichever reply was received
                // last.
                data = ArrayUtility.CopyArray(output, 0, receivedCount[0] - ApduResponse.STATUS_SIZE);
            }

            // SW1 is the high byte and SW2 the low byte. Example: 0x90 0x00 gives 0x9000.
            int status = ((output[receivedCount[0] - ApduResponse.STATUS_SIZE] & 0xFF) << 8) |
                           (output[receivedCount[0] - 1] & 0xFF);

            return new ApduResponse(status, data);
        }



        /// <summary>
        /// If the native disconnect throws, the handle is cleared so that later checks see no
        /// connection.
        /// </summary>
        private static void Disconnect()
        {
            if (!IsNullOrEmpty(sConnection))
            {

                try
                {
                    SDSCDisconnectDev(sConnection);
                }
                catch (Exception )
                {
                    sConnection = new IntPtr(0);
                }
            }

        }

        /// <summary>
        /// A zero pointer is treated as no handle.
        /// </summary>
        private static Boolean IsNullOrEmpty(IntPtr ptr)
        {
            // ToInt32 assumes a 32-bit handle.
            return ptr.ToInt32() == 0;
        }

    }
}
