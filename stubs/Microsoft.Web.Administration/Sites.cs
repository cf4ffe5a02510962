// This file stands in for IIS's management library (Microsoft.Web.Administration), which NuGet
// does not serve here. It keeps its state in an applicationHost.config file laid out as IIS's own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	/// <summary>
	/// The site elements of system.applicationHost/sites.
	/// </summary>
	public class SiteCollection : IEnumerable<Site>
	{
		private readonly ServerManager serverManager;

		internal SiteCollection(ServerManager serverManager)
		{
			this.serverManager = serverManager;
		}

		/// <summary>
		/// The site with that name (IIS names ignore case), or null.
		/// </summary>
		public Site this[string name]
		{
			get { return this.FirstOrDefault(site => string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		public IEnumerator<Site> GetEnumerator()
		{
			XElement section = serverManager.GetSection("sites", false);
			IEnumerable<XElement> elements = section == null ? Enumerable.Empty<XElement>() : section.Elements("site");
			return elements.Select(element => new Site(element)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Site
	{
		private readonly XElement element;

		internal Site(XElement element)
		{
			this.element = element;
			Applications = new ApplicationCollection(element);
			ApplicationDefaults = new ApplicationDefaults(element);
		}

		public string Name
		{
			get { return (string)element.Attribute("name"); }
		}

		public ApplicationCollection Applications { get; }

		public ApplicationDefaults ApplicationDefaults { get; }

		/// <summary>
		/// There is no web server to start here, so this records that the site should run.
		/// </summary>
		public void Start()
		{
			element.SetAttributeValue("serverAutoStart", "true");
		}
	}

	/// <summary>
	/// The applicationDefaults element of a site, created on the first write.
	/// </summary>
	public class ApplicationDefaults
	{
		private readonly XElement siteElement;

		internal ApplicationDefaults(XElement siteElement)
		{
			this.siteElement = siteElement;
		}

		public string ApplicationPoolName
		{
			get { return (string)siteElement.Element("applicationDefaults")?.Attribute("applicationPool"); }
			set
			{
				XElement element = siteElement.Element("applicationDefaults");
				if (element == null)
				{
					element = new XElement("applicationDefaults");
					siteElement.Add(element);
				}
				element.SetAttributeValue("applicationPool", value);
			}
		}
	}

	/// <summary>
	/// The application elements of a site, in file order.
	/// </summary>
	public class ApplicationCollection : IEnumerable<Application>
	{
		private readonly XElement siteElement;

		internal ApplicationCollection(XElement siteElement)
		{
			this.siteElement = siteElement;
		}

		/// <summary>
		/// The application at that path (IIS paths ignore case), or null.
		/// </summary>
		public Application this[string path]
		{
			get { return this.FirstOrDefault(application => string.Equals(application.Path, path, StringComparison.OrdinalIgnoreCase)); }
		}

		public Application this[int index]
		{
			get { return new Application(siteElement.Elements("application").ElementAt(index)); }
		}

		/// <summary>
		/// Adds an application whose root virtual directory "/" points at physicalPath.
		/// </summary>
		public Application Add(string path, string physicalPath)
		{
			if (string.IsNullOrEmpty(path))
				throw new ArgumentNullException(nameof(path));
			if (this[path] != null)
				throw new InvalidOperationException("An application at '" + path + "' already exists.");

			XElement element = new XElement("application",
				new XAttribute("path", path),
				new XElement("virtualDirectory",
					new XAttribute("path", "/"),
					new XAttribute("physicalPath", physicalPath ?? "")));
			// Applications come first in a site, ahead of bindings and defaults.
			XElement last = siteElement.Elements("application").LastOrDefault();
			if (last == null)
				siteElement.AddFirst(element);
			else
				last.AddAfterSelf(element);
			return new Application(element);
		}

		public void Remove(Application application)
		{
			if (application == null)
				throw new ArgumentNullException(nameof(application));
			application.Element.Remove();
		}

		public IEnumerator<Application> GetEnumerator()
		{
			return siteElement.Elements("application").Select(element => new Application(element)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Application
	{
		internal Application(XElement element)
		{
			Element = element;
			VirtualDirectories = new VirtualDirectoryCollection(element);
		}

		internal XElement Element { get; }

		public string Path
		{
			get { return (string)Element.Attribute("path"); }
		}

		public string ApplicationPoolName
		{
			get { return (string)Element.Attribute("applicationPool"); }
			set { Element.SetAttributeValue("applicationPool", value); }
		}

		public VirtualDirectoryCollection VirtualDirectories { get; }

		/// <summary>
		/// Writes an attribute of the application element; a bool is written as "true" or "false",
		/// and null removes the attribute.
		/// </summary>
		public void SetAttributeValue(string attributeName, object value)
		{
			string text = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
			Element.SetAttributeValue(attributeName, text);
		}
	}

	/// <summary>
	/// The virtualDirectory elements of an application.
	/// </summary>
	public class VirtualDirectoryCollection
	{
		private readonly XElement applicationElement;

		internal VirtualDirectoryCollection(XElement applicationElement)
		{
			this.applicationElement = applicationElement;
		}

		/// <summary>
		/// The virtual directory at that path (IIS paths ignore case), or null.
		/// </summary>
		public VirtualDirectory this[string path]
		{
			get
			{
				XElement element = applicationElement.Elements("virtualDirectory")
					.FirstOrDefault(directory => string.Equals((string)directory.Attribute("path"), path, StringComparison.OrdinalIgnoreCase));
				return element == null ? null : new VirtualDirectory(element);
			}
		}
	}

	public class VirtualDirectory
	{
		private readonly XElement element;

		internal VirtualDirectory(XElement element)
		{
			this.element = element;
		}

		public string Path
		{
			get { return (string)element.Attribute("path"); }
		}

		public string PhysicalPath
		{
			get { return (string)element.Attribute("physicalPath"); }
			set { element.SetAttributeValue("physicalPath", value); }
		}
	}
}
