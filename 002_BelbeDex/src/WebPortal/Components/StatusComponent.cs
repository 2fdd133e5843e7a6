/*
 * Renders the status page: a header row, then one table row per server from the imported manager.
 * Each row gives ID, name, port, state, CPU, memory and peak memory, plus Log and Stop links
 * carrying the server ID. A Start-all link sits below the table.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

namespace BelbeDex.WebPortal.Components
{
	[ExportMetadata("Url", "/status")]
	[Export(typeof(IWebComponent))]
	class StatusComponent : IWebComponent
	{
		[Import]
		private IServerManager manager;

		public void Process(WebListenerRequest request)
		{
			request.ContentType = "text/html";

			Html.Page("Server Status",
				new XElement("script", new XAttribute("src", "/scripts.js"), ""),
				new XElement("h1", "Server Status"),
				new XElement("table",
					new XElement("tr",
						from heading in new[] { "ID", "Name", "Port", "State", "CPU %", "Memory (MB)", "Peak Memory (MB)", "", "" }
						select new XElement("th", heading)),
					from server in manager
					select new XElement("tr",
						new XElement("td", server.ID),
						new XElement("td", server.Configuration.Name),
						new XElement("td", server.Configuration.Port),
						new XElement("td", server.IsRunning ? "Running" : "Stopped"),
						new XElement("td", server.CpuPercent),
						new XElement("td", server.WorkingSet),
						new XElement("td", server.PeakWorkingSet),
						new XElement("td", Html.Link("Log", "/log?id=" + server.ID)),
						new XElement("td", Html.Link("Stop", "/stop?id=" + server.ID)))),
				new XElement("p", Html.Link("Start all servers", "/startall"))
				).Save(request.Output);
		}
	}
}
