/*
 * Serves the embedded script resource as JavaScript at a fixed URL.
 */
using System.ComponentModel.Composition;

namespace BelbeDex.WebPortal.Components
{
	[Export(typeof(IWebComponent))]
	[ExportMetadata("Url", "/scripts.js")]
	class ScriptsComponent : IWebComponent
	{
		public void Process(WebListenerRequest request)
		{
			request.ContentType = "text/javascript";
			request.Output.Write(Properties.Resources.scripts);
		}
	}
}
