/*
 * Builds ArraySegment views over arrays or existing segments without copying, so the parser can
 * move through one buffer just by shifting offsets.
 */
using System;

namespace Pigeon.Parser {
	internal static class Extensions {
		/// <summary>
		/// Takes the tail starting offset items into the segment; e.g. Offset 4, Count 10 sliced at
		/// 3 gives Offset 7, Count 7.
		/// </summary>
		public static ArraySegment<T> Slice<T>(this ArraySegment<T> segment, int offset) {
			return new ArraySegment<T>(segment.Array, segment.Offset + offset, segment.Count - offset);
		}

		public static ArraySegment<T> Slice<T>(this ArraySegment<T> segment, int offset, int count) {
			// Offset is relative to the segment's start but count is taken as given, not as the
			// remainder.
			return new ArraySegment<T>(segment.Array, offset + segment.Offset, count);
		}

		public static ArraySegment<T> Slice<T>(this T[] array) {
			return new ArraySegment<T>(array);
		}

		public static ArraySegment<T> Slice<T>(this T[] array, int offset) {
			return new ArraySegment<T>(array, offset, array.Length - offset);
		}

		public static ArraySegment<T> Slice<T>(this T[] array, int offset, int count) {
			return new ArraySegment<T>(array, offset, count);
		}
	}
}
