/*
 * Represents a signed value transfer. Its core is a fixed-size DER block holding a version, payer
 * and payee IDs, currency, amount, challenge, creation time, a TAC and a signature, optionally
 * followed by the payer's certificate. Outgoing messages are built from that block plus a
 * certificate and encoded through BuildAsnTree. Incoming ones come from a MessageSeed, are parsed
 * by ParseDerPacket, and must pass VerifySignature before the constructor returns. SetValueData is
 * the single place that decodes the block and fills the properties, so both paths share it.
 */
using Mint.RennoVia.Contract;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mint.RennoVia.Core
{
	internal sealed class ValueMessage : AsnMessage, IValueMessage, IMessage
	{
		#region Constants

		/* Size of Value Data when DER encoded (without the signature). */
		private const int SIZE_OF_DER_VALUE_DATA = 0xCA;

		/* Tags used by the ValueMessage type. */
		private const byte TAG_CERTIFICATE = 0xA0;

		#endregion Constants

		#region Properties
		public int Amount {
			get;
			private set;
		}

		public int Challenge {
			get;
			private set;
		}

		public CurrencyCode CurrencyCode {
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

		public byte[] PayerCertificate {
			get;
			private set;
		}

		public string RennoViaVersion {
			get;
			private set;
		}

		public DateTime CreatedTime {
			get;
			private set;
		}

		/// <summary>
		/// Value holds the exact DER bytes of the block, which BuildAsnTree writes back unchanged.
		/// </summary>
		public byte[] Value {
			get;
			private set;
		}

		internal byte[] TAC {
			get;
			private set;
		}

		internal byte[] Signature {
			get;
			private set;
		}

		#endregion Properties

		#region Constructors

		/// <summary>
		/// SetValueData runs first, so a malformed block throws before the certificate or
		/// annotation is stored; this path makes no signature check.
		/// </summary>
		internal ValueMessage(byte[] derValueMessage, byte[] payerCertificate, string annotation, IBase64Processor base64Processor)
			:base (base64Processor)
		{
			if (derValueMessage == null) {
				throw new ArgumentException ("derValueMessage cannot be null");
			}
			if (payerCertificate == null) {
				throw new System.ArgumentException ("payerCertificate cannot be null.");
			}

			this.SetValueData (derValueMessage);
			this.PayerCertificate = payerCertificate;
			this.Annotation = annotation;
		}

		internal ValueMessage(MessageSeed messageSeed, IBase64Processor base64Processor)
			: base (messageSeed.PacketVersion, messageSeed.Annotation, base64Processor)
		{
			// Parsing fills the fields that VerifySignature rebuilds, and a failed check throws
			// IOException so the object is never constructed.
			this.ParseDerPacket (messageSeed.DerPacket, messageSeed.PayloadPosition);

			if (!VerifySignature ()) {
				throw new System.IO.IOException ("Message signature validation failed, the message has been tampered with.");
			}
		}

		#endregion Constructors

		#region Methods


		protected override AsnPacketReference BuildAsnTree ()
		{
			AsnPacketReference lRef = base.BuildAsnTree ();

			AsnNode lInnerPacket = new AsnNode (AsnMessage.TAG_INNER_PACKET_VALUE_MESSAGE);
			lRef.Tail.AddChild (lInnerPacket);

			AsnNode lValueMessage = new AsnNode (AsnNode.TAG_SEQUENCE);
			lInnerPacket.AddChild (lValueMessage);

			try {
				// The stored block becomes a node as it is; an IOException from that step becomes
				// InvalidOperationException because SetValueData already accepted these bytes.
				lValueMessage.AddChild (new AsnNode (this.Value));
			} catch (System.IO.IOException) {
				throw new System.InvalidOperationException ("Corrupted mValueData.");
			}

			// Add payer certificate when one is set
			if (this.PayerCertificate != null) {
				// The certificate node carries the certificate's own content bytes under
				// TAG_CERTIFICATE in place of its outer tag; ParseDerPacket reverses this.
				int lLength = AsnNode.GetNodeDataLength (this.PayerCertificate, 0);
				int lIndex = AsnNode.MoveToNodeData (this.PayerCertificate, 0);

				AsnNode lPayerCertificate = new AsnNode (TAG_CERTIFICATE, this.PayerCertificate, lIndex, lLength);
				lValueMessage.AddChild (lPayerCertificate);
			}

			// Tail is null because nothing follows the payload.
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
			// An exception here means the seed describes a different payload type.
			if (derPacket [payloadPosition] != AsnMessage.TAG_INNER_PACKET_VALUE_MESSAGE) {
				throw new System.ArgumentException ("Unexpected payload tag.");
			}

			int lPosition = payloadPosition;

			lPosition = AsnNode.MoveToDataAndCheck (derPacket, lPosition, AsnNode.TAG_SEQUENCE);
			lPosition = AsnNode.MoveToDataAndCheck (derPacket, lPosition, AsnNode.TAG_SEQUENCE);

			// The whole value block must fit in the packet; for example, a block starting at index
			// 100 needs a packet of at least 302 bytes.
			if (lPosition + ValueMessage.SIZE_OF_DER_VALUE_DATA > derPacket.Length) {
				throw new System.IO.IOException ("The DER encoded packet is too short for a valid Value Message");
			}

			byte[] lDerValueMessage = ArrayUtility.CopyArray (derPacket, lPosition, ValueMessage.SIZE_OF_DER_VALUE_DATA);
			this.SetValueData (lDerValueMessage);

			// Any bytes after the 0xCA-byte block belong to the certificate node.
			lPosition += ValueMessage.SIZE_OF_DER_VALUE_DATA;

			// There might be an optional payer certificate
			if (lPosition < derPacket.Length) {
				// Validate the payer certificate
				if (derPacket[lPosition] != ValueMessage.TAG_CERTIFICATE) {
					throw new System.IO.IOException("The payer certificate is corrupted in the DER encoded packet.");
				}

				// Parse the certificate information
				this.PayerCertificate = ArrayUtility.CopyArray(derPacket, lPosition, derPacket.Length - lPosition);
				// Restores the SEQUENCE tag that encoding replaced with TAG_CERTIFICATE, so
				// X509Certificate2 can read the bytes again.
				this.PayerCertificate[0] = AsnNode.TAG_SEQUENCE;

				lPosition = derPacket.Length;
			}
		}

		/// <summary>
		/// Re-encodes the parsed fields with the Converter writers into a 52-byte buffer: version
		/// at 0, payer ID at 1, payee ID at 9, currency at 17, amount at 18, challenge at 21, time
		/// at 25 and TAC from 28. It then checks the signature over that buffer as SHA-1 with the
		/// certificate's RSA key. Any exception counts as a failed check, such as a key that is not
		/// RSA (the 'as' cast yields null).
		/// </summary>
		internal bool VerifySignature()
		{
			try {
				// Retrieve the payer's Signature Certificate public key
				X509Certificate2 lCert = new X509Certificate2 (this.PayerCertificate);

				// Perform standard message signature check
				RSACryptoServiceProvider lPublicKey = lCert.PublicKey.Key as RSACryptoServiceProvider;
				byte lRennoViaVersion = Converter.Instance.ConvertRennoViaVersion (this.RennoViaVersion);
				// ConvertRennoViaId returns null for an ID that fails its digit check, and the
				// copy below then throws, which yields false.
				byte[] lPayerId = Converter.Instance.ConvertRennoViaId (this.PayerId);
				byte[] lPayeeId = Converter.Instance.ConvertRennoViaId (this.PayeeId);
				byte[] lAmount = Converter.Instance.Convert3ByteInt (this.Amount);
				byte[] lChallenge = Converter.Instance.ConvertInt (this.Challenge);
				byte[] lCreatedTime = Converter.Instance.ConvertDateTime (this.CreatedTime);
				byte[] lData = new byte[52];

				lData [0] = lRennoViaVersion;
				Buffer.BlockCopy (lPayerId, 0, lData, 1, RennoViaData.SIZE_RENNOVIA_ID);
				Buffer.BlockCopy (lPayeeId, 0, lData, 9, RennoViaData.SIZE_RENNOVIA_ID);
				lData [17] = (byte) this.CurrencyCode;
				Buffer.BlockCopy (lAmount, 0, lData, 18, RennoViaData.SIZE_AMOUNT);
				Buffer.BlockCopy (lChallenge, 0, lData, 21, RennoViaData.SIZE_CHALLENGE);
				Buffer.BlockCopy (lCreatedTime, 0, lData, 25, RennoViaData.SIZE_TIMESTAMP);
				Buffer.BlockCopy (this.TAC, 0, lData, 28, RennoViaData.SIZE_TAC);

				return lPublicKey.VerifyData (lData, "SHA1", this.Signature);
			}
			catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// The block must be exactly 0xCA bytes and start with a SEQUENCE tag, and its octet
		/// strings must follow in this order with these sizes. Value is assigned only after every
		/// field has been read.
		/// </summary>
		private void SetValueData(byte[] derValueData)
		{
			if (derValueData == null) {
				throw new System.ArgumentException ("derValueData cannot be null.");
			}
			if (derValueData.Length != ValueMessage.SIZE_OF_DER_VALUE_DATA) {
				throw new System.IO.IOException ("Invalid size of the DER encoded Value Message. Expected "
					+ ValueMessage.SIZE_OF_DER_VALUE_DATA + ". Received " + derValueData.Length);
			}

			int position = 0;
			if (derValueData [position] != AsnNode.TAG_SEQUENCE) {
				throw new System.IO.IOException ("Unexpected tag found at the beginning of the DER encoded Value Message.");
			}

			position = AsnNode.MoveToDataAndCheck (derValueData, position, AsnNode.TAG_OCTET_STRING);

			// Inner packet version
			NodeDataExtract lExtract = AsnNode.ConsumeNodeData(derValueData, position, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_RENNOVIA_VERSION);

			// Other fields
			this.RennoViaVersion = Converter.Instance.ToRennoViaVersion (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derValueData, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_RENNOVIA_ID);
			this.PayerId = Converter.Instance.ToRennoViaId (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derValueData, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_RENNOVIA_ID);
			this.PayeeId = Converter.Instance.ToRennoViaId (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derValueData, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_CURRENCY_CODE);
			this.CurrencyCode = (CurrencyCode) lExtract.NodeData [0];

			lExtract = AsnNode.ConsumeNodeData (derValueData, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_AMOUNT);
			this.Amount = Converter.Instance.To3ByteInt (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derValueData, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_CHALLENGE);
			this.Challenge = Converter.Instance.ToInt (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derValueData, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_TIMESTAMP);
			this.CreatedTime = Converter.Instance.ToDateTime (lExtract.NodeData, 0);

			lExtract = AsnNode.ConsumeNodeData (derValueData, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_TAC);
			this.TAC = lExtract.NodeData;

			lExtract = AsnNode.ConsumeNodeData (derValueData, lExtract.NextPosition, AsnNode.TAG_OCTET_STRING, RennoViaData.SIZE_SIGNATURE);
			this.Signature = lExtract.NodeData;

			this.Value = derValueData;
		}
		#endregion Methods
	}
}
