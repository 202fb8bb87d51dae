/*
 * Copies and concatenates byte arrays, checking every range first and throwing ArgumentException
 * when a source or destination is null or a range falls outside its array. The whole-array copy
 * hands off to the offset-based copy. AppendArray always allocates a fresh array and leaves its
 * inputs untouched.
 */
using System;

namespace Mint.RennoVia.Core
{
	public static class ArrayUtility
	{
		public static byte[] CopyArray(byte[] source, int offset, int length)
		{
			if (source == null) {
				throw new System.ArgumentException ("source cannot be null.");
			}
			// A zero length is allowed and yields an empty array. For example, with a source of
			// length 10, offset 8 and length 3 fails because 8 + 3 > 10.
			if (offset < 0 || length < 0 || offset + length > source.Length) {
				throw new System.ArgumentException ("Invalid offset or Length arguments.");
			}

			byte[] retval = new byte[length];
			for (int i = 0; i < length; i++) {
				retval [i] = source [i + offset];
			}
			return retval;
		}

		public static void CopyArray(byte[] source, int sourceOffset, int length, byte[] destination, int destinationOffset)
		{
			if (source == null) {
				throw new System.ArgumentException ("source cannot be null.");
			}
			if (sourceOffset < 0 || length < 0 || sourceOffset + length > source.Length) {
				throw new System.ArgumentException ("Invalid sourceOffset or Length arguments.");
			}
			if (destination == null) {
				throw new System.ArgumentException ("destination cannot be null.");
			}
			// Both ranges are checked before any byte is written, so a failing call leaves
			// destination unchanged.
			if (destinationOffset < 0 || length < 0 || destinationOffset + length > destination.Length) {
				throw new System.ArgumentException ("Invalid destinationOffset or Length arguments.");
			}

			for (int i = 0; i < length; i++) {
				destination [destinationOffset + i] = source [sourceOffset + i];
			}
		}

		public static void CopyArray(byte[] source, byte[] destination, int destinationOffset)
		{
			// Copies all of source into destination starting at destinationOffset, so destination
			// needs room for source.Length bytes from that point.
			ArrayUtility.CopyArray (source, 0, source.Length, destination, destinationOffset);
		}

		/// <summary>
		/// A null head counts as empty, so AppendArray(null, tail) returns a copy of tail; only
		/// tail must be non-null.
		/// </summary>
		public static byte[] AppendArray(byte[] head, byte[] tail)
		{
			if (tail == null) {
				throw new ArgumentException ("tail cannot be null.");
			}

			int tailLength = tail.Length;
			int headLength = 0;
			if (head != null) {
				headLength = head.Length;
			}

			byte[] result = new byte[headLength + tailLength];

			for (int i = 0; i < headLength; i++) {
				result [i] = head [i];
			}

			for (int i = headLength; i < (headLength + tailLength); i++) {
				result [i] = tail [(i - headLength)];
			}

			return result;
		}
	}
}
