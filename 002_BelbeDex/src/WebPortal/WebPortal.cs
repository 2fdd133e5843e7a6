/*
 * Hosts the status web portal on the configured port, using Windows authentication. Each accepted
 * request is read fully, decoded into query and form values, and sent to the component whose
 * metadata Url matches the request path. The output is buffered and then written with the
 * component's content type. Any exception while the request is handled is logged to the event log,
 * and the embedded error page is sent instead. Dispose sets the stopped flag and closes the
 * listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Linq;
using BelbeDex.WebPortal.Components;
using System.Collections.Specialized;

namespace BelbeDex.WebPortal
{
	[Export(typeof(IStartupComponent))]
	class WebPortal : IStartupComponent
	{
		private bool stopped;

		[Import]
		private IConfigurationReader config;

		[ImportMany]
		private IEnumerable<Lazy<IWebComponent, IWebComponentConfiguration>> components;

		[Import]
		private EventLog Log;

		private HttpListener listener;

		private void Callback(IAsyncResult result)
		{
			if (stopped)
				return;

			if (listener == null)
			{
				Log.WriteEntry("Null listener");
				return;
			}

			HttpListenerContext context = listener.EndGetContext(result);
			// Listening is re-armed before the request is handled, so further requests can be
			// accepted while this one runs.
			listener.BeginGetContext(Callback, null);

			NameValueCollection post = new NameValueCollection();

			string input;
			try
			{
				using (StreamReader sr = new StreamReader(context.Request.InputStream))
				{
					input = sr.ReadToEnd();
				}
			}
			catch (Exception ex) when (ex is IOException || ex is HttpListenerException)
			{
				// the client went away while sending the request
				context.Response.Abort();
				return;
			}

			if (context.Request.HttpMethod.Equals("post", StringComparison.OrdinalIgnoreCase))
			{
				// Form bodies are decoded by hand: "a=1+2&b" yields a="1 2", and "b" is dropped
				// because it has no '='.
				var pairs = input.Split('&');
				var temppairs =
					from s in pairs
					let spl = s.Split(new char[] { '=' }, 2)
					select spl.Length != 2 ? null : Tuple.Create(
						Uri.UnescapeDataString(spl[0].Replace('+', ' ')),
						Uri.UnescapeDataString(spl[1].Replace('+', ' ')))
					into n
					where n != null
					select n;

				foreach (var pair in temppairs)
				{
					post.Add(pair.Item1, pair.Item2);
				}
			}

			using (StringWriter output = new StringWriter())
			{
				WebListenerRequest req = new WebListenerRequest(
					output,
					context.Request.Url,
					post,
					context.Request.QueryString,
					input,
					"text/html",
					context.Response.Headers,
					context);

				try
				{
					// Routing matches only the path, case-insensitively; the query string is
					// ignored.
					IWebComponent comp = GetComponent(req.Url.AbsolutePath);

					if (comp == null)
					{
						comp = GetComponent("MissingPage");
					}

					comp.Process(req);

					// The content type is set before any body bytes are written, so the
					// component's choice reaches the response.
					context.Response.ContentType = req.ContentType;
					using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
					{
						writer.Write(output.ToString());
					}
				}
				catch (Exception ex)
				{
					Log.WriteEntry("Error " + ex.GetType() + " in web portal:\r\n" + ex.ToString());

					try
					{
						using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
						{
							writer.Write(Properties.Resources.ErrorPage);
						}
					}
					catch (IOException)
					{ }
					catch (ObjectDisposedException)
					{ }
				}

				context.Response.Close();
			}
		}

		private IWebComponent GetComponent(string url)
		{
			// If several components declare the same Url, the first one enumerated wins.
			var res =
				from c
				in components
				where c.Metadata.Url.Equals(url, StringComparison.OrdinalIgnoreCase)
				select c;
			var lz = res.FirstOrDefault();

			// Lazy.Value creates the component and its imports on first use; after that, the same
			// instance is reused.
			if (lz != null)
				return lz.Value;
			return null;
		}

		public void Start()
		{
			listener = new HttpListener();
			listener.AuthenticationSchemes = AuthenticationSchemes.IntegratedWindowsAuthentication;
			// The "+" host wildcard binds the port for all host names.
			listener.Prefixes.Add("http://+:" + config.StatusPort + "/");
			listener.Start();
			listener.BeginGetContext(Callback, null);
		}

		public void Dispose()
		{
			// Setting the flag before Close makes a callback that completes during shutdown return
			// without using the listener.
			stopped = true;
			listener.Close();
		}
	}
}
