/*
 * Converts between packed binary card fields and .NET values: nibble-packed decimal IDs and
 * versions, a 3-byte timestamp, a one-byte boolean and big-endian integers of 2, 3 and 4 bytes.
 * Every To* reader first validates its slice through CheckArguments, and every Convert* writer
 * returns a new array built from its value. The class holds no per-call state, so the single
 * shared Instance serves all callers.
 */
using System;
using System.Text;

namespace Mint.RennoVia.Core
{
	internal sealed class Converter : IConverter
	{
		#region Fields
		private static IConverter sInstance = new Converter();
		#endregion Fields

		#region Properties
		public static IConverter Instance {
			get { return Converter.sInstance; }
		}
		#endregion Properties

		#region Methods
		public string ToRennoViaId(byte[] data, int offset)
		{
			this.CheckArguments (data, offset, RennoViaData.SIZE_RENNOVIA_ID);

			StringBuilder lIdBuilder = new StringBuilder ();
			for (int i = offset; i < offset + RennoViaData.SIZE_RENNOVIA_ID; i++) {
				// Each byte holds two decimal digits, high nibble first, so 0x49 appends "4" then
				// "9".
				int lHighest = (data [i] & 0xF0) >> 4; 
				int lLowest = data [i] & 0x0F;

				lIdBuilder.Append (lHighest).Append (lLowest);
			}
			return lIdBuilder.ToString ();
		}
			
		public byte[] ConvertRennoViaId(string id)
		{
			if (string.IsNullOrEmpty (id)) {
				return null;
			}

			id = id.Trim ();

			long lValue;
			// NumberStyles.None admits only digits, so signs or separators fail; after trimming,
			// the ID must be exactly 16 digits.
			if (id.Length != 16 || !long.TryParse (id, System.Globalization.NumberStyles.None, null, out lValue)) {
				return null;
			}

			int lDigit = 0;
			int lSum = 0;

			byte[] lData = new byte[RennoViaData.SIZE_RENNOVIA_ID];
			// Maps a digit d to the digit sum of 2d; for example, 7 gives 14, which gives 5.
			int[] doubling = new int[] {
				0, 2, 4, 6, 8, 1, 3, 5, 7, 9
			};

			for (int i = 0; i < id.Length; i++) {

				lDigit = (int) char.GetNumericValue (id [i]);
				// Digits at even indices go through the doubling table and odd ones are added
				// unchanged. For example, "4000000000000002" sums to 8 + 2 = 10, passes the check
				// below, and packs to 0x40, 0x00 … 0x02.
				lSum += (i % 2 == 0) ? doubling [lDigit] : lDigit;

				// An even index writes the high nibble and overwrites the byte; the following odd
				// index ORs in the low nibble.
				if ((i + 1) % 2 == 1) {
					lData [(i / 2)] = (byte) (lDigit << 4);
				}
				else {
					lData [(i / 2)] |= (byte) lDigit;
				}
			}

			if (lSum % 10 != 0) {
				return null;
			}

			return lData;
		}

		public string ToRennoViaVersion(byte[] data, int offset)
		{
			this.CheckArguments (data, offset, RennoViaData.SIZE_RENNOVIA_VERSION);

			byte value = data [offset];

			int lHighest = (value & 0xF0) >> 4;
			int lLowest = value & 0x0F;

			// For example, 0x12 becomes "1.2".
			return lHighest + "." + lLowest;
		}

		public byte ConvertRennoViaVersion(string version)
		{
			// Only the form "d.d" is accepted; anything else returns 0x00, the same value a
			// genuine "0.0" produces.
			if (string.IsNullOrEmpty (version) || version.Length != 3 || version.IndexOf ('.') != 1) {
				return 0x00;
			}

			int lHighest;
			int lLowest;

			if (!int.TryParse (version.Substring (0, 1), out lHighest) ||
				!int.TryParse (version.Substring (2, 1), out lLowest)) {
				return 0x00;
			}

			return (byte) ((lHighest & 0x0F) << 4 | (lLowest & 0x0F));
		}

		public DateTime ToDateTime(byte[] data, int offset)
		{
			this.CheckArguments (data, offset, RennoViaData.SIZE_TIMESTAMP);

			byte b1 = data [offset];
			byte b2 = data [offset + 1];
			byte b3 = data [offset + 2];

			// b1 holds the year offset (4 bits) and the month (4). b2 holds the day (5) and the
			// top 3 hour bits. b3 holds the low 2 hour bits and the minute (6). Seconds are always
			// 0, and the DateTime constructor throws on an impossible month or day.
			int dYear = ((b1 & 0xF0) >> 4) + 2010;
			int dMonth = (b1 & 0x0F);
			int dDay = (b2 & 0xF8) >> 3;
			// For example, b2 = 0x8B and b3 = 0x6D give day 0x88 >> 3 = 17, hour (3 << 2) | 1 = 13
			// and minute 45.
			int dHour = (b2 << 5 & 0xE0) >> 3 | ((b3 & 0xFF) >> 6);
			int dMinute = (b3 & 0x3F);

			return new DateTime(dYear, dMonth, dDay, dHour, dMinute, 0);
		}

		public byte[] ConvertDateTime(DateTime timestamp)
		{
			int year = timestamp.Year - 2010;
			int month = timestamp.Month;
			int day = timestamp.Day;
			int hh = timestamp.Hour;
			int mm = timestamp.Minute;

			// Only 4 bits of the offset from the base year are kept, so just 16 years are
			// representable; seconds are dropped.
			byte b1 = (byte) ((0x0F & year) << 4);
			b1 |= (byte) (0x0F & month);
			byte b2 = (byte) ((0x1F & day) << 3);
			// For example, day 17 and hour 13 give b2 = 0x88 | 0x03 = 0x8B, and b3 starts as (13 &
			// 3) << 6 = 0x40.
			b2 |= (byte) ((0x1F & hh) >> 2);
			byte b3 = (byte) ((0x03 & hh) << 6);
			b3 |= (byte) (0x3F & mm);

			return new byte[] { b1, b2, b3 };
		}

		public bool ToBoolean(byte[] data, int offset)
		{
			this.CheckArguments (data, offset, RennoViaData.SIZE_BOOLEAN);
			// Only 0xFF reads as true and any other byte reads as false, matching the 0xFF/0x00
			// written by ConvertBoolean.
			return (data [offset] == 0xFF);
		}

		public byte[] ConvertBoolean(bool value) {
			return new byte[] { (value ? (byte) 0xFF : (byte) 0x00) };
		}

		public int ToInt(byte[] data, int offset)
		{
			this.CheckArguments (data, offset, 4);

			// Bytes are read big-endian, so 00 01 00 02 gives 65538.
			return (data [offset]) << 24
					| (data [offset + 1] & 0xFF) << 16
					| (data [offset + 2] & 0xFF) << 8
					| (data [offset + 3] & 0xFF);
		}

		public byte[] ConvertInt(int value) 
		{
			return new byte[] {
				(byte) ((value >> 24) & 0xFF),
				(byte) ((value >> 16) & 0xFF),
				(byte) ((value >> 8) & 0xFF),
				(byte) (value & 0xFF)
			};
		}

		public int To3ByteInt(byte[] data, int offset)
		{
			this.CheckArguments (data, offset, 3);

			return (data [offset] & 0xFF) << 16
				| (data [offset + 1] & 0xFF) << 8
				| (data [offset + 2] & 0xFF);
		}

		public byte[] Convert3ByteInt(int value) 
		{
			// Bits above the low 24 are dropped, so 0x1000000 encodes as 00 00 00.
			return new byte[] {
				(byte) ((value >> 16) & 0xFF),
				(byte) ((value >> 8) & 0xFF),
				(byte) ((value) & 0xFF)
			};
		}

		public int To2ByteInt(byte[] data, int offset)
		{
			this.CheckArguments (data, offset, 2);

			return (data [offset] & 0xFF) << 8
				| (data [offset + 1] & 0xFF);
		}

		public byte[] Convert2ByteInt(int value) 
		{
			return new byte[] {
				(byte) ((value >> 8) & 0xFF),
				(byte) ((value) & 0xFF)
			};
		}

		private void CheckArguments(byte[] data, int offset, int elementSize) {
			if (data == null) {
				throw new System.ArgumentException ("data cannot be null.");
			}
			if (data.Length == 0) {
				throw new System.ArgumentException ("data cannot be empty.");
			}
			// The whole slice from offset to offset + elementSize - 1 must lie inside data; with 4
			// bytes and an element size of 4, only offset 0 passes.
			if (offset < 0 || offset > data.Length - elementSize) {
				throw new ArgumentException ("offset is out of range.");
			}
		}
		#endregion Methods
	}
}
