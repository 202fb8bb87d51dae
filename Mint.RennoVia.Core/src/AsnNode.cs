/*
 * Models an ASN.1 DER tag-length-value node and reads such nodes from byte arrays. To build,
 * callers create nodes, attach them with AddChild, and call GetDerEncoding. It recursively writes
 * the tag, a length covering the node's own value plus all child encodings, then the value, then
 * the children. To read, the static methods work on a byte array and an offset. ConsumeNodeData
 * returns a node's data and the offset just past it, so callers can step through sibling nodes,
 * while MoveToDataAndCheck steps into a node and checks the first inner tag. Both sides handle
 * short-form lengths and long-form lengths of one or two bytes, so no length above 65535 is read
 * or written.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Mint.RennoVia.Core
{
    /// <summary>
    /// Represents a ASN.1 encoded data node.
    /// </summary>
    internal sealed class AsnNode
    {
        /// <summary>
        /// Identifier for a boolean ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_BOOLEAN = 0x01;

        /// <summary>
        /// Identifier for an octet string ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_OCTET_STRING = 0x04;

        /// <summary>
        /// Identifier for an IA5String ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_IA5STRING = 0x16;

        /// <summary>
        /// Identifier for a ASN.1 sequency node.  Used internally.
        /// </summary>
        public const byte TAG_SEQUENCE = 0x30;

        /// <summary>
        /// Identifier for an inner message packet.  Used internally.
        /// </summary>
        public const byte TAG_MESSAGE_PACKET = 0x60;

        /// <summary>
        /// Identifier for a version ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_VERSION = 0xA0;

        /// <summary>
        /// Identifier for the inner version ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_INNER_VERSION = 0x0A;

        /// <summary>
        /// Identifier for an annotation ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_ANNOTATION = 0xA1;

        /// <summary>
        /// Identifier for the packet ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_PACKET = 0xA2;

        /// <summary>
        /// Identifier for the inner message (packet value) ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_INNER_PACKET_VALUE_MESSAGE = 0xAB;

        /// <summary>
        /// Identifier for the inner request (packet value) ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_INNER_PACKET_VALUE_REQUEST = 0xA1;

        /// <summary>
        /// Identifier for the inner certificate ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_CERTIFICATE = 0xA0;

        /// <summary>
        /// Identifier for the inner challenge ASN.1 node.  Used internally.
        /// </summary>
        public const byte TAG_CHALLENGE = 0x80;

        /// <summary>
        /// Tag byte written first by GetDerEncoding; for the array constructor it is whatever byte
        /// sits at index 0.
        /// </summary>
        private byte mTag;
        /// <summary>
        /// Length of mValue only; child encodings are added to it at encoding time, never stored
        /// here.
        /// </summary>
        private int mLength;
        /// <summary>
        /// Raw value bytes written between the header and the children; null for container nodes
        /// built with only a tag.
        /// </summary>
        private byte[] mValue;
        /// <summary>
        /// Children are encoded in insertion order after mValue; nodes parsed from an array start
        /// with this list empty.
        /// </summary>
        private List<AsnNode> mChildren;

        /// <summary>
        /// Construct an AsnNode with an "empty" data component.
        /// </summary>
        internal AsnNode(byte tag)
            : this(tag, null)
        {

        }

        /// <summary>
        /// Reconstruct an AsnNode based on provided DER encoded data.
        /// </summary>
        internal AsnNode(byte[] derPacket)
        {
            // Nested content is not parsed into child nodes here; it stays inside mValue as raw
            // bytes.
            mTag = derPacket[0];
            // For a header such as 04 81 C8, this yields 200 (0xC8), read from the single
            // long-form length byte.
            mLength = GetNodeDataLength(derPacket, 0);
            mValue = ArrayUtility.CopyArray(derPacket, MoveToNodeData(derPacket, 0), mLength);
            mChildren = new List<AsnNode>();
        }

        /// <summary>
        /// Contruct an AsnNode with a specified data component.
        /// </summary>
        internal AsnNode(byte tag, byte[] value)
        {
            mTag = tag;
            // A null value gives a zero-length node, typically used as a container whose length
            // comes entirely from its children.
            mLength = (value == null) ? (0) : (value.Length);
            // The caller's array is stored by reference, so later changes to it change what
            // GetDerEncoding emits.
            mValue = value;
            mChildren = new List<AsnNode>();
        }

        /// <summary>
        /// Construct an AsnNode with a specified data component, extracted directly from an array.
        /// </summary>
        internal AsnNode(byte tag, byte[] value, int offset, int len)
        {
            mTag = tag;
            // mLength is taken from len, so it must match the number of bytes CopyArray returns
            // for the header to be correct.
            mLength = len;
            mValue = ArrayUtility.CopyArray(value, offset, len);
            mChildren = new List<AsnNode>();
        }

        /// <summary>
        /// Read first node at the specified start position of the provided ASN.1 encoded data.
        /// 
        /// May be used for iterative decoding of DER encoded data.
        /// </summary>
        /// <param name="derPacket"></param>
        /// <param name="currentPosition"></param>
        /// <param name="expectedTag"></param>
        /// <returns>NodeDataExtract containing the node data and "next position pointer".</returns>
        public static NodeDataExtract ConsumeNodeData(byte[] derPacket, int currentPosition, byte expectedTag)
        {
            if (derPacket == null)
                throw new ArgumentException("derPacket cannot be null.");

            if (currentPosition < 0)
                throw new ArgumentException("currentPosition is out of range.");

            if (currentPosition >= derPacket.Length)
                throw new IOException("Unexpected node structure.");

            // The tag is checked before the length, so a wrong tag is reported even when the
            // header is otherwise truncated.
            if (derPacket[currentPosition] != expectedTag)
                throw new IOException("Unexpected tag found.");

            // A result of -1 means the length byte is missing, truncated, the 0x80 form, or longer
            // than two bytes.
            int length = GetNodeDataLength(derPacket, currentPosition);
            if (length < 0)
                throw new IOException("Unexpected data Length found.");

            // Example: for 30 03 04 01 AA at offset 0, length is 3 and pos is 2.
            int pos = MoveToNodeData(derPacket, currentPosition);

            // With pos at -1 the sum is length - 1, so a failed seek passes here and is handled by
            // the block below.
            if ((pos + length) > derPacket.Length)
                throw new IOException("Unexpected node structure.");
                
            // MoveToNodeData reports -1 when the header ends on the last byte of the array, as
            // with a tag and 00 in the final two bytes. A zero length is then accepted as an empty
            // node at the very end.
            if (pos < 0)
            {
                if (length != 0)
                    throw new IOException("Unexpected node structure.");
                else
                    pos = derPacket.Length;      // point past the end of the array (we have read all data).
            }

            // The returned next position is pos + length. In the example above that is 5, the
            // offset of the following sibling node.
            return new NodeDataExtract(ArrayUtility.CopyArray(derPacket, pos, length), pos + length);
        }

        /// <summary>
        /// Read first node at the specified start position of the provided ASN.1 encoded
        /// data, ensuring that it corresponds to the expected length.
        /// 
        /// May be used for iterative decoding of DER encoded data.
        /// </summary>
        /// <param name="derPacket"></param>
        /// <param name="currentPosition"></param>
        /// <param name="expectedTag"></param>
        /// <param name="expectedDataLength"></param>
        /// <returns>NodeDataExtract containing the node data and "next position pointer".</returns>
        public static NodeDataExtract ConsumeNodeData(byte[] derPacket, int currentPosition, byte expectedTag, int expectedDataLength)
        {
            if (derPacket == null)
                throw new ArgumentException("derPacket cannot be null.");

            if (currentPosition < 0)
                throw new ArgumentException("currentPosition is out of range.");

            if (currentPosition >= derPacket.Length)
                throw new IOException("Unexpected node structure.");

            if (derPacket[currentPosition] != expectedTag)
                throw new IOException("Unexpected tag found.");

            int length = GetNodeDataLength(derPacket, currentPosition);
            // An exact match replaces the non-negative check of the other overload, so any other
            // declared length is rejected.
            if (length != expectedDataLength)
                throw new IOException("Unexpected data Length found.");

            int pos = MoveToNodeData(derPacket, currentPosition);
            // The empty node at the end of the array is mapped before the bounds test here, unlike
            // the other overload.
            if ((pos < 0) && (length == 0))
                pos = derPacket.Length;      // point past the end of the array (we have read all data).
            if ((pos < 0) || ((pos + length) > derPacket.Length))
                throw new IOException("Unexpected node structure.");

            return new NodeDataExtract(ArrayUtility.CopyArray(derPacket, pos, length), pos + length);
        }

        /// <summary>
        /// Provided a reference to an ASN.1 encoded node, seek to the node data and
        /// ensure that it matches the expected tag, throwing an exception if it does not.
        /// </summary>
        /// <param name="derPacket"></param>
        /// <param name="currentPosition"></param>
        /// <param name="expectedTag"></param>
        /// <returns>integer start position for the data node.</returns>
        public static int MoveToDataAndCheck(byte[] derPacket, int currentPosition, byte expectedTag)
        {
            // This step does not check the tag of the node at currentPosition itself, only the
            // first byte of its data.
            int pos = MoveToNodeData(derPacket, currentPosition);
            if (pos < 0) throw new IOException("Unexpected node structure.");

            // MoveToNodeData only returns non-negative positions below the array length, so this
            // index is in range. The byte checked is the tag of the first nested node, and its
            // position is returned so the caller can parse that inner node next.
            if (derPacket[pos] != expectedTag)
                throw new IOException("Unexpected tag found.");

            return pos;
        }

        /// <summary>
        /// Provided a reference to the start of an ASN.1 encoded node, determines the
        /// start position of the node data component.
        /// </summary>
        /// <param name="derPacket">DER encoded packet (byte array).</param>
        /// <param name="nodeStart">Start of the node (existing offset/pointer into the array).</param>
        /// <returns>integer start position for the data node.</returns>
        public static int MoveToNodeData(byte[] derPacket, int nodeStart)
        {
            if (derPacket == null) throw new ArgumentException("derPacket cannot be null");
            if (nodeStart < 0) throw new ArgumentException("nodeStart cannot be negative");

            // This requires at least one byte after the length byte. A header occupying the last
            // two bytes therefore gives -1 even when its length is zero.
            if ((nodeStart + 2) > (derPacket.Length - 1))
                return -1;      // out of bound.

            // Seek to node data
            int pos = -1;
            // Masking with 0xFF turns the signed byte value into 0 to 255 before the
            // short/long-form test.
            int length = 0xFF & derPacket[nodeStart + 1];
            if (length <= 0x7f)
            {
                pos = nodeStart + 2;     // offset and 1 byte DER Length value.
            }
            else if (length > 0x7f)
            {
                // In long form the low seven bits count the length bytes that follow. For 0x82,
                // two bytes follow, so data starts at nodeStart + 4.
                int bytes_to_follow = length & 0x7f;

                // Only one or two length bytes are accepted. The 0x80 form (zero bytes to follow)
                // and longer forms leave pos at -1, as does a header running past the array.
                if (bytes_to_follow > 0 && bytes_to_follow <= 2 && (nodeStart + 2 + bytes_to_follow) < derPacket.Length)
                {
                    pos = nodeStart + 2 + bytes_to_follow;
                }
            }

            return pos;
        }


        /// <summary>
        /// Get the length of the ASN node data component.
        /// </summary>
        /// <param name="derPacket">DER encoded packet (byte array).</param>
        /// <param name="nodeStart">Start of the node (existing offset/pointer into the array).</param>
        /// <returns>length of node data component.</returns>
        public static int GetNodeDataLength(byte[] derPacket, int nodeStart)
        {
            if (derPacket == null) throw new ArgumentException("derPacket cannot be null");
            if (nodeStart < 0) throw new ArgumentException("nodeStart cannot be negative");

            // Only the length byte itself must exist here. The tag at nodeStart is not examined.
            if ((nodeStart + 1) > (derPacket.Length - 1))
                return -1;      // out of bounds.

            // Get Length 
            int length = -1;
            int len = 0xFF & derPacket[nodeStart + 1];

            // Short form: a length byte of 0x00 to 0x7F is the data length itself.
            if (len <= 0x7f)
            {
                length = len;
            }
            else
            {
                // Any count other than 1 or 2, or length bytes beyond the array, leaves length at
                // -1.
                byte bytes_to_follow = (byte)(len & 0x7f);
                if ((bytes_to_follow == 1) && ((nodeStart + 2) < derPacket.Length))
                {
                    length = 0xFF & derPacket[nodeStart + 2];
                }
                else if ((bytes_to_follow == 2) && ((nodeStart + 3) < derPacket.Length))
                {
                    // The two length bytes are big-endian. For example, 82 01 2C gives 0x012C =
                    // 300.
                    length = (0xFF & derPacket[nodeStart + 2]) << 8;
                    length = length | (0xFF & derPacket[nodeStart + 3]);
                }
            }

            return length;
        }


        /// <summary>
        /// Add a new child node to this node.
        /// </summary>
        /// <param name="child">AsnNode instance.</param>
        public void AddChild(AsnNode child)
        {
            mChildren.Add(child);
        }

        /// <summary>
        /// Encode this node (including all of its child nodes) into a DER encoded byte array.
        /// </summary>
        /// <returns>DER encoded byte array.</returns>
        public byte[] GetDerEncoding()
        {
            int childTotalLength = 0;
            byte[] totalChildBytes = null;
            byte[] result;

            // Each child is encoded recursively, so the whole subtree is flattened into one byte
            // sequence. totalChildBytes stays null when there are no children.
            for (int i = 0; i < mChildren.Count; ++i)
            {
                totalChildBytes = ArrayUtility.AppendArray(totalChildBytes, mChildren[i].GetDerEncoding());
            }

            if (totalChildBytes != null)
            {
                childTotalLength = totalChildBytes.Length;
            }

            // The declared length covers the node's own value plus all child encodings, but not
            // this node's own header.
            childTotalLength += mLength;
            // Up to 127 fits in the single short-form length byte, e.g. 5 gives header tag, 05.
            if (childTotalLength <= 0x7f)
            {
                result = new byte[2];
                result[0] = mTag;
                result[1] = (byte)(childTotalLength);
            }
            else
            {
                // Lengths of 128 to 255 use 0x81 and one byte, e.g. 200 gives tag, 81, C8.
                if (childTotalLength < 256)
                {
                    result = new byte[3];
                    result[0] = mTag;
                    result[1] = 0x81;
                    result[2] = (byte)(childTotalLength);
                }
                else
                {
                    // Larger lengths use 0x82 and two big-endian bytes, e.g. 300 gives tag, 82,
                    // 01, 2C. This matches the two-byte form GetNodeDataLength reads.
                    result = new byte[4];
                    result[0] = mTag;
                    result[1] = 0x82;
                    result[2] = (byte)((childTotalLength & 0xFF00) >> 8);
                    result[3] = (byte)(childTotalLength & 0x00FF);
                }
            }

            // The value is written before the children, so a node holding both has its own bytes
            // first inside the declared length.
            if (mValue != null)
            {
                result = ArrayUtility.AppendArray(result, mValue);
            }

            // Children follow the value in the order they were added with AddChild.
            if (totalChildBytes != null)
            {
                result = ArrayUtility.AppendArray(result, totalChildBytes);
            }

            return result;
        }
    }
}
