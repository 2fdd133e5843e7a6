/*
 * Wraps one HTTP exchange for a web component: the decoded request data, a text writer that
 * collects the response body, and the content type to send. WebPortal creates one per request and,
 * after Process returns, copies ContentType and the buffered output into the real response.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace BelbeDex.WebPortal
{
	public class WebListenerRequest
	{
		HttpListenerContext context;

		public WebListenerRequest(
			TextWriter output,
			Uri url,
			NameValueCollection post,
			NameValueCollection query,
			string input,
			string type,
			WebHeaderCollection headers,
			HttpListenerContext context)
		{
			this.Output = output;
			this.Url = url;
			this.PostData = post;
			this.Query = query;
			this.InputData = input;
			// WebPortal starts this at "text/html"; components override it before they return.
			this.ContentType = type;
			this.ResponseHeaders = headers;
			this.context = context;
		}

		public TextWriter Output { get; private set; }

		public Uri Url { get; private set; }

		public NameValueCollection PostData { get; private set;}
		public string InputData { get; private set; }

		public string ContentType { get; set; }

		public WebHeaderCollection ResponseHeaders { get; private set; }
		public NameValueCollection Query { get; private set; }

		/// <summary>
		/// Acts on the live response immediately, not on the buffered output; the portal later
		/// writes whatever the component put in Output.
		/// </summary>
		public void Redirect(string location)
		{
			context.Response.Redirect(location);
		}
	}
}
