/*
 * Runs a small echo server: it loads an optional PKCS#12 certificate and registers one Request
 * handler that writes the method, path, decoded query pairs and UTF-8 body back as plain text. It
 * then listens on the loopback address and parks the main thread.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Pigeon.Server;

// Usage: Pigeon.Example PORT [CERTIFICATE.pfx PASSWORD]
// Listens on 127.0.0.1:PORT (HTTPS when a certificate is given) and answers each request with what it received.
class Program {
	static void Main(string[] args) {
		if (args.Length != 1 && args.Length != 3) {
			Console.Error.WriteLine("usage: Pigeon.Example PORT [CERTIFICATE.pfx PASSWORD]");
			Environment.Exit(2);
		}

		var certificate = args.Length == 3 ? X509CertificateLoader.LoadPkcs12FromFile(args[1], args[2]) : null;
		var server = new HttpServer(certificate);
		server.Request += (sender, e) => {
			var request = e.Request;
			var text = new StringBuilder();
			text.AppendLine("method: " + request.Method);
			text.AppendLine("path: " + request.Path);
			foreach (var pair in request.Query)
				text.AppendLine("query: " + pair.Key + "=" + pair.Value);
			// A request without body data has a null RequestBody, printed as nothing after "body:
			// ".
			text.AppendLine("body: " + (request.RequestBody == null ? "" : Encoding.UTF8.GetString(request.RequestBody)));

			request.ResponseHeaders["Content-Type"] = "text/plain; charset=utf-8";
			request.Send(200, Encoding.UTF8.GetBytes(text.ToString()));
		};

		server.Listen(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
		Console.WriteLine("Listening on {0}://127.0.0.1:{1}/", certificate == null ? "http" : "https", args[0]);
		// Listen has already returned here, so the main thread only sleeps to keep the process
		// running.
		Thread.Sleep(Timeout.Infinite);
	}
}
