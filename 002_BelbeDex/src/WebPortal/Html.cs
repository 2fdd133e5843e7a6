/*
 * Builds XElement trees for pages and links; Page places its content in body, under a head that
 * holds only the title.
 */
using System.Xml.Linq;

namespace BelbeDex.WebPortal
{
	static class Html
	{
		public static XElement Page(string title, params object[] content)
		{
			return new XElement("html",
				new XElement("head",
					new XElement("title", title)),
				new XElement("body", content));
		}

		public static XElement Link(string text, string url)
		{
			return new XElement("a", new XAttribute("href", url), text);
		}
	}
}
