/*
 * Handles the root URL by redirecting every request to the status page, writing no body.
 */
using System.ComponentModel.Composition;

namespace BelbeDex.WebPortal.Components
{
	[Export(typeof(IWebComponent))]
	[ExportMetadata("Url", "/")]
	class HomeComponent : IWebComponent
	{
		public void Process(WebListenerRequest request)
		{
			request.Redirect("/status");
		}
	}
}
