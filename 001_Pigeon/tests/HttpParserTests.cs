/*
 * Checks HttpParser by recording every event as a text line and comparing sequences. The cases are
 * a request with a folded header and a Content-Length body, the same bytes fed one at a time, and
 * a chunked body followed by pipelined requests that NextRequest releases. They also cover bodies
 * after a leading space or bare line feeds, and malformed request lines and headers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Pigeon.Parser;
using Xunit;

namespace Pigeon.Tests {
	public class HttpParserTests {
		// Records the parser's events as text lines, in the order they are raised.
		static List<string> Record(HttpParser parser) {
			var events = new List<string>();
			parser.Request += (s, e) => events.Add("request " + e.Method + " " + e.Path + " " + e.HttpVersion);
			parser.Header += (s, e) => events.Add("header " + e.Name + "=" + e.Value);
			parser.HeadersComplete += (s, e) => events.Add("headers complete");
			parser.BodyData += (s, e) => events.Add("body " + Encoding.UTF8.GetString(e.Data.Array, e.Data.Offset, e.Data.Count));
			parser.Completed += (s, e) => events.Add("completed");
			parser.Error += (s, e) => events.Add("error");
			return events;
		}

		/// <summary>
		/// The lowercase method comes out as POST, the continuation line " second" is joined to the
		/// X-Long value with one space, and Content-Length 5 limits the body to "hello".
		/// </summary>
		const string PostRequest =
			"post /submit?x=1 HTTP/1.1\r\n" +
			"Host: example\r\n" +
			"X-Long: first\r\n second\r\n" +
			"Content-Length: 5\r\n" +
			"\r\n" +
			"hello";

		[Fact]
		public void RaisesEventsForARequestWithABody() {
			var parser = new HttpParser();
			var events = Record(parser);

			parser.Input(PostRequest);

			Assert.Equal(new[] {
				"request POST /submit?x=1 1.1",
				"header Host=example",
				"header X-Long=first second",
				"header Content-Length=5",
				"headers complete",
				"body hello",
				"completed"
			}, events);
		}

		[Fact]
		public void ParsesTheSameWhenFedOneByteAtATime() {
			var whole = new HttpParser();
			var expected = Record(whole);
			whole.Input(PostRequest);

			var split = new HttpParser();
			var events = Record(split);
			var bytes = Encoding.UTF8.GetBytes(PostRequest);
			var body = new StringBuilder();
			split.BodyData += (s, e) => body.Append(Encoding.UTF8.GetString(e.Data.Array, e.Data.Offset, e.Data.Count));
			// Each one-byte segment forces the parser to carry its partial state across calls.
			for (int i = 0; i < bytes.Length; i++)
				split.Input(new ArraySegment<byte>(bytes, i, 1));

			// body data comes in one slice per byte; everything else is the same
			events.RemoveAll(e => e.StartsWith("body "));
			expected.RemoveAll(e => e.StartsWith("body "));
			Assert.Equal(expected, events);
			Assert.Equal("hello", body.ToString());
		}

		[Fact]
		public void ParsesAChunkedBodyAndThePipelinedRequestAfterIt() {
			var parser = new HttpParser();
			var events = Record(parser);

			// Chunk sizes are hex: 5 bytes, then 6 bytes (" world" with its leading space); the
			// ";ext=1" extension is dropped, and size 0 ends the body.
			parser.Input(
				"POST /a HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n" +
				"5;ext=1\r\nhello\r\n6\r\n world\r\n0\r\n\r\n" +
				"GET /b HTTP/1.1\r\n\r\n" +
				"PUT /c HTTP/1.1\r\nContent-Length: 2\r\n\r\nok");

			// the parser waits in its done state until the next request is asked for
			Assert.Equal("completed", events[events.Count - 1]);
			Assert.Equal(new[] { "body hello", "body  world" }, events.FindAll(e => e.StartsWith("body ")));

			events.Clear();
			parser.NextRequest();
			// The GET has neither Content-Length nor Transfer-Encoding, so no body event comes
			// before completed.
			Assert.Equal(new[] { "request GET /b 1.1", "headers complete", "completed" }, events);

			events.Clear();
			parser.NextRequest();
			Assert.Equal(new[] { "request PUT /c 1.1", "header Content-Length=2", "headers complete", "body ok", "completed" }, events);
		}

		[Fact]
		public void ParsesBodiesThatFollowLineBreaksOfEveryKind() {
			// a body that begins with a space right after the blank line
			var parser = new HttpParser();
			var events = Record(parser);
			parser.Input("POST /a HTTP/1.1\r\nContent-Length: 3\r\n\r\n ok");
			Assert.Equal(new[] { "request POST /a 1.1", "header Content-Length=3", "headers complete", "body  ok", "completed" }, events);

			// bare line feeds, the chunk's closing one at the start of a new read buffer
			parser = new HttpParser();
			events = Record(parser);
			parser.Input("POST /b HTTP/1.1\nTransfer-Encoding: chunked\n\n5\nhello");
			parser.Input("\n0\n\n");
			Assert.Equal(new[] { "body hello", "completed" }, events.GetRange(events.Count - 2, 2));
		}

		[Fact]
		public void RaisesErrorForMalformedRequests() {
			// The inputs lack the version, name another protocol, have a non-numeric version,
			// carry an extra token, or hold a header line with no colon.
			foreach (var input in new[] { "GET /\r\n", "GET / FTP/1.1\r\n", "GET / HTTP/x.1\r\n", "GET / HTTP/1.1 extra\r\n", "GET / HTTP/1.1\r\nno colon\r\n\r\n" }) {
				var parser = new HttpParser();
				var events = Record(parser);

				parser.Input(input);

				// Error has to be the last event, whatever came before it.
				Assert.Equal("error", events[events.Count - 1]);
			}
		}
	}
}
