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
	public enum ProcessModelIdentityType
	{
		LocalSystem,
		LocalService,
		NetworkService,
		SpecificUser,
		ApplicationPoolIdentity
	}

	public enum StartMode
	{
		OnDemand,
		AlwaysRunning
	}

	/// <summary>
	/// The add elements of system.applicationHost/applicationPools.
	/// </summary>
	public class ApplicationPoolCollection : IEnumerable<ApplicationPool>
	{
		private readonly ServerManager serverManager;

		internal ApplicationPoolCollection(ServerManager serverManager)
		{
			this.serverManager = serverManager;
		}

		/// <summary>
		/// The pool with that name (IIS names ignore case), or null.
		/// </summary>
		public ApplicationPool this[string name]
		{
			get { return this.FirstOrDefault(pool => string.Equals(pool.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		public ApplicationPool Add(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException(nameof(name));
			if (this[name] != null)
				throw new InvalidOperationException("An application pool named '" + name + "' already exists.");

			XElement element = new XElement("add", new XAttribute("name", name));
			serverManager.GetSection("applicationPools", true).Add(element);
			return new ApplicationPool(element);
		}

		public IEnumerator<ApplicationPool> GetEnumerator()
		{
			XElement section = serverManager.GetSection("applicationPools", false);
			IEnumerable<XElement> elements = section == null ? Enumerable.Empty<XElement>() : section.Elements("add");
			return elements.Select(element => new ApplicationPool(element)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ApplicationPool
	{
		private readonly XElement element;

		internal ApplicationPool(XElement element)
		{
			this.element = element;
			ProcessModel = new ApplicationPoolProcessModel(element);
		}

		public string Name
		{
			get { return (string)element.Attribute("name"); }
		}

		/// <summary>
		/// An empty string is No Managed Code; an absent attribute is IIS's default, v4.0.
		/// </summary>
		public string ManagedRuntimeVersion
		{
			get { return (string)element.Attribute("managedRuntimeVersion") ?? "v4.0"; }
			set { element.SetAttributeValue("managedRuntimeVersion", value ?? ""); }
		}

		public ApplicationPoolProcessModel ProcessModel { get; }

		public StartMode StartMode
		{
			get { return XmlValues.ReadEnum(element.Attribute("startMode"), StartMode.OnDemand); }
			set { element.SetAttributeValue("startMode", value.ToString()); }
		}
	}

	/// <summary>
	/// The processModel element of a pool, created on the first write.
	/// </summary>
	public class ApplicationPoolProcessModel
	{
		private readonly XElement poolElement;

		internal ApplicationPoolProcessModel(XElement poolElement)
		{
			this.poolElement = poolElement;
		}

		public ProcessModelIdentityType IdentityType
		{
			get { return XmlValues.ReadEnum(poolElement.Element("processModel")?.Attribute("identityType"), ProcessModelIdentityType.ApplicationPoolIdentity); }
			set { GetOrCreateElement().SetAttributeValue("identityType", value.ToString()); }
		}

		/// <summary>
		/// Written as hh:mm:ss; an absent attribute is IIS's default of twenty minutes.
		/// </summary>
		public TimeSpan IdleTimeout
		{
			get
			{
				string text = (string)poolElement.Element("processModel")?.Attribute("idleTimeout");
				return text == null ? TimeSpan.FromMinutes(20) : TimeSpan.Parse(text, CultureInfo.InvariantCulture);
			}
			set { GetOrCreateElement().SetAttributeValue("idleTimeout", value.ToString("c", CultureInfo.InvariantCulture)); }
		}

		private XElement GetOrCreateElement()
		{
			XElement element = poolElement.Element("processModel");
			if (element == null)
			{
				element = new XElement("processModel");
				poolElement.Add(element);
			}
			return element;
		}
	}

	internal static class XmlValues
	{
		internal static T ReadEnum<T>(XAttribute attribute, T absent) where T : struct
		{
			return attribute == null ? absent : Enum.Parse<T>(attribute.Value, true);
		}
	}
}
