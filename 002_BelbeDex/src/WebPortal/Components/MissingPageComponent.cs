/*
 * Writes an HTML "Page Not Found" page with a link back to /status; unlike the status component,
 * its Url metadata is a name rather than a path.
 */
using System.ComponentModel.Composition;
using System.Xml.Linq;

namespace BelbeDex.WebPortal.Components
{
	[ExportMetadata("Url", "MissingPage")]
	[Export(typeof(IWebComponent))]
	class MissingPageComponent : IWebComponent
	{
		public void Process(WebListenerRequest request)
		{
			request.ContentType = "text/html";

			Html.Page("Page Not Found",
				new XElement("h1", "Page Not Found"),
				new XElement("p",
					"The requested page was not found.",
					new XElement("br"),
					Html.Link("Back to Status", "/status")
					)).Save(request.Output);
		}
	}
}
