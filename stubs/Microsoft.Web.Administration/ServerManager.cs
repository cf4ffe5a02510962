// This file stands in for IIS's management library (Microsoft.Web.Administration), which NuGet
// does not serve here. It keeps its state in an applicationHost.config file laid out as IIS's own.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	/// <summary>
	/// Loads applicationHost.config when built; the collections edit it in memory and
	/// CommitChanges writes it back.
	/// </summary>
	public class ServerManager : IDisposable
	{
		/// <summary>
		/// Names the applicationHost.config to use instead of IIS's own (there is no IIS on Linux).
		/// </summary>
		public const string ConfigPathVariable = "IIS_APPLICATIONHOST_CONFIG";

		private readonly string configPath;
		private readonly XDocument document;

		public ServerManager()
		{
			configPath = GetConfigPath();
			// A missing file is an empty configuration; a malformed one throws, as IIS does.
			document = File.Exists(configPath)
				? XDocument.Load(configPath)
				: new XDocument(new XElement("configuration"));
			Sites = new SiteCollection(this);
			ApplicationPools = new ApplicationPoolCollection(this);
		}

		public SiteCollection Sites { get; }

		public ApplicationPoolCollection ApplicationPools { get; }

		/// <summary>
		/// Holds no handles: the file is read when built and written by CommitChanges.
		/// </summary>
		public void Dispose()
		{
		}

		public void CommitChanges()
		{
			string folder = Path.GetDirectoryName(Path.GetFullPath(configPath));
			Directory.CreateDirectory(folder);
			document.Save(configPath);
		}

		/// <summary>
		/// The configuration/system.applicationHost/{name} element; null when absent unless create is set.
		/// </summary>
		internal XElement GetSection(string name, bool create)
		{
			XElement host = document.Root.Element("system.applicationHost");
			if (host == null)
			{
				if (!create)
					return null;
				host = new XElement("system.applicationHost");
				document.Root.Add(host);
			}

			XElement section = host.Element(name);
			if (section == null && create)
			{
				section = new XElement(name);
				host.Add(section);
			}
			return section;
		}

		private static string GetConfigPath()
		{
			string configured = Environment.GetEnvironmentVariable(ConfigPathVariable);
			if (!string.IsNullOrEmpty(configured))
				return configured;
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config");
		}
	}
}
