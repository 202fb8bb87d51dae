/*
 * Carries what SeedMessage read from the envelope (version, annotation, payload tag and position,
 * and the full decoded packet) to the message constructors.
 */
namespace Mint.RennoVia.Core
{
	internal class MessageSeed
	{
		internal byte PacketVersion
		{ get; set; }

		internal string Annotation
		{ get; set; }

		internal int PayloadPosition
		{ get; set; }

		internal byte PayloadType
		{ get; set; }

		internal byte[] DerPacket
		{ get; set; }
	}
}
