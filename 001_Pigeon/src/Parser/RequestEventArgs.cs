/*
 * Holds the parsed request line: upper-cased method, path as received and HTTP version, raised
 * once per request by the parser.
 */
using System;

namespace Pigeon.Parser {
	public class RequestEventArgs : EventArgs {
		public RequestEventArgs(string method, string path, Version httpVersion) {
			Method = method;
			Path = path;
			HttpVersion = httpVersion;
		}

		public string Method { get; private set; }

		public string Path { get; private set; }

		public Version HttpVersion { get; private set; }
	}
}
