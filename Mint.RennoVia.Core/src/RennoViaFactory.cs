/*
 * Serves as the abstract base for objects built from raw card data. Subclasses implement
 * CreateRennoVia and may override the protected creators or the Converter property to substitute
 * their own types. By default, each creator wraps the raw bytes in the matching Core type, which
 * checks the data length on construction.
 */
using Mint.RennoVia.Contract;

namespace Mint.RennoVia.Core
{
	public abstract class RennoViaFactory
	{
		#region Constructors
		protected RennoViaFactory()
		{
		}
		#endregion Constructors

		#region Properties
		protected virtual IConverter Converter {
			get {
				return Core.Converter.Instance;
			}
		}
		#endregion Properties
	
		#region Methods
		public abstract IRennoVia CreateRennoVia();
		protected virtual IRennoViaStatus CreateRennoViaStatus(byte[] rawData) {
			return new RennoViaStatus (rawData);
		}

		protected virtual ILogEntry CreateLogEntry(LogType logType, int index, byte[] rawData) {
			return new LogEntry (logType, index, rawData);
		}

		protected virtual RennoViaInfo CreateRennoViaInfo(byte[] rawData) {
			return new RennoViaInfo (rawData);
		}
		#endregion Methods
	}
}
