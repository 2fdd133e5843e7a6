/*
 * Runs one configured server as a child process, captures its output and exit into a log, and
 * restarts it automatically when it dies. Start launches the process and passes it the name of a
 * named semaphore. Stop releases that semaphore to ask the process to exit, then kills it if the
 * shutdown timeout passes. Update must be called repeatedly: each call refreshes the running flag,
 * samples CPU time and, unless a stop was requested, calls the automatic restart path. That path
 * gives up after five starts within five minutes. All state changes happen under syncLock, and
 * every log append is made under a lock on the log list itself.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace BelbeDex.Management
{
	class Server : IServer
	{
		private IServerConfiguration _Config;
		private EventLog EventLog;

		private object syncLock = new object();
		private bool isRunning;
		/// <summary>
		/// Latched by a permanent Stop; once true, no Start path launches the process again.
		/// </summary>
		private bool isShutdownPermanently;
		/// <summary>
		/// Set by every Stop and cleared by every Start; while true, Update samples nothing and
		/// does not restart.
		/// </summary>
		private bool isShutdown;
		private Process Proc;
		private Semaphore semaphore;
		/// <summary>
		/// Times of recent launches, used to detect a crash loop on automatic restarts.
		/// </summary>
		private List<DateTime> StartupDates;
		private int _ID;
		private List<string> _Log;

		/// <summary>
		/// CPU time and wall-clock time at the previous sample; Update uses the differences between
		/// samples to work out CpuPercent.
		/// </summary>
		private TimeSpan PreviousTime;
		private Stopwatch LastChecked;

		public Server(int id, IServerConfiguration config, EventLog log)
		{
			this._ID = id;
			this._Config = config;
			this.EventLog = log;
			this.isRunning = false;
			this.isShutdownPermanently = false;
			this.StartupDates = new List<DateTime>();
			this._Log = new List<string>();
			this.LastChecked = new Stopwatch();
		}

		public bool IsRunning
		{
			get { return isRunning; }
		}

		public void Start()
		{
			Start(false);
		}

		/// <summary>
		/// Manual starts skip the restart limit, so a user can relaunch a server that the
		/// crash-loop guard has stopped.
		/// </summary>
		private void Start(bool automatic)
		{
			lock (syncLock)
			{
				if (isRunning ||
					isShutdownPermanently)
					return;

				if (automatic)
				{
					// Count the startups within the last 5 minutes
					int recentCount = StartupDates.Where(t => t >= DateTime.Now - TimeSpan.FromMinutes(5)).Count();
					// With five launches already in the window, the server stays down: Stop sets
					// isShutdown, so Update stops retrying, but it is not permanent.
					if (recentCount >= 5)
					{
						Stop();
						return;
					}
					else
					{
						// Prunes old entries, so the list stays at or below about five recent
						// times.
						StartupDates.RemoveAll(t => t < DateTime.Now - TimeSpan.FromMinutes(5));
					}
				}

				// Add the startup date to the list
				StartupDates.Add(DateTime.Now);

				lock (Log)
					Log.Add("Starting the server at " + DateTime.Now.ToString());

				IServerConfiguration config = this._Config;

				ProcessStartInfo start =
					new ProcessStartInfo(
						config.Application,
						GetStartupParameters(config));
				start.WorkingDirectory = config.Directory;
				start.RedirectStandardError = true;
				start.RedirectStandardOutput = true;
				start.CreateNoWindow = true;
				start.ErrorDialog = false;
				start.UseShellExecute = false;

				Process proc = new Process();
				proc.StartInfo = start;
				proc.EnableRaisingEvents = true;
				proc.OutputDataReceived += proc_OutputDataReceived;
				proc.ErrorDataReceived += proc_OutputDataReceived;
				proc.Exited += proc_Exited;

				try
				{
					// Created with count 0 and maximum 1; the name is passed to the child on its
					// command line, and Stop releases it once as the exit signal.
					semaphore = new Semaphore(0, 1, GetSemaphoreName(config));

					isRunning = proc.Start();
					this.Proc = proc;

					// Resets the CPU baseline, so the first Update measures from process launch.
					PreviousTime = TimeSpan.Zero;
					LastChecked.Restart();

					// Asynchronous reading must start after proc.Start, or redirected output is
					// never delivered to the handlers.
					proc.BeginErrorReadLine();
					proc.BeginOutputReadLine();
				}
				catch (Exception ex)
				{
					EventLog.WriteEntry(
						"Error while trying to start server:\r\n" + ex.ToString(),
						EventLogEntryType.Error);
				}

				isShutdown = false;
			}
		}

		void proc_Exited(object sender, EventArgs e)
		{
			Process proc = (Process)sender;

			lock (Log)
				Log.Add("Process exited at " + proc.ExitTime + " with code " + proc.ExitCode);
		}

		/// <summary>
		/// Standard output and standard error share this handler; NUL characters are stripped and
		/// empty lines are skipped.
		/// </summary>
		void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Data))
				lock (Log)
					Log.Add(e.Data.Replace("\0", "").Trim());
		}

		public void Stop()
		{
			Stop(false);
		}

		public void Update()
		{
			lock (syncLock)
			{
				if (Proc != null)
				{
					isRunning = !Proc.HasExited;

					if (!isShutdown)
					{
						if (isRunning)
						{
							TimeSpan cpuTime = Proc.TotalProcessorTime;
							LastChecked.Stop();

							// The CPU time used since the last sample is divided by the elapsed
							// wall time and by the core count.
							cpuTime -= PreviousTime; // Timespan of process since last check

							// Example: 500 ms of CPU in 1000 ms on 4 cores gives 0.5 / 4 * 100 =
							// 12.5, which Math.Round turns into 12.
							double percent = cpuTime.TotalMilliseconds / LastChecked.ElapsedMilliseconds;
							percent = percent / Environment.ProcessorCount * 100;
							this.CpuPercent = (int)Math.Round(percent);

							LastChecked.Restart();
							PreviousTime = Proc.TotalProcessorTime;
						}
						else
						{
							// Restart it
							Start(true);
						}
					}
				}
			}
		}

		public IServerConfiguration Configuration
		{
			get
			{
				return _Config;
			}
			set
			{
				lock (syncLock)
				{
					// The configuration can be replaced only while stopped, so the semaphore name
					// used by Stop matches the one the process was started with.
					if (isRunning)
						throw new NotSupportedException("Server must be shutdown before changing configuration.");

					_Config = value;
				}
			}
		}

		public int CpuPercent { get; private set; }

		public void Stop(bool permanent)
		{
			lock (syncLock)
			{
				isShutdown = true;
				// Using |= means a later non-permanent Stop cannot clear an earlier permanent one.
				isShutdownPermanently |= permanent;

				if (isRunning)
				{
					try
					{
						// Wakes the child through its named semaphore. A missing handle or a
						// semaphore that was already released is ignored, and the timed wait below
						// still applies.
						using (var sem = Semaphore.OpenExisting(GetSemaphoreName(this.Configuration)))
							sem.Release();
					}
					catch (WaitHandleCannotBeOpenedException)
					{ }
					catch (SemaphoreFullException)
					{ }

					// Wait for exit
					if (!Proc.WaitForExit(_Config.ShutdownTimeout))
					{
						Proc.Kill();
						Proc.WaitForExit();
					}

					isRunning = !Proc.HasExited;
				}

				if (semaphore != null)
					semaphore.Dispose();
				
				// -1 marks "no sample", the same sentinel the memory properties return.
				CpuPercent = -1;
				LastChecked.Stop();
				LastChecked.Reset();

				lock (Log)
					Log.Add("Stopped the server at " + DateTime.Now);
			}
		}

		public int ID
		{
			get { return _ID; }
		}

		public List<string> Log
		{
			get { return this._Log; }
		}

		public long WorkingSet
		{
			get
			{
				// The field is copied into a local so that both the HasExited check and the read
				// use the same process.
				var p = this.Proc;
				if (p != null &&
					!p.HasExited)
					return p.WorkingSet64 / 1048576;
				else
					return -1;
			}
		}

		public long PeakWorkingSet
		{
			get
			{
				var p = this.Proc;
				if (p != null &&
					!p.HasExited)
					return p.PeakWorkingSet64 / 1048576;
				else
					return -1;
			}
		}

		private string GetStartupParameters(IServerConfiguration config)
		{
			// Each value is quoted so that names and paths containing spaces stay single
			// arguments.
			return string.Format("-fmt \"{0}\" -par \"{1}\" -dll \"{2}\" -semaphore \"{3}\" -port \"{4}\"",
				config.Fmt,
				config.Par,
				config.Dll,
				GetSemaphoreName(config),
				config.Port);
		}

		private string GetSemaphoreName(IServerConfiguration config)
		{
			// The name comes only from the configuration Name, so two configurations with the same
			// Name share one semaphore.
			return string.Format("solmeren{0}", config.Name);
		}
	}
}
