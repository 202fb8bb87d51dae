/*
 * Parses the 27-byte card information block into its ID, currency code and version. The ID is read
 * from the start, the currency from the single byte right after it, and the version from the final
 * byte.
 */
using Mint.RennoVia.Contract;

namespace Mint.RennoVia.Core
{
	public class RennoViaInfo
	{
		#region Constants
		private const int CHIP_DATA_LENGTH = 27;

		#endregion Constants

		#region Properties
		public string Id
		{ get; private set; }

		public CurrencyCode CurrencyCode
		{ get; private set; }

		public string Version
		{ get; private set; }

		#endregion Properties

		#region Constructors

		internal RennoViaInfo(byte[] rawData)
		{
			if (rawData == null) {
				throw new System.ArgumentException ("rawData cannot be null.");
			}
			if (rawData.Length != CHIP_DATA_LENGTH) {
				throw new System.IO.IOException ("RennoVia status data length must be equal to " + CHIP_DATA_LENGTH);
			}

			int offset = 0;
			this.Id = Converter.Instance.ToRennoViaId (rawData, offset);

			offset += RennoViaData.SIZE_RENNOVIA_ID;
			// Casting a byte to the enum never throws, so any byte is accepted even when no
			// CurrencyCode member has that value.
			this.CurrencyCode = (CurrencyCode) rawData [offset];

			// This is index 26, the last of the 27 bytes.
			this.Version = Converter.Instance.ToRennoViaVersion (rawData, rawData.Length - 1);
		}

		#endregion Constructors
	}
}
