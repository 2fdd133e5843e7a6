/*
 * Contracts that link the service's parts: a manager that enumerates and starts or stops servers,
 * a server with a lifecycle, usage figures and a text log, the configuration values a server is
 * launched from, and the web portal's component, route-metadata and startup contracts.
 */
using System;
using System.Collections.Generic;

namespace BelbeDex
{
	interface IServerManager : IEnumerable<IServer>, IDisposable
	{
		void StartAll();
		void StopAll();

		void Start();
	}

	interface IServer
	{
		bool IsRunning { get; }

		void Start();
		/// <summary>
		/// In Server, a permanent stop latches and blocks every later Start.
		/// </summary>
		void Stop(bool permanent);
		void Stop();

		void Update();

		IServerConfiguration Configuration { get; set; }

		int CpuPercent { get; }
		int ID { get; }

		/// <summary>
		/// Callers lock on this list before reading it, because output handlers append to it.
		/// </summary>
		List<string> Log { get; }

		long WorkingSet { get; }
		long PeakWorkingSet { get; }
	}

	interface IConfigurationReader
	{
		int StatusPort { get; }
		int MaxServers { get; }
		IEnumerable<IServerConfiguration> Configurations { get; }
	}

	interface IServerConfiguration
	{
		string Name { get; }
		int Port { get; }
		string Dll { get; }
		string Fmt { get; }
		string Par { get; }
		int ShutdownTimeout { get; }
		string Directory { get; }
		string Application { get; }

	}
}

namespace BelbeDex.WebPortal
{
	public interface IWebComponent
	{
		void Process(WebListenerRequest request);
	}

	public interface IWebComponentConfiguration
	{
		string Url { get; }
	}
}

namespace BelbeDex
{
	public interface IStartupComponent : IDisposable
	{
		void Start();
	}
}
