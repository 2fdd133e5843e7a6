/*
 * Loads Settings.xml from the assembly's folder when the reader is constructed. It exposes the
 * status port, the server limit, and one ServerConfiguration per Server element, each built from
 * that element's attributes.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BelbeDex.Configuration
{
	[Export(typeof(IConfigurationReader))]
	class ConfigurationReader : IConfigurationReader
	{
		public const string FileName = "Settings.xml";

		public ConfigurationReader()
		{
			// A missing or malformed file makes this constructor throw.
			XElement settings = XElement.Load(
				Path.Combine(Path.GetDirectoryName(typeof(ConfigurationReader).Assembly.Location), FileName));

			// Casting an attribute to int throws when it is absent or not a number; the string
			// casts in ServerConfiguration instead yield null for a missing attribute.
			this.StatusPort = (int)settings.Attribute("StatusPort");
			this.MaxServers = (int)settings.Attribute("MaxServers");
			// ToList reads the Server elements once, in document order, and ServerManager keeps
			// that order when numbering servers.
			this.Configurations =
				(from server in settings.Elements("Server")
				 select new ServerConfiguration(server)).ToList();
		}

		public int StatusPort { get; private set; }

		public int MaxServers { get; private set; }

		public IEnumerable<IServerConfiguration> Configurations { get; private set; }
	}

	class ServerConfiguration : IServerConfiguration
	{
		public ServerConfiguration(XElement server)
		{
			this.Name = (string)server.Attribute("Name");
			this.Port = (int)server.Attribute("Port");
			this.Dll = (string)server.Attribute("Dll");
			this.Fmt = (string)server.Attribute("Fmt");
			this.Par = (string)server.Attribute("Par");
			this.ShutdownTimeout = (int)server.Attribute("ShutdownTimeout");
			this.Directory = (string)server.Attribute("Directory");
			this.Application = (string)server.Attribute("Application");
		}

		public string Name { get; private set; }
		public int Port { get; private set; }
		public string Dll { get; private set; }
		public string Fmt { get; private set; }
		public string Par { get; private set; }
		public int ShutdownTimeout { get; private set; }
		public string Directory { get; private set; }
		public string Application { get; private set; }
	}
}
