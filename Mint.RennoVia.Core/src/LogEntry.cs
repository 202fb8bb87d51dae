/*
 * Decodes one fixed 27-byte log record into payer and payee IDs, an amount, a challenge and a
 * transaction time, read in sequence through the shared Converter. The record is parsed once in
 * the constructor, and the properties are read-only afterwards.
 */
using Mint.RennoVia.Contract;
using System;

namespace Mint.RennoVia.Core
{
	internal sealed class LogEntry : ILogEntry
	{
		#region Constants

		private const int LOG_ENTRY_SIZE = 0x1B;

		#endregion Constants

		#region Constructors

		internal LogEntry(LogType logType, int index, byte[] rawData) {
			if (index < 0) {
				throw new ArgumentException("index is out of range");
			}
			if (rawData == null) {
				throw new ArgumentException("rawData cannot be null");
			}
			// A wrong length is treated as bad data (IOException), while a null array or a
			// negative index is an argument error.
			if (rawData.Length != LOG_ENTRY_SIZE) {
				throw new System.IO.IOException("RennoVia log entry data Length must be equal to " + LOG_ENTRY_SIZE);
			}

			this.LogType = logType;
			this.Index = index;
			// The offset moves forward after each field so every reader starts at the next field's
			// position.
			int offset = 0;
			this.PayerId = Converter.Instance.ToRennoViaId(rawData, offset);

			offset += RennoViaData.SIZE_RENNOVIA_ID;
			this.PayeeId = Converter.Instance.ToRennoViaId(rawData, offset);

			offset += 9;
			this.Amount = Converter.Instance.To3ByteInt(rawData, offset);

			offset += RennoViaData.SIZE_AMOUNT;
			this.Challenge = Converter.Instance.ToInt(rawData, offset);

			offset += RennoViaData.SIZE_CHALLENGE;
			this.TransactionTime = Converter.Instance.ToDateTime(rawData, offset);
		}

		#endregion Constructors

		#region Properties

		public int Amount {
			get;
			private set;
		}

		public int Challenge {
			get;
			private set;
		}

		public int Index {
			get;
			private set;
		}

		public LogType LogType {
			get;
			private set;
		}

		public string PayeeId {
			get;
			private set;
		}

		public string PayerId {
			get;
			private set;
		}

		public DateTime TransactionTime {
			get;
			private set;
		}

		#endregion Properties
	}
}
