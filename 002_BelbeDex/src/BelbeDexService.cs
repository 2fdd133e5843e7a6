/*
 * Hosts the program as a system service. OnStart builds a MEF container over this assembly and
 * adds the service's EventLog so parts can import it. It then starts the exported IServerManager,
 * followed by every IStartupComponent. OnStop disposes the components before the manager, and it
 * relies on OnStart having set both fields.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ServiceProcess;

namespace BelbeDex
{
	class BelbeDexService : ServiceBase
	{
		private IServerManager manager;
		private IEnumerable<IStartupComponent> startupComponents;

		public BelbeDexService()
		{
			this.ServiceName = "belbedex";
		}

		protected override void OnStart(string[] args)
		{
			var container = new CompositionContainer(new AssemblyCatalog(typeof(BelbeDexService).Assembly));

			CompositionBatch batch = new CompositionBatch();
			batch.AddExportedValue(this.EventLog);
			container.Compose(batch);

			manager = container.GetExportedValue<IServerManager>();
			manager.Start();

			startupComponents = container.GetExportedValues<IStartupComponent>();
			foreach (IStartupComponent component in startupComponents)
				component.Start();
		}

		protected override void OnStop()
		{
			foreach (IStartupComponent component in startupComponents)
				component.Dispose();

			manager.Dispose();
		}
	}
}
