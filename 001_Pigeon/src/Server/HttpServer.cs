/*
 * Listens on a TCP endpoint and hands each accepted socket, with the optional certificate, to a
 * new HttpConnection that is started at once. Accepting is asynchronous: each completed accept
 * queues the next one before the connection is created, so starting a connection does not hold up
 * new clients. ProcessRequest turns a ServerRequest into the Request event.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Pigeon.Server {
	public class HttpServer : IDisposable {
		const int SocketBacklog = 50;

		Socket listener;
		readonly X509Certificate certificate;

		public event EventHandler<ServerRequestEventArgs> Request;

		public HttpServer(X509Certificate certificate = null) {
			this.certificate = certificate;
		}

		public void Listen(IPEndPoint endPoint) {
			Bind(endPoint);

			// start accepting connections
			Accept();
		}

		protected virtual void OnRequest(ServerRequestEventArgs e) {
			var handler = Request;
			if (handler != null)
				handler(this, e);
		}

		void Bind(IPEndPoint endPoint) {
			if (listener != null)
				throw new InvalidOperationException("Server is already listening");

			var s = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			s.Bind(endPoint);
			s.Listen(SocketBacklog);
			listener = s;
		}

		void Accept() {
			var s = listener;
			if (s == null)
				throw new InvalidOperationException("Server is not listening");

			try {
				// On a disposed listener nothing is queued, which ends the accept loop.
				s.BeginAccept(EndAccept, null);
			} catch (ObjectDisposedException) {
				// Server stopped
			} catch (SocketException) {
			}
		}

		void EndAccept(IAsyncResult result) {
			Socket conn;
			try {
				conn = listener.EndAccept(result);
			} catch (ObjectDisposedException) {
				// Server stopped
				return;
			} catch (SocketException) {
				// A failed accept only loses that client; accepting continues.
				Accept();
				return;
			}

			Accept();

			var c = new HttpConnection(this, conn, certificate);
			c.Start();
		}

		internal void ProcessRequest(ServerRequest request) {
			OnRequest(new ServerRequestEventArgs(request));
		}

		#region IDisposable Members

		/// <summary>
		/// Closing the listener makes pending accepts throw ObjectDisposedException, which stops
		/// the loop; open connections are not touched here.
		/// </summary>
		public void Dispose() {
			var listenerSocket = listener;
			if (listenerSocket != null)
				listenerSocket.Dispose();
		}

		#endregion
	}
}
