/*
 * Builds one Server per configuration up to MaxServers, numbered from 1. Start starts them all,
 * then calls Update on each every five seconds from a timer. Dispose stops the timer before
 * stopping the servers.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BelbeDex.Management
{
	[Export(typeof(IServerManager))]
	class ServerManager : IServerManager
	{
		private const int UpdateInterval = 5000;

		private List<IServer> servers;
		private Timer updateTimer;

		[ImportingConstructor]
		public ServerManager(IConfigurationReader config, EventLog log)
		{
			this.servers =
				config.Configurations
				.Take(config.MaxServers)
				.Select((serverConfig, index) => (IServer)new Server(index + 1, serverConfig, log))
				.ToList();
		}

		public void Start()
		{
			StartAll();
			updateTimer = new Timer(UpdateAll, null, UpdateInterval, UpdateInterval);
		}

		/// <summary>
		/// Runs on a thread-pool thread, not on the caller's thread.
		/// </summary>
		private void UpdateAll(object state)
		{
			foreach (IServer server in servers)
				server.Update();
		}

		public void StartAll()
		{
			foreach (IServer server in servers)
				server.Start();
		}

		public void StopAll()
		{
			foreach (IServer server in servers)
				server.Stop();
		}

		public void Dispose()
		{
			if (updateTimer != null)
				updateTimer.Dispose();

			StopAll();
		}

		public IEnumerator<IServer> GetEnumerator()
		{
			return servers.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
