/*
 * Renders one server's captured log as HTML, one entry per line, for the server chosen by the id
 * query parameter. An unknown or missing id produces the shared not-found page.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

namespace BelbeDex.WebPortal.Components
{
	[ExportMetadata("Url", "/log")]
	[Export(typeof(IWebComponent))]
	class LogComponent : IWebComponent
	{
		[Import]
		private IServerManager manager;

		public void Process(WebListenerRequest request)
		{
			request.ContentType = "text/html";

			// If no number is obtained, id is null, serv.ID == id is false for every server, and
			// the not-found page follows.
			int? id = request.Query["id"].TryToInt();

			var server =
				(from serv in manager
				 where serv.ID == id
				 select serv).FirstOrDefault();

			if (server == null)
			{
				WebHelper.CouldNotFindServer()
					.Save(request.Output);
				return;
			}

			string[] entries;
			// A snapshot is taken under the log lock so that output handlers appending lines
			// cannot change the list during rendering.
			lock (server.Log)
				entries = server.Log.ToArray();

			Html.Page("Server Log",
				new XElement("h1", "Server Log"),
				new XElement("h2", server.ID),
				new XElement("p",
					from entry in entries
					select new object[] { entry, new XElement("br") }
					)
				).Save(request.Output);
		}
	}
}
