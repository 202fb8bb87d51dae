using System;

namespace Mint.RennoVia.Core
{
    /// <summary>
    /// This definition is used for inter-system communications where the byte-ordering
    /// is unknown.
    /// </summary>
    public interface IConverter
    {
        /// <summary>
        /// Provided input data provide the hex representation of the RennoVia ID data.
        /// 
        /// This is useful for inter-system communications where the byte-ordering
        /// is unknown.
        /// </summary>
        /// <param name="data">Data array containing the RennoVia ID.</param>
        /// <param name="offset">Starting offset for the data.</param>
        /// <returns>Hexadecimal representation of the RennoVia ID.</returns>
        String ToRennoViaId(byte[] data, int offset);

        /// <summary>
        /// Converts RennoVia ID (represented as a Hex string) to a byte array.
        /// 
        /// This is useful for inter-system communications where the byte-ordering
        /// is unknown.
        /// </summary>
        /// <param name="id">ID (in hexadecimal format).</param>
        /// <returns>RennoVia ID as a byte array.</returns>
        byte[] ConvertRennoViaId(String id);

        /// <summary>
        /// This mechanism is used for inter-system communications where the byte-ordering
        /// is unknown.
        /// 
        /// Converts a single byte into a formatted our version string.
        /// </summary>
        /// <param name="data">Data array containing a RennoVia version.</param>
        /// <param name="offset">Starting offset for the version.</param>
        /// <returns>Version string.</returns>
        String ToRennoViaVersion(byte[] data, int offset);

        /// <summary>
        /// This mechanism is used for inter-system communications where the byte-ordering
        /// is unknown, and only the exchanged string representation is available.
        /// 
        /// Converts a formatted string into a RennoVia version (byte) representation.
        /// </summary>
        /// <param name="version">Version string.</param>
        /// <returns>RennoVia version (as a byte).</returns>
        byte ConvertRennoViaVersion(String version);

        /// <summary>
        /// This mechanism is used for inter-system communications where the byte-ordering
        /// is unknown.
        /// 
        /// Converts the first Date Time component [3 bytes] of the data array into a DateTime object.
        /// </summary>
        /// <param name="data">Data array containing a RennoVia DateTime.</param>
        /// <param name="offset">Starting offset for the DateTime.</param>
        /// <returns>DateTime instance.</returns>
        DateTime ToDateTime(byte[] data, int offset);

        /// <summary>
        /// Converts a DateTime to a standard [3 byte] byte array suitable for RennoVia use.
        /// </summary>
        /// <param name="timestamp">DateTime instance.</param>
        /// <returns>Array containing the timestamp.</returns>
        byte[] ConvertDateTime(DateTime timestamp);

        /// <summary>
        /// This mechanism is used for inter-system communications where the byte-ordering
        /// is unknown.
        /// 
        /// Converts the first bool in the data array into a boolean value.
        /// </summary>
        /// <param name="data">Data array containing a boolean.</param>
        /// <param name="offset">Starting offset for the boolean.</param>
        /// <returns>boolean value from the data.</returns>
        Boolean ToBoolean(byte[] data, int offset);

        /// <summary>
        /// Convert a boolean value into a 1 byte byte array.  Useful for RennoVia operations.
        /// </summary>
        /// <param name="value">bool value.</param>
        /// <returns>Byte array containing the boolean value.</returns>
        byte[] ConvertBoolean(Boolean value);

        /// <summary>
        /// This mechanism is used for inter-system communications where the byte-ordering
        /// is unknown.
        /// 
        /// Converts the first 4 bytes in the data array into a unsigned integer value.
        /// </summary>
        /// <param name="data">Data array containing an int.</param>
        /// <param name="offset">Starting offset for the integer.</param>
        /// <returns>integer value from the data.</returns>
        int ToInt(byte[] data, int offset);

        /// <summary>
        /// Convert an integer value into a 4 byte byte array.  
        /// Useful for RennoVia operations.
        /// </summary>
        /// <param name="value">integer value.</param>
        /// <returns>Byte array containing the integer value.</returns>
        byte[] ConvertInt(int value);

        /// <summary>
        /// This mechanism is used for inter-system communications where the byte-ordering
        /// is unknown.
        /// 
        /// Converts the first 3 bytes in the data array into a unsigned integer value.
        /// </summary>
        /// <param name="data">Data array containing an int.</param>
        /// <param name="offset">Starting offset for the integer.</param>
        /// <returns>integer value from the data.</returns>
        int To3ByteInt(byte[] data, int offset);

        /// <summary>
        /// Convert an integer value into a 3 byte byte array. 
        /// 
        /// Useful for RennoVia operations.
        /// </summary>
        /// <param name="value">integer value.</param>
        /// <returns>Byte array containing the integer value.</returns>
        byte[] Convert3ByteInt(int value);

        /// <summary>
        /// This mechanism is used for inter-system communications where the byte-ordering
        /// is unknown.
        /// 
        /// Converts the first 2 bytes in the data array into an unsigned integer value.
        /// </summary>
        /// <param name="data">Data array containing an int.</param>
        /// <param name="offset">Starting offset for the integer.</param>
        /// <returns>integer value from the data.</returns>
        int To2ByteInt(byte[] data, int offset);

        /// <summary>
        /// Convert an integer value into a 2 byte byte array.  
        /// Useful for RennoVia operations.
        /// </summary>
        /// <param name="value">integer value.</param>
        /// <returns>Byte array containing the integer value.</returns>
        byte[] Convert2ByteInt(int value);
    }
}
