/*
 * Stops the server chosen by the id query parameter and redirects to status, or shows the
 * not-found page.
 */
using System.ComponentModel.Composition;
using System.Linq;

namespace BelbeDex.WebPortal.Components
{
	[Export(typeof(IWebComponent))]
	[ExportMetadata("Url", "/stop")]
	class StopComponent : IWebComponent
	{
		[Import]
		private IServerManager manager;

		public void Process(WebListenerRequest request)
		{
			int? id = request.Query["id"].TryToInt();

			var server =
				(from serv in manager
				 where serv.ID == id
				 select serv).FirstOrDefault();

			if (server == null)
			{
				request.ContentType = "text/html";

				WebHelper.CouldNotFindServer()
					.Save(request.Output);
			}
			else
			{
				// This stop is not permanent: automatic restarts end, but a later Start can launch
				// the server again.
				server.Stop();

				request.Redirect("/status");
			}
		}
	}
}
