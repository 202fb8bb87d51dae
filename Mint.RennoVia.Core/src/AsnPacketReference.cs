/*
 * Pairs the root of a DER tree (Head) with the node where a subclass appends its payload (Tail); a
 * finished tree carries a null Tail.
 */
using Mint.RennoVia.Contract;

namespace Mint.RennoVia.Core
{
	internal class AsnPacketReference
	{
		internal AsnPacketReference(AsnNode head, AsnNode tail) {
			this.Head = head;
			this.Tail = tail;
		}

		internal AsnNode Head {
			get;
			private set;
		}

		internal AsnNode Tail {
			get;
			private set;
		}
	}
}
