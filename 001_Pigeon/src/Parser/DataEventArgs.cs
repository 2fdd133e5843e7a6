/*
 * Carries one slice of request body bytes raised by the parser.
 */
using System;

namespace Pigeon.Parser {
	public class DataEventArgs : EventArgs {
		public DataEventArgs(ArraySegment<byte> data) {
			Data = data;
		}

		public ArraySegment<byte> Data { get; private set; }
	}
}
