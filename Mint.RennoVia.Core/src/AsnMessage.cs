/*
 * Serves as the base for messages written as an ASN.1 DER envelope and then as Base64 text.
 * BuildAsnTree builds the common envelope: a root tag, then a SEQUENCE holding the packet version,
 * an optional IA5 annotation and an empty packet node. It returns that packet node so each
 * subclass override can attach its own payload under it. ToBase64String then DER-encodes the root
 * and passes the bytes through the injected IBase64Processor.
 */
using Mint.RennoVia.Contract;
using System;
using System.Text;

namespace Mint.RennoVia.Core
{
	internal abstract class AsnMessage : IMessage
	{
		#region Constants

		/* Tags used for each ASN.1-dependent message type that lie outside
		 * of the message packet discriminator.
		 */
		internal const byte TAG_MESSAGE_PACKET = 0x60;

		/* Components of the message packet */
		internal const byte TAG_VERSION = 0xa0;
		/* Inner TAG_VERSION has special DER encoding */
		internal const byte TAG_INNER_VERSION = 0xa;
		internal const byte TAG_ANNOTATION = 0xa1;
		internal const byte TAG_PACKET = 0xa2;

		/* Inner payload packets */
		internal const byte TAG_INNER_PACKET_VALUE_MESSAGE = 0xab;
		internal const byte TAG_INNER_PACKET_VALUE_REQUEST = 0xa1;

		/* Message packet version used on the wire */
		internal const int SIZE_PACKET_VERSION = 0x1;
		/// <summary>
		/// This is the version written by default and the only one MessageFactory accepts when
		/// reading a packet.
		/// </summary>
		internal const byte PACKET_VERSION = 0x1;

		#endregion Constants

		#region Fields

		IBase64Processor mBase64Processor;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// The processor is required because ToBase64String depends on it. The annotation may be
		/// null or empty, which only leaves the annotation node out.
		/// </summary>
		protected AsnMessage(byte packetVersion, string annotation, IBase64Processor base64Processor)
		{
			if (base64Processor == null) {
				throw new System.ArgumentException("base64Processor cannot be null");
			}
			mBase64Processor = base64Processor;
			this.PacketVersion = packetVersion;
			this.Annotation = annotation;
		}

		protected AsnMessage(IBase64Processor base64Processor)
			: this (AsnMessage.PACKET_VERSION, string.Empty, base64Processor)
		{}

		#endregion Constructors

		#region Properties

		protected byte PacketVersion
		{ get; private set; }

		public string Annotation
		{ get; set; }

		#endregion Properties

		#region Methods

		protected virtual AsnPacketReference BuildAsnTree()
		{
			AsnNode lRoot = new AsnNode (TAG_MESSAGE_PACKET);

			AsnNode lHead = new AsnNode (AsnNode.TAG_SEQUENCE);
			lRoot.AddChild (lHead);

			AsnNode lPacketVersion = new AsnNode (TAG_VERSION);
			lHead.AddChild (lPacketVersion);

			AsnNode lPacketVersionValue = new AsnNode (TAG_INNER_VERSION, new byte[] { this.PacketVersion });
			lPacketVersion.AddChild (lPacketVersionValue);

			// Add annotation if one was set
			if (!string.IsNullOrEmpty (this.Annotation)) {
				AsnNode lAnnotation = new AsnNode (TAG_ANNOTATION);
				lHead.AddChild (lAnnotation);

				// Encoding.ASCII replaces non-ASCII characters with '?', so such annotations do
				// not survive a round trip.
				AsnNode lAnnotationString = new AsnNode (AsnNode.TAG_IA5STRING, Encoding.ASCII.GetBytes (this.Annotation));
				lAnnotation.AddChild (lAnnotationString);
			}

			AsnNode lPacketPayload = new AsnNode (TAG_PACKET);
			lHead.AddChild (lPacketPayload);

			// Tail is the packet node where overrides attach their payload; encoding uses only
			// Head.
			return new AsnPacketReference (lRoot, lPacketPayload);
		}

		public string ToBase64String()
		{
			AsnPacketReference lMessage = this.BuildAsnTree ();
			byte[] lEncodedPacket = lMessage.Head.GetDerEncoding ();
			return this.mBase64Processor.Encode (lEncodedPacket);
		}

		#endregion Methods

	}
}
