/*
 * Creates outgoing value requests and turns received Base64 text back into message objects.
 * ToMessage first runs SeedMessage, which decodes the text, checks the envelope nodes in order,
 * and records the payload's tag and start position. That tag selects ValueRequestMessage or
 * ValueMessage, and a ValueMessage is returned only after its payer certificate also passes
 * VerifyCertificate. Creation and verification are virtual so subclasses can change them, and all
 * of them share the one Base64 processor built in the constructor.
 */
using Mint.RennoVia.Contract;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Mint.RennoVia.Core
{
	public abstract class MessageFactory
	{
		/// <summary>
		/// This is a thin wrapper over System.Convert. Decode throws FormatException on invalid
		/// Base64, and ToMessage lets that exception propagate.
		/// </summary>
		private class Base64Processor : IBase64Processor
		{
			public byte[] Decode (string base64String)
			{
				return System.Convert.FromBase64String (base64String);
			}

			public string Encode (byte[] data)
			{
				return System.Convert.ToBase64String (data);
			}
		}

		#region Fields

		IBase64Processor mBase64Processor;

		#endregion Fields

		#region Constructors

		protected MessageFactory()
		{
			mBase64Processor = new Base64Processor ();
		}

		#endregion Constructors

		#region Methods

		public virtual IValueRequestMessage CreateValueRequestMessage(string payeeId, int amount, CurrencyCode currencyCode)
		{
			return new ValueRequestMessage (payeeId, amount, currencyCode, mBase64Processor);
		}

		public virtual IMessage ToMessage(string base64Message)
		{
			MessageSeed lMessageSeed = this.SeedMessage (base64Message);
			byte lPayloadType = lMessageSeed.PayloadType;

			// The payload tag byte selects the message type; any other value ends in the
			// IOException below, with the tag shown in hex.
			if (lPayloadType == AsnMessage.TAG_INNER_PACKET_VALUE_REQUEST) {
				return new ValueRequestMessage (lMessageSeed, mBase64Processor);
			}
			else if (lPayloadType == AsnMessage.TAG_INNER_PACKET_VALUE_MESSAGE) {
				// This constructor already throws IOException when the signature does not match
				// the embedded certificate, so only the certificate's own acceptance remains to
				// check.
				ValueMessage lValueMessage = new ValueMessage (lMessageSeed, mBase64Processor);

				// The signature was checked against the payer certificate carried in the
				// message, so the certificate itself must be accepted before the message is.
				if (!this.VerifyCertificate (lValueMessage.PayerCertificate)) {
					throw new System.IO.IOException ("The payer certificate of the Value Message could not be verified.");
				}
				return lValueMessage;
			}

			throw new System.IO.IOException (
				string.Format ("Unknown inner packet type found: {0,10:X}", lMessageSeed.PayloadType));
		}

		/// <summary>
		/// Any failure returns false instead of throwing, including bytes that are not a
		/// certificate at all. The issuer must contain the expected organisation, the format must
		/// be X509, the local current time must lie between NotBefore and NotAfter, and a chain
		/// must build.
		/// </summary>
		public virtual bool VerifyCertificate(byte[] certificate)
		{
			try {
				X509Certificate2 lCert = new X509Certificate2 (certificate);

				// Additional checks done by the following code:
				// 1. Is the issuer's name field containing the expected organisation
				// 2. Is the certificate in X509 format.
				// 3. Is the validity period correct.
				if (!lCert.Issuer.Contains ("O=Example Certificate Authority") ||
					!lCert.GetFormat ().Equals ("X509") ||
					DateTime.Now > lCert.NotAfter ||
					DateTime.Now < lCert.NotBefore) {
					return false;
				}

				// Let's build a chain to ensure it has a valid Root CA
				X509Chain lChain = new X509Chain (true);
				// Online revocation makes chain building fetch revocation data, so the result
				// depends on network access.
				lChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
				return lChain.Build (lCert);
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Wraps already-encoded value data and a certificate in a ValueMessage that uses the
		/// factory's shared processor for later encoding.
		/// </summary>
		protected virtual IValueMessage CreateValueMessage(byte[] derValueData, byte[] payerCertificate, string annotation) {
			return new ValueMessage (derValueData, payerCertificate, annotation, mBase64Processor);
		}

		private MessageSeed SeedMessage(string base64Message) {
			// The 2048-character limit is checked before decoding, which bounds the work spent on
			// oversized input; the string itself must not be null.
			if (base64Message.Length == 0 || base64Message.Length > 2048) {
				throw new IOException ("Base64 message is of the wrong size.");
			}

			// Base64 decode the message to retrieve ASN.1 DER encoding.
			byte[] lDerPacket = mBase64Processor.Decode (base64Message);

			// Read the message seed
			MessageSeed lSeed = new MessageSeed ();
			int lPosition = 0;

			// Retrieve and verify the root tag
			if (lDerPacket [lPosition] != AsnMessage.TAG_MESSAGE_PACKET) {
				throw new IOException ("Unexpected tag found at the beginning of the DER encoded packet.");
			}

			// Interpret the packet version byte and check version correctness
			lPosition = AsnNode.MoveToDataAndCheck (lDerPacket, lPosition, AsnNode.TAG_SEQUENCE);
			// Each call starts from the previous result, so the version node must sit directly
			// inside the SEQUENCE, which in turn sits inside the root.
			lPosition = AsnNode.MoveToDataAndCheck (lDerPacket, lPosition, AsnMessage.TAG_VERSION);
			lPosition = AsnNode.MoveToDataAndCheck (lDerPacket, lPosition, AsnMessage.TAG_INNER_VERSION);
			NodeDataExtract lExtract = AsnNode.ConsumeNodeData (lDerPacket, lPosition, AsnMessage.TAG_INNER_VERSION, AsnMessage.SIZE_PACKET_VERSION);

			// Ensure the packet version used by the Message is supported
			if (lExtract.NodeData [0] != AsnMessage.PACKET_VERSION) {
				throw new IOException ("The DER encoded packet has invalid version.");
			}
			lSeed.PacketVersion = lExtract.NodeData [0];

			// We are computing relative positions so existing value must be the starting point
			lPosition = lExtract.NextPosition;

			// Optional annotation
			if (lDerPacket [lPosition] == AsnMessage.TAG_ANNOTATION) {
				lPosition = AsnNode.MoveToDataAndCheck (lDerPacket, lPosition, AsnNode.TAG_IA5STRING);
				lExtract = AsnNode.ConsumeNodeData (lDerPacket, lPosition, AsnNode.TAG_IA5STRING);

				lSeed.Annotation = System.Text.Encoding.ASCII.GetString (lExtract.NodeData);
				lPosition = lExtract.NextPosition;
			}
			else if (lDerPacket [lPosition] != AsnMessage.TAG_PACKET) {
				throw new IOException ("Unexpected tag found.");
			}

			// A negative result is the only failure checked here. On success, lPosition is the
			// payload tag's index, stored together with the whole packet so the message
			// constructors can parse from it.
			lPosition = AsnNode.MoveToNodeData (lDerPacket, lPosition);
			if (lPosition < 0) {
				throw new IOException ("Unexpected node structure.");
			}
			lSeed.PayloadPosition = lPosition;
			lSeed.PayloadType = lDerPacket [lPosition];
			lSeed.DerPacket = lDerPacket;

			return lSeed;
		}

		#endregion Methods
	}
}
