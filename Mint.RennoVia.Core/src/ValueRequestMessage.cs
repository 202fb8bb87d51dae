/*
 * Represents a payee's request for value: payee ID, currency, amount, a certificate-requested
 * flag, a response address and an optional challenge. One constructor builds a new request with
 * defaults and validates its inputs through the property setters, and the other parses a received
 * packet from a MessageSeed. BuildAsnTree and ParseDerPacket must stay in step, writing and
 * reading the same nodes in the same order.
 */
using Mint.RennoVia.Contract;
using System;
using System.Text;

namespace Mint.RennoVia.Core
{
	internal sealed class ValueRequestMessage : AsnMessage, IValueRequestMessage
	{
		#region Constants

		/* Tags used by the ValueRequestMessage type. */
		private const byte TAG_CHALLENGE = 0x80;

		#endregion Constants

		#region Fields

		private string mPayeeId;
		private int mAmount;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Challenge starts at 0, so no challenge node is written unless one is set.
		/// </summary>
		internal ValueRequestMessage(string payeeId, int amount, CurrencyCode currencyCode, IBase64Processor base64Processor)
			:base (base64Processor)
		{
			if (amount < 0) {
				throw new ArgumentException("amount is out of range.");
			}

			// Assigning through the setter rejects an ID that fails ConvertRennoViaId's 16-digit
			// and check-sum test.
			this.PayeeId = payeeId;
			this.Amount = amount;
			this.CurrencyCode = currencyCode;

			// Default value for CertificateRequested
			this.CertificateRequested = true;

			// Default value for ResponseAddress
			this.ResponseAddress = string.Empty;
		}

		internal ValueRequestMessage(MessageSeed messageSeed, IBase64Processor base64Processor)
			:base (messageSeed.PacketVersion, messageSeed.Annotation, base64Processor)
		{
			this.ParseDerPacket (messageSeed.DerPacket, messageSeed.PayloadPosition);
		}

		#endregion Constructors

		#region Properties

		public int Amount {
			get {
				return mAmount;
			}
			// Zero is allowed; a negative amount throws both here and in the constructor.
			set {
				if (value < 0) {
					throw new System.ArgumentException("amount is out of range.");
				}
				mAmount = value;
			}
		}

		public bool CertificateRequested
		{ get; private set; }

		public CurrencyCode CurrencyCode 
		{ get; set; }

		public string PayeeId {
			get {
				return mPayeeId;
			}
			set {
				// Validation converts the ID and discards the bytes; BuildAsnTree runs the same
				// conversion again when encoding.
				if (Converter.Instance.ConvertRennoViaId (value) == null) {
					throw new System.ArgumentException ("Invalid payeeId.");
				}
				mPayeeId = value;
			}
		}

		public int Challenge
		{ get; set; }

		public string ResponseAddress 
		{ get; set; }

		#endregion Properties

		#region Methods

		protected override AsnPacketReference BuildAsnTree ()
		{
			AsnPacketReference lRef = base.BuildAsnTree ();

			AsnNode lInnerPacket = new AsnNode (AsnMessage.TAG_INNER_PACKET_VALUE_REQUEST);
			lRef.Tail.AddChild (lInnerPacket);

			AsnNode lValueRequest = new AsnNode (AsnNode.TAG_SEQUENCE);
			lInnerPacket.AddChild (lValueRequest);
			// Fields go in this order: payee, currency, amount, certificate flag, response
			// address, then the optional challenge. Amounts above 0xFFFFFF lose their upper bits
			// in the 3-byte encoding.
			lValueRequest.AddChild (new AsnNode (AsnNode.TAG_OCTET_STRING, Converter.Instance.ConvertRennoViaId (this.PayeeId)));
			lValueRequest.AddChild (new AsnNode (AsnNode.TAG_OCTET_STRING, new byte[] { System.Convert.ToByte (this.CurrencyCode) }));
			lValueRequest.AddChild (new AsnNode (AsnNode.TAG_OCTET_STRING, Converter.Instance.Convert3ByteInt (this.Amount)));
			lValueRequest.AddChild (new AsnNode (AsnNode.TAG_BOOLEAN, Converter.Instance.ConvertBoolean (this.CertificateRequested)));
			// ResponseAddress must not be null here because Encoding.ASCII.GetBytes throws on a
			// null string; the constructor sets it to empty.
			lValueRequest.AddChild (new AsnNode (AsnNode.TAG_IA5STRING, Encoding.ASCII.GetBytes (this.ResponseAddress)));

			// Add challenge when it is non-zero
			if (Challenge != 0) {
				lValueRequest.AddChild (new AsnNode (TAG_CHALLENGE, Converter.Instance.ConvertInt (Challenge)));
			}

			return new AsnPacketReference (lRef.Head, null);
		}

		internal void ParseDerPacket(byte[] derPacket, int payloadPosition)
		{
			if (derPacket == null) {
				throw new System.ArgumentException ("derPacket cannot be null");
			}
			if (payloadPosition < 0 || payloadPosition >= derPacket.Length) {
				throw new System.ArgumentException ("payloadPosition is out of range.");
			}
			if (derPacket [payloadPosition] != AsnMessage.TAG_INNER_PACKET_VALUE_REQUEST) {
				throw new System.ArgumentException ("Unexpected payload tag.");
			}

			int lPosition = payloadPosition;

			lPosition = AsnNode.MoveToDataAndCheck (derPacket, lPosition, AsnNode.TAG_SEQUENCE);
			lPosition = AsnNode.MoveToDataAndCheck (derPacket, lPosition, AsnNode.TAG_OCTET_STRING);

			NodeDataExtract lExtract = AsnNode.ConsumeNodeData (derPacket, lPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_RENNOVIA_ID);
			// The field is written directly, so a received payee ID does not go through the
			// setter's check-sum validation.
			mPayeeId = Converter.Instance.ToRennoViaId (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derPacket, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_CURRENCY_CODE);
			CurrencyCode = (CurrencyCode) lExtract.NodeData [0];

			lExtract = AsnNode.ConsumeNodeData (derPacket, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_AMOUNT);
			// A 3-byte value is never negative, so the Amount setter cannot throw here.
			Amount = Converter.Instance.To3ByteInt (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derPacket, lExtract.NextPosition, AsnNode.TAG_BOOLEAN, RennoViaData.SIZE_BOOLEAN);
			CertificateRequested = Converter.Instance.ToBoolean (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derPacket, lExtract.NextPosition, AsnNode.TAG_IA5STRING);
			ResponseAddress = Encoding.ASCII.GetString (lExtract.NodeData);

			lPosition = lExtract.NextPosition;

			// There might be an optional challenge value.
			// Parse it when it is present.
			if (lPosition < derPacket.Length) {
				lExtract = AsnNode.ConsumeNodeData (derPacket, lExtract.NextPosition, TAG_CHALLENGE, RennoViaData.SIZE_CHALLENGE);
				Challenge = Converter.Instance.ToInt (lExtract.NodeData, 0);
				lPosition = derPacket.Length;
			}
		}

		#endregion Methods
	}
}
