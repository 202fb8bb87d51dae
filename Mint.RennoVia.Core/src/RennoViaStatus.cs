/*
 * Parses the 27-byte card status block into a balance, credit and debit log counts and remaining
 * capacities, and the maximum credit and debit amounts. Fields are read back to back starting at
 * offset 9, so the first nine bytes are never read. The offset steps by each field's width:
 * amounts take 3 bytes and counters take 2.
 */
using Mint.RennoVia.Contract;

namespace Mint.RennoVia.Core
{
	internal sealed class RennoViaStatus : IRennoViaStatus
	{
		#region Constants
		private const int CHIP_DATA_LENGTH = 27; // 0x1B
		#endregion Constants

		#region Constructors
		internal RennoViaStatus(byte[] rawData)
		{
			if (rawData == null) {
				throw new System.ArgumentException ("rawData cannot be null.");
			}
			// Only the exact length is accepted; a wrong size is reported as an IOException and a
			// null as an argument error.
			if (rawData.Length != CHIP_DATA_LENGTH) {
				throw new System.IO.IOException ("RennoVia status data Length must be equal to " + CHIP_DATA_LENGTH);
			}

			int offset = 9;
			this.Balance = Converter.Instance.To3ByteInt (rawData, offset);

			offset += RennoViaData.SIZE_AMOUNT;
			// Counters are read as big-endian 16-bit values, so 0x01 0x02 gives 258.
			this.CreditLogCount = Converter.Instance.To2ByteInt (rawData, offset);

			offset += 2;
			this.DebitLogCount = Converter.Instance.To2ByteInt (rawData, offset);

			offset += 2;
			this.CreditLogCountRemaining = Converter.Instance.To2ByteInt (rawData, offset);

			offset += 2;
			this.DebitLogCountRemaining = Converter.Instance.To2ByteInt (rawData, offset);

			offset += 2;
			this.MaxCreditAllowed = Converter.Instance.To3ByteInt (rawData, offset);

			offset += RennoViaData.SIZE_AMOUNT;
			this.MaxDebitAllowed = Converter.Instance.To3ByteInt (rawData, offset);
		}
		#endregion Constructors

		#region Properties
		public int Balance {
			get;
			private set;
		}

		public int CreditLogCountRemaining {
			get;
			private set;
		}

		public int CreditLogCount {
			get;
			private set;
		}

		public int DebitLogCountRemaining {
			get;
			private set;
		}

		public int DebitLogCount {
			get;
			private set;
		}

		public int MaxCreditAllowed {
			get;
			private set;
		}

		public int MaxDebitAllowed {
			get;
			private set;
		}
		#endregion Properties
	}
}
