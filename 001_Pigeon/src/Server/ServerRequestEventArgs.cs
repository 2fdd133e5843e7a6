/*
 * Wraps a ServerRequest for the server's Request event, rejecting null.
 */
using System;

namespace Pigeon.Server {
	public class ServerRequestEventArgs : EventArgs {
		public ServerRequestEventArgs(ServerRequest request) {
			if (request == null)
				throw new ArgumentNullException("request");

			Request = request;
		}

		public ServerRequest Request { get; private set; }
	}
}
