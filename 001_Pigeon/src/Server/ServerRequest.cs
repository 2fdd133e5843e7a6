/*
 * Represents one request to application code: request fields with internal setters, dictionaries
 * for query, request and response headers, and Send methods that write the response through the
 * connection. Sending also cancels the Cancel token, so handlers can see that the request is
 * finished and must not be used again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Pigeon.Server {
	public class ServerRequest {
		private HttpConnection connection;
		CancellationTokenSource cancel = new CancellationTokenSource();

		internal ServerRequest(HttpConnection connection) {
			this.connection = connection;

			Method = String.Empty;
			Path = String.Empty;
			// All three dictionaries ignore case in keys, so 'content-type' and 'Content-Type' are
			// one entry.
			Query = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			RequestHeaders = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			RequestBody = null;
			ResponseHeaders = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
		}

		#region Request information

		public string Method { get; internal set; }

		public string Path { get; internal set; }

		public Version HttpVersion { get; internal set; }

		public Dictionary<string, string> Query { get; private set; }

		public Dictionary<string, string> RequestHeaders { get; private set; }

		public byte[] RequestBody { get; internal set; }

		#endregion

		#region Response information

		public Dictionary<string, string> ResponseHeaders { get; private set; }

		/// <summary>
		/// Cancelled once a response is sent or CancelRequest is called.
		/// </summary>
		public CancellationToken Cancel {
			get { return cancel.Token; }
		}
		#endregion

		public void Send(int statusCode) {
			Send(statusCode, default(Stream));
		}

		public void Send(int statusCode, byte[] body) {
			Send(statusCode, body == null ? null : new MemoryStream(body));
		}

		public void Send(int statusCode, Stream body) {
			connection.SendResponse(statusCode, body);

			// flag this request as cancelled, we should not be used anymore
			CancelRequest();
		}

		internal void CancelRequest() {
			cancel.Cancel();
		}
	}
}
