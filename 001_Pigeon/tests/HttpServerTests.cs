/*
 * Runs HttpServer on free loopback ports and talks to it through HttpClient and raw TcpClient
 * connections. The tests check the decoded request the handler sees, the exact response bytes,
 * keep-alive and Connection: close, the 400 answer to a bad request line, and cancellation of a
 * pending request when the client disconnects.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Pigeon.Server;
using Xunit;

namespace Pigeon.Tests {
	public class HttpServerTests {
		static IPEndPoint FreeEndPoint() {
			// Port 0 lets the system choose a free port; the listener is stopped at once and the
			// port is handed to the server.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var endPoint = (IPEndPoint)probe.LocalEndpoint;
			probe.Stop();
			return endPoint;
		}

		// Starts a server that answers every request with 201, a header and a body naming what it received.
		static HttpServer StartEchoServer(X509Certificate certificate, IPEndPoint endPoint, TaskCompletionSource<ServerRequest> received) {
			var server = new HttpServer(certificate);
			server.Request += (s, e) => {
				var request = e.Request;
				received.TrySetResult(request);
				request.ResponseHeaders["X-Echo"] = request.Method;
				// A request without a body has a null RequestBody, echoed as an empty string.
				request.Send(201, Encoding.UTF8.GetBytes(request.Path + " " + Encoding.UTF8.GetString(request.RequestBody ?? new byte[0])));
			};
			server.Listen(endPoint);
			return server;
		}

		static async Task PostAndCheck(string scheme, X509Certificate certificate) {
			var endPoint = FreeEndPoint();
			var received = new TaskCompletionSource<ServerRequest>();
			using (StartEchoServer(certificate, endPoint, received))
			using (var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, err) => true })
			using (var client = new HttpClient(handler)) {
				// The query covers a percent escape, a plus for a space, and a name without "=".
				var post = new HttpRequestMessage(HttpMethod.Post, scheme + "://127.0.0.1:" + endPoint.Port + "/items?name=a%20b&flag=1+2&empty");
				post.Headers.Add("X-Test", "yes");
				post.Content = new StringContent("payload");

				var response = await client.SendAsync(post);

				Assert.Equal(HttpStatusCode.Created, response.StatusCode);
				Assert.Equal("POST", string.Join(",", response.Headers.GetValues("X-Echo")));
				Assert.Equal("/items payload", await response.Content.ReadAsStringAsync());

				// The handler sets this result before sending, so it is complete once the response
				// has arrived.
				var request = await received.Task;
				Assert.Equal("POST", request.Method);
				Assert.Equal("/items", request.Path);
				Assert.Equal(new Version(1, 1), request.HttpVersion);
				Assert.Equal("a b", request.Query["name"]);
				Assert.Equal("1 2", request.Query["flag"]);
				Assert.Equal("", request.Query["empty"]);
				Assert.Equal("yes", request.RequestHeaders["x-test"]);
				Assert.Equal("payload", Encoding.UTF8.GetString(request.RequestBody));
			}
		}

		[Fact]
		public Task ServesHttp() {
			return PostAndCheck("http", null);
		}

		[Fact]
		public Task ServesHttps() {
			using (var key = RSA.Create(2048)) {
				var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				// Valid from a day before now to a day after, so small clock differences do not
				// reject it.
				using (var generated = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1))) {
					// Reloading from the PFX export gives a certificate object with its private
					// key for the TLS server side.
					var certificate = X509CertificateLoader.LoadPkcs12(generated.Export(X509ContentType.Pfx), null);
					return PostAndCheck("https", certificate);
				}
			}
		}

		static string Exchange(IPEndPoint endPoint, string requests) {
			using (var client = new TcpClient()) {
				client.Connect(endPoint);
				var stream = client.GetStream();
				var bytes = Encoding.ASCII.GetBytes(requests);
				stream.Write(bytes, 0, bytes.Length);
				// Bounds the wait at 10 seconds if the server never closes the connection.
				client.ReceiveTimeout = 10000;
				// the server closes the connection after the last request asked it to
				return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
			}
		}

		[Fact]
		public void AnswersEveryRequestOfAKeptAliveConnectionAndStopsOnDispose() {
			var endPoint = FreeEndPoint();
			var server = StartEchoServer(null, endPoint, new TaskCompletionSource<ServerRequest>());

			// Both requests are written in one go, so the second is pipelined behind the first.
			var responses = Exchange(endPoint,
				"GET /first HTTP/1.1\r\nHost: x\r\n\r\n" +
				"POST /second HTTP/1.1\r\nHost: x\r\nTransfer-Encoding: chunked\r\nConnection: close\r\n\r\n3\r\nabc\r\n0\r\n\r\n");

			Assert.Equal(
				"HTTP/1.1 201 Created\r\nX-Echo: GET\r\nContent-Length: 7\r\n\r\n/first " +
				"HTTP/1.1 201 Created\r\nX-Echo: POST\r\nContent-Length: 11\r\n\r\n/second abc", responses);

			server.Dispose();
			// After Dispose nothing listens on the port, so connecting fails.
			Assert.Throws<SocketException>(() => new TcpClient().Connect(endPoint));
		}

		[Fact]
		public void AnswersAMalformedRequestWith400AndCloses() {
			var endPoint = FreeEndPoint();
			using (StartEchoServer(null, endPoint, new TaskCompletionSource<ServerRequest>())) {
				// SPDY/1 is rejected, so the reply is 400 with only Content-Length and no X-Echo;
				// the server then closes, which lets ReadToEnd return.
				Assert.Equal("HTTP/1.1 400 BadRequest\r\nContent-Length: 0\r\n\r\n", Exchange(endPoint, "GET / SPDY/1\r\n\r\n"));
			}
		}

		[Fact]
		public async Task CancelsThePendingRequestWhenTheClientCloses() {
			var endPoint = FreeEndPoint();
			var received = new TaskCompletionSource<ServerRequest>();
			using (var server = new HttpServer()) {
				// This handler never sends, so the request stays pending until the client goes
				// away.
				server.Request += (s, e) => received.TrySetResult(e.Request);
				server.Listen(endPoint);

				using (var client = new TcpClient()) {
					client.Connect(endPoint);
					var bytes = Encoding.ASCII.GetBytes("GET /slow HTTP/1.1\r\n\r\n");
					client.GetStream().Write(bytes, 0, bytes.Length);
					var request = await received.Task;
					Assert.False(request.Cancel.IsCancellationRequested);

					client.Close();
					var cancelled = new TaskCompletionSource<bool>();
					// Register runs the callback at once if the token is already cancelled, so it
					// does not matter whether the close has been noticed yet.
					request.Cancel.Register(() => cancelled.TrySetResult(true));
					Assert.Same(cancelled.Task, await Task.WhenAny(cancelled.Task, Task.Delay(10000)));
				}
			}
		}
	}
}
