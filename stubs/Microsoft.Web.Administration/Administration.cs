// Stand-in for IIS 7's Microsoft.Web.Administration, which NuGet does not serve and which needs
// IIS's native configuration system. It edits an applicationHost.config XML file, the one named
// by the environment variable APPHOST_CONFIG (else applicationHost.config in the working
// directory), and holds only the members that CrtVDir_IIS7 calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	/// <summary>
	/// Loads the configuration file and writes it back on CommitChanges.
	/// </summary>
	public class ServerManager
	{
		#region Class Member Declarations

		private String fileName;
		private XDocument document;

		#endregion

		#region Constructors

		public ServerManager()
		{
			fileName = Environment.GetEnvironmentVariable("APPHOST_CONFIG") ?? "applicationHost.config";
			document = XDocument.Load(fileName);
		}
		#endregion

		/// <summary>
		/// The sites of configuration/system.applicationHost/sites.
		/// </summary>
		public SiteCollection Sites
		{
			get
			{
				return new SiteCollection { element = document.Root.Element("system.applicationHost").Element("sites") };
			}
		}

		/// <summary>
		/// The configuration, on the same document as Sites.
		/// </summary>
		public Configuration GetApplicationHostConfiguration()
		{
			return new Configuration(document.Root);
		}

		/// <summary>
		/// Writes the document back to the file.
		/// </summary>
		public void CommitChanges()
		{
			document.Save(fileName);
		}
	}

	/// <summary>
	/// Sections of the configuration, globally or below a location path.
	/// </summary>
	public class Configuration
	{
		#region Class Member Declarations

		private XElement root;

		#endregion

		#region Constructors

		internal Configuration(XElement root)
		{
			this.root = root;
		}
		#endregion

		/// <summary>
		/// Gets the section "a/b" as the element configuration/a/b, made when missing.
		/// </summary>
		/// <param name="sectionPath">sectionPath string.</param>
		public ConfigurationSection GetSection(String sectionPath)
		{
			return GetSection(root, sectionPath);
		}

		/// <summary>
		/// Gets the section below &lt;location path="locationPath"&gt;, both made when missing.
		/// </summary>
		/// <param name="sectionPath">sectionPath string.</param>
		/// <param name="locationPath">locationPath string.</param>
		public ConfigurationSection GetSection(String sectionPath, String locationPath)
		{
			XElement location = FindLocation(locationPath);
			if (location == null)
			{
				location = new XElement("location", new XAttribute("path", locationPath));
				root.Add(location);
			}

			return GetSection(location, sectionPath);
		}

		/// <summary>
		/// Removes the location and all its sections.
		/// </summary>
		/// <param name="locationPath">locationPath string.</param>
		public void RemoveLocationPath(String locationPath)
		{
			XElement location = FindLocation(locationPath);
			if (location != null)
				location.Remove();
		}

		// location paths compare case-insensitively, as the aliases in them do
		private XElement FindLocation(String locationPath)
		{
			return root.Elements("location").FirstOrDefault(location =>
				String.Equals((String)location.Attribute("path"), locationPath, StringComparison.OrdinalIgnoreCase));
		}

		private static ConfigurationSection GetSection(XElement parent, String sectionPath)
		{
			foreach (String name in sectionPath.Split('/'))
			{
				XElement child = parent.Element(name);
				if (child == null)
				{
					child = new XElement(name);
					parent.Add(child);
				}
				parent = child;
			}

			return new ConfigurationSection { element = parent };
		}
	}

	/// <summary>
	/// An XML element whose attributes are the element's attributes; a bool is written "true"/"false".
	/// </summary>
	public class ConfigurationElement
	{
		internal XElement element;

		public Object GetAttributeValue(String attributeName)
		{
			return (String)element.Attribute(attributeName);
		}

		public void SetAttributeValue(String attributeName, Object value)
		{
			element.SetAttributeValue(attributeName, value);
		}
	}

	public class ConfigurationSection : ConfigurationElement
	{
		/// <summary>
		/// The section's child elements.
		/// </summary>
		public ConfigurationElementCollection GetCollection()
		{
			return new ConfigurationElementCollection { element = element };
		}
	}

	/// <summary>
	/// The child elements of an element, or only those named itemName when it is set.
	/// </summary>
	public abstract class ConfigurationElementCollectionBase<T> : ConfigurationElement
		where T : ConfigurationElement, new()
	{
		internal String itemName;

		public int Count
		{
			get { return Items().Count(); }
		}

		public T this[int index]
		{
			get { return new T { element = Items().ElementAt(index) }; }
		}

		public void Remove(T element)
		{
			element.element.Remove();
		}

		private IEnumerable<XElement> Items()
		{
			return itemName == null ? element.Elements() : element.Elements(itemName);
		}
	}

	public class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
	{
		/// <summary>
		/// Makes an element that is not in the collection until it is added.
		/// </summary>
		/// <param name="elementTagName">elementTagName string.</param>
		public ConfigurationElement CreateElement(String elementTagName)
		{
			return new ConfigurationElement { element = new XElement(elementTagName) };
		}

		public void Add(ConfigurationElement element)
		{
			this.element.Add(element.element);
		}
	}

	public class SiteCollection : ConfigurationElement
	{
		/// <summary>
		/// The site of that name, or null.
		/// </summary>
		public Site this[String name]
		{
			get
			{
				XElement site = element.Elements("site").FirstOrDefault(s => (String)s.Attribute("name") == name);
				return site == null ? null : new Site { element = site };
			}
		}
	}

	public class Site : ConfigurationElement
	{
		public ApplicationCollection Applications
		{
			get { return new ApplicationCollection { element = element, itemName = "application" }; }
		}
	}

	public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
	{
	}

	public class Application : ConfigurationElement
	{
		public VirtualDirectoryCollection VirtualDirectories
		{
			get { return new VirtualDirectoryCollection { element = element, itemName = "virtualDirectory" }; }
		}
	}

	public class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
	{
		public VirtualDirectory Add(String path, String physicalPath)
		{
			XElement virDir = new XElement("virtualDirectory",
				new XAttribute("path", path), new XAttribute("physicalPath", physicalPath));
			element.Add(virDir);

			return new VirtualDirectory { element = virDir };
		}
	}

	public class VirtualDirectory : ConfigurationElement
	{
		public String PhysicalPath
		{
			get { return (String)GetAttributeValue("physicalPath"); }
		}
	}
}
