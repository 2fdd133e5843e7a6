/*
 * Serves one accepted socket. It optionally wraps the stream in TLS, then chains asynchronous
 * reads into a fixed buffer and feeds each slice to an HttpParser. The parser's events build a
 * ServerRequest from the query pairs, headers and body, and hand it to the server. SendResponse
 * either resets the parser for the next pipelined request or closes the connection. The sync lock
 * guards parser input, parser reset and the closed flag, which both the read callbacks and the
 * responding thread reach.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Pigeon.Parser;

namespace Pigeon.Server {
	class HttpConnection {
		const int BufferSize = 8192;

		readonly HttpServer server;
		readonly Socket socket;
		readonly X509Certificate certificate;
		readonly HttpParser parser = new HttpParser();
		readonly byte[] buffer = new byte[BufferSize];
		readonly object sync = new object();

		Stream stream;
		ServerRequest request;
		MemoryStream body;
		bool closeAfterResponse;
		bool closed;

		public HttpConnection(HttpServer server, Socket socket, X509Certificate certificate) {
			this.server = server;
			this.socket = socket;
			this.certificate = certificate;

			parser.Request += OnParserRequest;
			parser.Header += OnParserHeader;
			parser.BodyData += OnParserBodyData;
			parser.Completed += OnParserCompleted;
			parser.Error += OnParserError;
		}

		public void Start() {
			stream = new NetworkStream(socket, true);
			if (certificate == null) {
				Read();
				return;
			}

			var ssl = new SslStream(stream, false);
			stream = ssl;
			try {
				ssl.BeginAuthenticateAsServer(certificate, EndAuthenticate, ssl);
			} catch (IOException) {
				Close();
			}
		}

		void EndAuthenticate(IAsyncResult result) {
			try {
				((SslStream)result.AsyncState).EndAuthenticateAsServer(result);
			} catch (Exception) {
				// handshake failed: the client is not speaking TLS or refused our certificate
				Close();
				return;
			}

			Read();
		}

		void Read() {
			try {
				stream.BeginRead(buffer, 0, buffer.Length, EndRead, null);
			} catch (IOException) {
				Close();
			} catch (ObjectDisposedException) {
			}
		}

		void EndRead(IAsyncResult result) {
			int count;
			try {
				count = stream.EndRead(result);
			} catch (IOException) {
				count = 0;
			} catch (ObjectDisposedException) {
				count = 0;
			}

			// Zero bytes means the peer closed; read failures and a disposed stream are handled
			// the same way.
			if (count == 0) {
				Close();
				return;
			}

			// the parser hands out slices of buffer, which the next read overwrites
			lock (sync)
				parser.Input(new ArraySegment<byte>(buffer, 0, count));

			// Close may already have run inside Input, for example after a 400 response, so
			// reading stops there.
			if (!closed)
				Read();
		}

		void OnParserRequest(object sender, RequestEventArgs e) {
			request = new ServerRequest(this);
			request.Method = e.Method;
			request.HttpVersion = e.HttpVersion;

			var path = e.Path;
			var question = path.IndexOf('?');
			if (question == -1) {
				request.Path = path;
				return;
			}

			request.Path = path.Substring(0, question);
			// For "/items?name=a%20b&flag=1+2&empty" the path becomes "/items" and the query gets
			// name "a b", flag "1 2" and empty ""; empty segments from "&&" are skipped, and only
			// the first "=" splits, so a value may contain "=".
			foreach (var pair in path.Substring(question + 1).Split('&')) {
				if (pair.Length == 0)
					continue;

				var parts = pair.Split(new[] { '=' }, 2);
				request.Query[Decode(parts[0])] = parts.Length == 2 ? Decode(parts[1]) : String.Empty;
			}
		}

		static string Decode(string value) {
			// Plus becomes a space before unescaping, so an encoded "%2B" still comes out as a
			// literal plus.
			return Uri.UnescapeDataString(value.Replace('+', ' '));
		}

		void OnParserHeader(object sender, HeaderEventArgs e) {
			request.RequestHeaders[e.Name] = e.Value;
		}

		void OnParserBodyData(object sender, DataEventArgs e) {
			if (body == null)
				body = new MemoryStream();

			// A body arriving over several BodyData events is appended here; the stream is created
			// lazily, so a request without body data gets a null RequestBody.
			body.Write(e.Data.Array, e.Data.Offset, e.Data.Count);
		}

		void OnParserCompleted(object sender, EventArgs e) {
			// "Connection: close", in any case and with surrounding spaces, closes after this
			// response; any other value or no header keeps the connection open.
			string connection;
			closeAfterResponse = request.RequestHeaders.TryGetValue("Connection", out connection) &&
				String.Equals(connection.Trim(), "close", StringComparison.OrdinalIgnoreCase);

			request.RequestBody = body == null ? null : body.ToArray();
			body = null;

			server.ProcessRequest(request);
		}

		void OnParserError(object sender, EventArgs e) {
			closeAfterResponse = true;
			request = null;
			SendResponse(400, null);
		}

		internal void SendResponse(int statusCode, Stream responseBody) {
			var content = new MemoryStream();
			if (responseBody != null)
				responseBody.CopyTo(content);

			var head = new StringBuilder();
			// The reason phrase is the enum name, so 201 gives "Created" and 400 gives
			// "BadRequest". Content-Length comes from the fully buffered body. After a parse
			// error, request is null, so no custom headers are written.
			head.Append("HTTP/1.1 ").Append(statusCode).Append(' ').Append((HttpStatusCode)statusCode).Append("\r\n");
			if (request != null) {
				foreach (var header in request.ResponseHeaders)
					head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
			}
			head.Append("Content-Length: ").Append(content.Length).Append("\r\n\r\n");

			try {
				var headBytes = Encoding.ASCII.GetBytes(head.ToString());
				stream.Write(headBytes, 0, headBytes.Length);
				content.WriteTo(stream);
				stream.Flush();
			} catch (IOException) {
				Close();
				return;
			} catch (ObjectDisposedException) {
				return;
			}

			if (closeAfterResponse) {
				Close();
				return;
			}

			// serve the next request of a kept-alive connection
			lock (sync) {
				request = null;
				parser.NextRequest();
			}
		}

		void Close() {
			lock (sync) {
				// Only the first caller gets past this check, so the pending request is cancelled
				// and the stream disposed once.
				if (closed)
					return;
				closed = true;
			}

			var pending = request;
			if (pending != null)
				pending.CancelRequest();

			// Disposing also closes the socket, because the NetworkStream owns it and the
			// SslStream does not leave its inner stream open.
			stream.Dispose();
		}
	}
}
