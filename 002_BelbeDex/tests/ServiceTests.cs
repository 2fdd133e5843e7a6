/*
 * Runs the whole service in process for each test. The constructor writes Settings.xml beside the
 * assembly, naming three servers that run gameserver.sh with a limit of two, then starts the
 * service. Tests drive the status portal over HTTP and find the launched processes through /proc
 * by a per-instance marker in their names. ServerTests checks Server alone: its restart limit, and
 * a program that cannot start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using BelbeDex.Configuration;
using BelbeDex.Management;
using Xunit;

namespace BelbeDex.Tests
{
	// Runs the service as mono-service does (OnStart, OnStop) with settings that start the stand-in game server.
	public class ServiceTests : IDisposable
	{
		class TestService : BelbeDexService
		{
			public void Begin() { OnStart(new string[0]); }
			public void End() { OnStop(); }
		}

		/// <summary>
		/// The same folder that ConfigurationReader loads Settings.xml from.
		/// </summary>
		static readonly string Folder = Path.GetDirectoryName(typeof(BelbeDexService).Assembly.Location);

		/// <summary>
		/// Eight hex characters appended to every server name, so this instance's processes are
		/// told apart from those of other runs.
		/// </summary>
		readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);
		readonly int statusPort = FreePort();
		readonly TestService service = new TestService();
		/// <summary>
		/// Set by the test that calls End itself, so Dispose does not stop the service a second
		/// time.
		/// </summary>
		bool stopped;

		public ServiceTests()
		{
			// three servers are configured, MaxServers lets the first two run
			new XElement("Settings",
				new XAttribute("StatusPort", statusPort),
				new XAttribute("MaxServers", 2),
				from name in new[] { "alpha", "beta", "gamma" }
				select ServerSettings(name + run, Path.Combine(Folder, "gameserver.sh"))
				).Save(Path.Combine(Folder, ConfigurationReader.FileName));

			// xUnit creates a new instance per test, so each test starts with a freshly started
			// service.
			service.Begin();
		}

		public void Dispose()
		{
			if (!stopped)
				service.End();
		}

		internal static XElement ServerSettings(string name, string application)
		{
			// Each server gets its own free port and a ShutdownTimeout of 200.
			return new XElement("Server",
				new XAttribute("Name", name),
				new XAttribute("Port", FreePort()),
				new XAttribute("Dll", "Game.dll"),
				new XAttribute("Fmt", "Default"),
				new XAttribute("Par", "Default"),
				new XAttribute("ShutdownTimeout", 200),
				new XAttribute("Directory", Folder),
				new XAttribute("Application", application));
		}

		static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		internal static void WaitFor(Func<bool> condition)
		{
			var clock = Stopwatch.StartNew();
			// Polls every 100 ms and fails the test after 15 seconds.
			while (!condition())
			{
				Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out");
				Thread.Sleep(100);
			}
		}

		// Process ids of the stand-ins whose command line holds the marker.
		static List<int> StandIns(string marker)
		{
			var found = new List<int>();
			// Only numeric entries of /proc are processes; their cmdline file holds the arguments
			// that Contains searches.
			foreach (string folder in Directory.GetDirectories("/proc"))
			{
				int pid;
				if (!int.TryParse(Path.GetFileName(folder), out pid))
					continue;
				try
				{
					if (File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(marker))
						found.Add(pid);
				}
				catch (Exception)
				{
					// the process ended meanwhile
				}
			}
			return found;
		}

		string Get(string path, out Uri finalUrl)
		{
			// GetResponse follows redirects and ResponseUri reports where they ended; a failed
			// request throws WebException.
			var request = WebRequest.CreateHttp("http://127.0.0.1:" + statusPort + path);
			using (var response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				finalUrl = response.ResponseUri;
				return reader.ReadToEnd();
			}
		}

		string Get(string path)
		{
			Uri finalUrl;
			return Get(path, out finalUrl);
		}

		// The status page's rows: ID to its cells.
		Dictionary<string, string[]> Status(string html)
		{
			// Skip drops the header row; in each remaining row cell 0 is the ID used as key, cell
			// 1 the name, cell 3 the state and cell 5 the working set.
			return XDocument.Parse(html).Descendants("tr").Skip(1)
				.Select(row => row.Elements("td").Select(cell => cell.Value).ToArray())
				.ToDictionary(cells => cells[0]);
		}

		[Fact]
		public void ServiceStartRunsTheServersAndThePortalAndStopEndsBoth()
		{
			WaitFor(() => Get("/log?id=1").Contains("Game server stand-in started with: -fmt Default -par Default -dll Game.dll -semaphore solmerenalpha" + run));
			WaitFor(() => Get("/log?id=2").Contains("-semaphore solmerenbeta" + run));
			Assert.Equal(2, StandIns(run).Count);

			service.End();
			stopped = true;

			Assert.Empty(StandIns(run));
			// The portal no longer listens, so the request fails.
			Assert.Throws<WebException>(() => Get("/status"));
		}

		[Fact]
		public void StatusListsEveryServerAndServesTheScript()
		{
			Uri finalUrl;
			string html = Get("/", out finalUrl);

			// The root URL redirects to the status page.
			Assert.Equal("/status", finalUrl.AbsolutePath);
			var rows = Status(html);
			Assert.Equal(new[] { "1", "2" }, rows.Keys);
			Assert.Equal("alpha" + run, rows["1"][1]);
			Assert.Equal("Running", rows["2"][3]);
			Assert.True(long.Parse(rows["2"][5]) >= 0, "memory in MB");
			var links = XDocument.Parse(html).Descendants("a").Select(a => (string)a.Attribute("href"));
			// Links appear row by row, Log then Stop, followed by Start all.
			Assert.Equal(new[] { "/log?id=1", "/stop?id=1", "/log?id=2", "/stop?id=2", "/startall" }, links);
			Assert.Contains("<script src=\"/scripts.js\">", html);

			Assert.Contains("location.reload()", Get("/scripts.js"));
		}

		[Fact]
		public void LogShowsTheServerOutputOrAnError()
		{
			WaitFor(() => Get("/log?id=2").Contains("-port"));

			// Both an ID with no server and a missing ID give the error text.
			Assert.Contains("Could not find the specified server", Get("/log?id=3"));
			Assert.Contains("Could not find the specified server", Get("/log"));
		}

		[Fact]
		public void StopStopsOneServer()
		{
			Uri finalUrl;
			// Stopping redirects back to the status page, whose rows are parsed here.
			var rows = Status(Get("/stop?id=2", out finalUrl));

			Assert.Equal("/status", finalUrl.AbsolutePath);
			Assert.Equal("Running", rows["1"][3]);
			Assert.Equal("Stopped", rows["2"][3]);
			Assert.Single(StandIns(run));
			Assert.Contains("Could not find the specified server", Get("/stop?id=9"));
		}

		[Fact]
		public void StartAllStartsTheStoppedServers()
		{
			Get("/stop?id=1");
			Get("/stop?id=2");
			Assert.Empty(StandIns(run));

			var rows = Status(Get("/startall"));

			Assert.Equal("Running", rows["1"][3]);
			Assert.Equal("Running", rows["2"][3]);
			Assert.Equal(2, StandIns(run).Count);
		}

		[Fact]
		public void UnknownUrlGivesTheMissingPage()
		{
			Assert.Contains("The requested page was not found.", Get("/no/such/page"));
		}

		[Fact]
		public void ServerThatExitsIsStartedAgainByTheNextUpdate()
		{
			WaitFor(() => StandIns("solmerenalpha" + run).Count == 1);
			// Kill ends the process without going through the manager, as a crash would.
			Process.GetProcessById(StandIns("solmerenalpha" + run)[0]).Kill();

			// the manager's timer calls Update every few seconds
			WaitFor(() => Get("/log?id=1").Split(new[] { "Starting the server" }, StringSplitOptions.None).Length == 3);
			// Splitting into three parts above means two starts were logged; a new process with
			// the name must now be running.
			WaitFor(() => StandIns("solmerenalpha" + run).Count == 1);
		}
	}

	// Server's supervision rule, without the service around it.
	public class ServerTests
	{
		[Fact]
		public void ServerStartedFiveTimesWithinFiveMinutesIsLeftStopped()
		{
			// a server whose program exits at once
			var server = new Server(1, new ServerConfiguration(ServiceTests.ServerSettings("echo", "/bin/echo")), new EventLog());
			server.Start();

			ServiceTests.WaitFor(() =>
			{
				server.Update();
				return server.Log.Any(entry => entry.StartsWith("Stopped the server"));
			});
			// One more Update shows that the stopped server is not started again.
			server.Update();

			Assert.False(server.IsRunning);
			Assert.Equal(5, server.Log.Count(entry => entry.StartsWith("Starting the server")));
		}

		[Fact]
		public void ServerWhoseProgramCannotStartShowsAsStopped()
		{
			var server = new Server(1, new ServerConfiguration(ServiceTests.ServerSettings("missing", "/no/such/program")), new EventLog("Application", ".", "belbedex"));
			server.Start();

			server.Update();

			Assert.False(server.IsRunning);
			// A program that never started reports -1 as its working set.
			Assert.Equal(-1, server.WorkingSet);
		}
	}
}
