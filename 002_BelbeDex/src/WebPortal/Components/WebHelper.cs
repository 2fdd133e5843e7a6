/*
 * Builds the shared error page used when an id query matches no managed server.
 */
using System.Xml.Linq;

namespace BelbeDex.WebPortal.Components
{
	static class WebHelper
	{
		public static XElement CouldNotFindServer()
		{
			return Html.Page("Error",
				new XElement("h1", "Error"),
				new XElement("p",
					"Could not find the specified server.",
					new XElement("br"),
					Html.Link("Back to Status", "/status")
					));
		}
	}
}
