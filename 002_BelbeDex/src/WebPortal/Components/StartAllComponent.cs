/*
 * Asks the manager to start every server, then redirects back to the status page.
 */
using System.ComponentModel.Composition;

namespace BelbeDex.WebPortal.Components
{
	[ExportMetadata("Url", "/startall")]
	[Export(typeof(IWebComponent))]
	class StartAllComponent : IWebComponent
	{
		[Import]
		private IServerManager manager;

		public void Process(WebListenerRequest request)
		{
			manager.StartAll();
			request.Redirect("/status");
		}
	}
}
