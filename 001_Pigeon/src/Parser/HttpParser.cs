/*
 * Parses HTTP/1.x requests incrementally from byte chunks and reports each piece through events:
 * request line, each header, end of headers, body slices, completion or error. Input appends new
 * bytes to any unconsumed remainder, then repeatedly calls Next, which dispatches on the current
 * ParseState until a step cannot make progress, and finally copies the remainder so it outlives
 * the caller's buffer. The state moves Request, Headers, Body, Done; Error is terminal and Next
 * does nothing in it. After Done, the caller must call NextRequest to parse a following request on
 * the same stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Pigeon.Parser {
	public class HttpParser {
		const byte Space = (byte)' ';
		const byte Tab = (byte)'\t';
		const byte CarriageReturn = (byte)'\r';
		const byte LineFeed = (byte)'\n';
		const byte Slash = (byte)'/';
		const byte Dot = (byte)'.';
		const byte Colon = (byte)':';
		static readonly Encoding Encoding = Encoding.UTF8;

		/// <summary>
		/// Unconsumed bytes; each parse step advances it past what it used. Between Input calls it
		/// is either empty or points into an array the parser allocated.
		/// </summary>
		private ArraySegment<byte> data;
		/// <summary>
		/// Set by a 'Transfer-Encoding: chunked' header and cleared by NextRequest.
		/// </summary>
		private bool chunked;
		/// <summary>
		/// Body bytes still to deliver: the Content-Length value, or the size of the current chunk
		/// when chunked. Zero in Body state means the body or chunk is finished.
		/// </summary>
		private int contentLength;

		ParseState state = ParseState.Request;

		public HttpParser() {
		}

		/// <summary>
		/// Encodes the text as UTF-8 and parses it like raw bytes.
		/// </summary>
		public void Input(string input) {
			Input(new ArraySegment<byte>(Encoding.GetBytes(input)));
		}

		public void Input(ArraySegment<byte> input) {
			// Add this data to any preserved data
			AddData(input);

			// Steps run until one reports no progress: more bytes are needed, the request is Done,
			// or parsing failed.
			while (Next())
				;

			// The caller may reuse its buffer after Input returns, so any leftover still pointing
			// into it must be copied.
			PreserveData(input);
		}

		/// <summary>
		/// Starts parsing a pipelined request from bytes already buffered; does nothing until the
		/// current request is Done. Bytes arriving later still need Input.
		/// </summary>
		public void NextRequest() {
			// cannot fetch next request until out of body state
			if (state != ParseState.Done)
				return;

			state = ParseState.Request;
			// contentLength needs no reset because Done is only reached once it is zero.
			chunked = false;
			while (Next())
				;
		}

		private void AddData(ArraySegment<byte> input) {
			// Append any preserved data to the input buffer
			if (data.Count > 0) {
				// E.g. 5 leftover bytes plus 20 new ones give a 25-byte array, leftover first so a
				// split line is rejoined in order.
				var array = new byte[data.Count + input.Count];
				Buffer.BlockCopy(data.Array, data.Offset, array, 0, data.Count);
				Buffer.BlockCopy(input.Array, input.Offset, array, data.Count, input.Count);

				data = array.Slice();
				return;
			}

			// With nothing pending, parsing runs directly on the caller's array; PreserveData
			// copies what is left afterwards.
			data = input;
		}

		private void PreserveData(ArraySegment<byte> temporary) {
			if (data.Count > 0) {
				// Preserve data not yet consumed
				if (data.Array == temporary.Array) {
					// Make a copy of data unparsed and normalize array offset to zero
					var array = new byte[data.Count];
					Buffer.BlockCopy(data.Array, data.Offset, array, 0, data.Count);

					data = new ArraySegment<byte>(array, 0, array.Length);
				}
			} else {
				// Reset to the empty segment so AddData's Count check sees nothing pending.
				data = default(ArraySegment<byte>);
			}
		}

		/// <summary>
		/// Returns true when a step consumed input or changed state, telling the caller's loop to
		/// try again.
		/// </summary>
		bool Next() {
			switch (state) {
				case ParseState.Request:
					return ParseRequest();
				case ParseState.Headers:
					return ParseHeaders();
				case ParseState.Body:
					return ParseBody();
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns the next line without its LF or a trailing CR and advances data past the LF;
		/// returns null, consuming nothing, if no full line is buffered.
		/// </summary>
		private ArraySegment<byte>? NextLine() {
			if (data.Count == 0)
				return null;

			var buffer = data.Array;
			var start = data.Offset;

			int next = Array.IndexOf(buffer, LineFeed, start, data.Count);
			if (next == -1) {
				return null;
			}

			// next is an absolute array index, so Offset is subtracted to get the relative slice
			// point just past the LF.
			data = data.Slice(next - data.Offset + 1);

			// E.g. 'GET / HTTP/1.1\r\n' at offset 0 has its LF at index 15, so end is 14 and the
			// line excludes the CR.
			int end = next > start && buffer[next - 1] == CarriageReturn ? next - 1 : next;
			return new ArraySegment<byte>(buffer, start, end - start);
		}

		bool ParseRequest() {
			// Blank lines before a request line are skipped; an all-CR/LF buffer becomes empty and
			// NextLine returns null.
			data = EatBlankLines(data);

			var line = NextLine();
			if (line == null) {
				return false;
			}

			var buffer = line.Value.Array;
			int offset = line.Value.Offset;
			int end = line.Value.Count + line.Value.Offset;

			// Parse method
			EatWhitespace(buffer, ref offset, end);
			
			// Method and path are runs of bytes other than space or tab; Token returns null when
			// the line ends first.
			string method = Token(buffer, ref offset, end);
			if (method == null)
				return ParseError();

			// Parse path
			EatWhitespace(buffer, ref offset, end);
			
			string path = Token(buffer, ref offset, end);
			if (path == null)
				return ParseError();

			// Parse HTTP version
			EatWhitespace(buffer, ref offset, end);

			// Matches the literal HTTP letter by letter, accepting upper or lower case for each
			// letter.
			foreach (var expected in "HTTP") {
				if (offset >= end || (buffer[offset] != expected && buffer[offset] != Char.ToLowerInvariant(expected)))
					return ParseError();

				offset++;
			}

			// Blanks are tolerated around the slash and, inside Version, around the dot, so 'HTTP
			// / 1 . 1' parses as version 1.1.
			EatWhitespace(buffer, ref offset, end);
			
			if (offset >= end || buffer[offset++] != Slash)
				return ParseError();

			EatWhitespace(buffer, ref offset, end);

			int major;
			int minor;
			if (!Version(buffer, ref offset, end, out major, out minor))
				return ParseError();

			EatWhitespace(buffer, ref offset, end);

			// should be at end of line now
			if (offset < end)
				return ParseError();

			// Method is upper-cased; path is passed exactly as received, query string included.
			OnRequest(new RequestEventArgs(method.ToUpper(), path, new Version(major, minor)));

			state = ParseState.Headers;
			return true;
		}

		/// <summary>
		/// Handles one header line per call, or the blank line ending the header block. A value may
		/// be folded over further lines starting with space or tab; those are kept with their
		/// header. Returns false without consuming anything when the line, or a possible
		/// continuation, is not fully buffered yet.
		/// </summary>
		bool ParseHeaders() {
			var buf = data;

			var offset = buf.Offset;
			var length = buf.Count;
			int headerEnd;
			int dataOffset;

			// multi-line headers (continuation)
			while (true) {
				// offset and the result are absolute array indexes; length is the count of bytes
				// after the previous LF.
				offset = Array.IndexOf(buf.Array, LineFeed, offset, length);
				if (offset == -1) {
					return false;
				}

				// Bytes remaining after this LF; zero means the following byte has not arrived.
				length = buf.Count - (offset - buf.Offset + 1);
				if (length == 0)
					break;

				// the blank line that ends the headers is never folded
				if (offset == buf.Offset || (offset == buf.Offset + 1 && buf.Array[buf.Offset] == CarriageReturn))
					break;

				// A next line starting with space or tab continues this header, so scanning goes
				// on to the next LF.
				byte next = buf.Array[offset + 1];
				if (next != Space && next != Tab)
					break;

				offset++;
			}

			dataOffset = offset + 1;
			// headerEnd is the line length up to the LF; 0, or 1 holding only a CR, marks the
			// blank line.
			headerEnd = offset - buf.Offset;

			// header end
			if ((headerEnd == 1 && buf.Array[offset - 1] == CarriageReturn) || headerEnd == 0) {
				state = ParseState.Body;

				// Body bytes start right after the blank line.
				data = new ArraySegment<byte>(buf.Array, dataOffset, length);
				OnHeadersComplete(EventArgs.Empty);

				return true;
			}

			// have complete header line
			if (length > 0) {
				// Drops the CR of CRLF so the value does not end with it.
				if (headerEnd > 0 && buf.Array[offset - 1] == CarriageReturn)
					headerEnd--;

				// A malformed header has already set the Error state, so parsing stops here.
				if (!ParseHeader(new ArraySegment<byte>(buf.Array, buf.Offset, headerEnd)))
					return false;

				data = new ArraySegment<byte>(buf.Array, dataOffset, length);
				return true;
			}

			// The LF is the last buffered byte: more input is needed to know whether the next line
			// folds into this header.
			return false;
		}

		/// <summary>
		/// Splits 'Name: value' at the first colon, trimming blanks at the end of the name and
		/// start of the value; a line without a colon or with an empty name is an error.
		/// </summary>
		private bool ParseHeader(ArraySegment<byte> header) {
			var buf = header.Array;
			var offset = header.Offset;
			int length = header.Offset + header.Count;

			// find first ':'
			int colon = Array.IndexOf(buf, Colon, offset, header.Count);
			if (colon == -1)
				return ParseError();

			var trimLength = TrimEnd(buf, header.Offset, colon - header.Offset);
			if (trimLength == 0)
				return ParseError();

			string key = Encoding.GetString(buf, header.Offset, trimLength);

			colon++;
			EatWhitespace(buf, ref colon, length);

			// The value runs to the end of the line, so trailing blanks remain; the Content-Length
			// parse allows them.
			string value = Encoding.GetString(buf, colon, length - colon);

			// trim any LF's 
			int lineFeed;
			// Each CRLF or LF from folding is removed outright, leaving the following blank as
			// separator, e.g. 'a\r\n b' becomes 'a b'.
			while ((lineFeed = value.IndexOf('\n')) != -1) {
				if (lineFeed > 0 && value[lineFeed - 1] == '\r') {
					value = value.Remove(lineFeed - 1, 2);
				} else {
					value = value.Remove(lineFeed, 1);
				}
			}

			OnHeader(new HeaderEventArgs(key, value));
			
			// interested properties which hook into parser

			// hook 'Transfer-Encoding: chunked'
			if (String.Equals(key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && String.Equals(value, "chunked", StringComparison.OrdinalIgnoreCase)) {
				chunked = true;
			}
			
			// hook 'Content-Length'
			else if (String.Equals(key, "Content-Length", StringComparison.OrdinalIgnoreCase)) {
				int result;
				// A value that fails to parse leaves contentLength unchanged.
				if (Int32.TryParse(value, NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out result))
					contentLength = result;
			}

			return true;
		}

		/// <summary>
		/// Each call does one step. With a non-zero contentLength it delivers as many of those
		/// bytes as are buffered. At zero, a chunked body reads the next size line; otherwise the
		/// body is over and the request completes, which also covers requests without a body.
		/// </summary>
		bool ParseBody() {
			// check for 'chunked' transfer encoding where we dont know content length
			if (contentLength == 0) {
				if (chunked) {
					var length = NextLine();
					if (length == null)
						return false;

					// line break that terminates the previous chunk's data
					if (length.Value.Count == 0)
						return true;

					// Chunk extensions after ';' are dropped and the size is read as hex, e.g.
					// '1a;name=x' gives 26.
					string value = Encoding.GetString(length.Value.Array, length.Value.Offset, length.Value.Count);

					var semi = value.IndexOf(';');
					if (semi != -1) {
						value = value.Substring(0, semi);
					}

					int next;
					if (!Int32.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out next))
						return ParseError();

					// No more chunks
					if (next == 0) {
						state = ParseState.Done;
						OnCompleted(EventArgs.Empty);
						return true;
					}

					// The chunk's bytes are delivered by the Content-Length branch below; the CRLF
					// after them then reads as an empty size line.
					contentLength = next;
					return true;
				}

				state = ParseState.Done;
				OnCompleted(EventArgs.Empty);
				return true;
			}

			// Delivers what is buffered now, e.g. 100 bytes expected with 40 buffered sends 40 and
			// leaves 60 for later calls.
			int count = Math.Min(contentLength, data.Count);
			// No body bytes are buffered: wait for more input.
			if (count == 0)
				return false;

			// The slice points into the current buffer, which may be the caller's own array,
			// rather than a copy.
			var result = data.Slice(0, count);

			data = data.Slice(count);
			OnBodyData(new DataEventArgs(result));

			contentLength -= count;
			return true;
		}
		/// <summary>
		/// Error is terminal: Next returns false in it and NextRequest ignores it, so no further
		/// events follow.
		/// </summary>
		private bool ParseError() {
			state = ParseState.Error;
			OnError(EventArgs.Empty);
			return false;
		}

		public event EventHandler<RequestEventArgs> Request;
		protected virtual void OnRequest(RequestEventArgs e) {
			// Copying the delegate first keeps a handler removed between the check and the call
			// from causing a null invocation.
			var handler = Request;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler Error;
		protected virtual void OnError(EventArgs e) {
			var handler = Error;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<HeaderEventArgs> Header;
		protected virtual void OnHeader(HeaderEventArgs e) {
			var handler = Header;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler HeadersComplete;
		protected virtual void OnHeadersComplete(EventArgs e) {
			var handler = HeadersComplete;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<DataEventArgs> BodyData;
		protected virtual void OnBodyData(DataEventArgs e) {
			var handler = BodyData;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler Completed;
		protected virtual void OnCompleted(EventArgs e) {
			var handler = Completed;
			if (handler != null)
				handler(this, e);
		}

		// parsing methods
		static string Token(byte[] buffer, ref int offset, int end) {
			// Reads bytes up to the next space or tab and moves offset just past that delimiter;
			// at the line end it takes the rest. Returns null when offset is at the end or on a
			// blank.
			var i = offset;
			if (i >= end)
				return null;

			var ch = buffer[i];
			if (ch == Tab || ch == Space)
				return null;

			i++;
			for (; i < end; i++) {
				ch = buffer[i];
				if (ch == Tab || ch == Space) {
					var start = offset;
					offset = i + 1;
					return Encoding.GetString(buffer, start, i - start);
				}
			}

			i = offset;
			offset = end;

			return Encoding.GetString(buffer, i, end - i);
		}

		/// <summary>
		/// Moves offset to the first byte that is not a space or tab, or to end.
		/// </summary>
		static void EatWhitespace(byte[] buffer, ref int offset, int end) {
			for (var i = offset; i < end; i++) {
				var ch = buffer[i];

				if (ch == Tab || ch == Space)
					continue;

				offset = i;
				return;
			}

			offset = end;
		}

		/// <summary>
		/// Returns the length of the range without trailing spaces and tabs, e.g. 'Host  ' gives 4;
		/// 0 if all blank.
		/// </summary>
		static int TrimEnd(byte[] buffer, int start, int length) {
			for (int i = start + length - 1; i >= start; i--) {
				var ch = buffer[i];

				if (ch == Tab || ch == Space)
					continue;

				return i - start + 1;
			}

			return 0;
		}

		/// <summary>
		/// Returns the input without leading CR and LF bytes; an input of only those gives an empty
		/// segment.
		/// </summary>
		static ArraySegment<byte> EatBlankLines(ArraySegment<byte> input) {
			var buffer = input.Array;

			var end = input.Offset + input.Count;
			for (var offset = input.Offset; offset < end; offset++) {
				var ch = buffer[offset];
				if (ch == LineFeed || ch == CarriageReturn)
					continue;

				if (offset == input.Offset)
					return input;

				return new ArraySegment<byte>(buffer, offset, input.Count - (offset - input.Offset));
			}

			return default(ArraySegment<byte>);
		}

		private static bool IsNumber(byte b) {
			switch (b) {
				case (byte)'0':
				case (byte)'1':
				case (byte)'2':
				case (byte)'3':
				case (byte)'4':
				case (byte)'5':
				case (byte)'6':
				case (byte)'7':
				case (byte)'8':
				case (byte)'9':
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Parses a run of ASCII digits at offset; returns -1 and leaves offset alone when there
		/// are no digits or the value overflows int.
		/// </summary>
		static int Number(byte[] buffer, ref int offset, int end) {
			int i = offset;
			while (i < end && IsNumber(buffer[i]))
				i++;

			int result;
			if (!Int32.TryParse(Encoding.GetString(buffer, offset, i - offset), NumberStyles.None, CultureInfo.InvariantCulture, out result))
				return -1;

			offset = i;
			return result;
		}

		/// <summary>
		/// Reads 'major.minor' with optional blanks around the dot; on failure both outputs are -1
		/// and offset is unchanged.
		/// </summary>
		static bool Version(byte[] buffer, ref int offset, int end, out int major, out int minor) {
			int i = offset;
			major = Number(buffer, ref i, end);
			if (major == -1) {
				major = minor = -1;
				return false;
			}

			EatWhitespace(buffer, ref i, end);
			if (i >= end || buffer[i++] != Dot) {
				major = minor = -1;
				return false;
			}

			EatWhitespace(buffer, ref i, end);

			minor = Number(buffer, ref i, end);
			if (minor == -1) {
				major = minor = -1;
				return false;
			}

			offset = i;
			return true;
		}
}
}
