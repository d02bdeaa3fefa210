using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Web.Administration;

namespace CrtVDir_IIS7
{
	/// <summary>
	/// Provides methods to create virtual directories
	/// </summary>
	class WebManager
	{
		#region Constants

		private const String DEF_WEB_SITE = "Default Web Site";
		private const String FORWARDSLASH = "/";

		#endregion

		#region Class Member Declarations

		private ServerManager serverManager;
		private Configuration appHostConfig;

		#endregion

		#region Constructors

		public WebManager()
		{
			serverManager = new ServerManager();
			if (serverManager == null)
				throw new ApplicationException("Exception in getting the Server Manager");

			appHostConfig = serverManager.GetApplicationHostConfiguration();
			if (appHostConfig == null)
				throw new ApplicationException("Exception in getting the Application Host Configuration");
		}
		#endregion
		
		/// <summary>
		/// Creates the virtual directory.
		/// </summary>
		/// <param name="virDirAlias">VirDirAlias string.</param>
		/// <param name="virDirPath">VirDirPath string.</param>
		/// <param name="permissions">VirtualDirectory.AccessFlags int.</param>
		protected internal void CreateVirtualRoot(String virDirAlias, String virDirPath,
			int permissions)
		{
			// Add the virtual directory
			if (virDirAlias != null)
			{
				VirtualDirectoryCollection virDirCol = null;
				VirtualDirectory virDir = null;

				// The collection stores paths with a leading slash; without it the lookup would
				// miss an existing entry and a duplicate would be added.
				if (!virDirAlias.StartsWith(FORWARDSLASH))
					virDirAlias = virDirAlias.Insert(0, FORWARDSLASH);

				// get virtual dir collection
				virDirCol = GetVirtualDirectoryCollection();

				// get the virtual directory
				virDir = GetVirtualDirectory(virDirCol, virDirAlias);
				// An existing alias is repointed instead of added twice, so rerunning CD is
				// idempotent.
				if (virDir == null)
					virDirCol.Add(virDirAlias, virDirPath);
				else
					virDir.SetAttributeValue("physicalPath", virDirPath);

				// set the access policy of the virt dir
				SetHandlerAccessPolicy(virDirAlias, permissions);

				serverManager.CommitChanges();
			}
		}

		/// <summary>
		/// Removes the virtual directory.
		/// </summary>
		/// <param name="virDirAlias">VirDirAlias string.</param>
		protected internal void DeleteVirtualRoot(String virDirAlias)
		{
			// Removes the virtual directory
			if (virDirAlias != null)
			{
				VirtualDirectoryCollection virDirCol = null;
				VirtualDirectory virDir = null;

				if (!virDirAlias.StartsWith(FORWARDSLASH))
					virDirAlias = virDirAlias.Insert(0, FORWARDSLASH);

				// get virtual dir collection
				virDirCol = GetVirtualDirectoryCollection();

				// get the virtual directory
				virDir = GetVirtualDirectory(virDirCol, virDirAlias);
				if (virDir != null)
					virDirCol.Remove(virDir);

				// delete the handler access policy
				DeleteHandlerAccessPolicy(virDirAlias);

				serverManager.CommitChanges();
			}
		}

		/// <summary>
		/// Creates an IsapiCgi Restriction.
		/// </summary>
		/// <param name="isapiCgiPath">IsapiCgiPath string.</param>
		/// <param name="isapiCgiDesc">IsapiCgiDesc string.</param>
		/// <param name="isapiCgiAllowed">bool.</param>
		protected internal void CreateIsapiCGIRestrictions(String isapiCgiPath, String isapiCgiDesc,
			bool isapiCgiAllowed)
		{
			// Add the ISAPI/CGI Restriction
			if (isapiCgiPath != null && isapiCgiDesc != null)
			{
				ConfigurationElementCollection configElementCol = null;
				ConfigurationElement configElement = null;

				// get the configurationelementcollection
				configElementCol = GetConfigurationElementCollection();

				configElement = GetConfigurationElement(configElementCol, isapiCgiPath);
				if (configElement == null)
				{
					configElement = configElementCol.CreateElement("add");
					configElement.SetAttributeValue("path", isapiCgiPath);
					configElementCol.Add(configElement);
				}
				else
					configElement.SetAttributeValue("path", isapiCgiPath);

				configElement.SetAttributeValue("description", isapiCgiDesc);
				configElement.SetAttributeValue("allowed", isapiCgiAllowed);

				serverManager.CommitChanges();
			}
		}


		/// <summary>
		/// Removes an IsapiCgi Restriction.
		/// </summary>
		/// <param name="isapiCgiPath">IsapiCgiPath string.</param>
		protected internal void DeleteIsapiCGIRestrictions(String isapiCgiPath)
		{
			// Removes the ISAPI/CGI Restriction
			if (isapiCgiPath != null)
			{
				ConfigurationElementCollection configElementCol = null;
				ConfigurationElement configElement = null;

				// get the configurationelementcollection
				configElementCol = GetConfigurationElementCollection();

				// get the isapi/cgi configuration element
				configElement = GetConfigurationElement(configElementCol, isapiCgiPath);
				if (configElement != null)
					configElementCol.Remove(configElement);

				// Commits even when nothing was removed.
				serverManager.CommitChanges();
			}
		}

		/// <summary>
		/// Validates the virtual directory alias name.
		/// </summary>
		/// <param name="aliasname">aliasname string.</param>
		/// <param name="VirDirectoryPath">VirDirectoryPath string.</param>
		/// <param name="LogFilePath">LogFilePath string.</param>
		protected internal int ValidateAliasName(String aliasname, String VirDirectoryPath, String LogFilePath)
		{
			// Reject before the null check below, so a null alias throws here rather than being
			// skipped.
			if (aliasname.Contains(FORWARDSLASH) ||
				aliasname.Contains("\\") ||
				aliasname.Contains("?") ||
				aliasname.Contains(";") ||
				aliasname.Contains(":") ||
				aliasname.Contains("@") ||
				aliasname.Contains("&") ||
				aliasname.Contains("=") ||
				aliasname.Contains("+") ||
				aliasname.Contains("$") ||
				aliasname.Contains(",") ||
				aliasname.Contains("|") ||
				aliasname.Contains("\"") ||
				aliasname.Contains("<") ||
				aliasname.Contains(">") ||
				aliasname.Contains("*"))
			{
				return CrtVDir_IIS7.ERROR_INVALID_ALIASNAME;
			}

			// Validate the virtual directory alias name
			if (aliasname != null)
			{
				VirtualDirectoryCollection virDirCol = null;
				VirtualDirectory virDir = null;

				if (!aliasname.StartsWith(FORWARDSLASH))
					aliasname = aliasname.Insert(0, FORWARDSLASH);

				// get virtual dir collection
				virDirCol = GetVirtualDirectoryCollection();

				// get the virtual directory
				virDir = GetVirtualDirectory(virDirCol, aliasname);
				// Only an existing alias whose physical path differs (case-insensitive) is a
				// conflict; a missing alias or the same folder returns 0.
				if (virDir != null)
				{
					String virPath = virDir.PhysicalPath;
					if (!virPath.Equals(VirDirectoryPath, StringComparison.InvariantCultureIgnoreCase))
					{
						// Appends in UTF-16 so repeated checks accumulate entries, each written as
						// "alias -> path*" with the leading slash stripped, e.g. "app -> C:\old*".
						System.IO.TextWriter stream = new System.IO.StreamWriter(LogFilePath, true,
							System.Text.Encoding.Unicode);
						if (aliasname.StartsWith(FORWARDSLASH))
							aliasname = aliasname.Remove(0, 1);
						stream.Write(aliasname + " -> " + virPath + "*");
						stream.Close();

						return CrtVDir_IIS7.ERROR_ALIAS_EXIST_DIFF_NAME;
					}
				}
			}

			return 0;
		}

		// manage settings for the virtual directory
		private void SetHandlerAccessPolicy(String virDirAlias, int permissions)
		{
			String accessPolicy = BuildAccessPolicyStr(permissions);

			// Set the accessPolicy on the corresponding virtual directory
			String accessPath = DEF_WEB_SITE;
			// Alias already starts with "/", so e.g. "/app" gives the location path "Default Web
			// Site/app".
			accessPath += virDirAlias;

			ConfigurationSection configSection =
				appHostConfig.GetSection("system.webServer/handlers", accessPath);
			// sets the access policy
			configSection.SetAttributeValue("accessPolicy", accessPolicy);
		}


		// delete the handler access policy
		private void DeleteHandlerAccessPolicy(String virDirAlias)
		{
			String accessPath = DEF_WEB_SITE;
			accessPath += virDirAlias;

			// remove the path
			appHostConfig.RemoveLocationPath(accessPath);		
		}


		/// <summary>
		/// Maps the metabase-style flags 1, 4 and 512 to policy names; other bits are ignored.
		/// Example: 517 gives "Read, Execute, Script"; 0 gives an empty string.
		/// </summary>
		private String BuildAccessPolicyStr(int permissions)
		{
			String accessPolicy = "";

			if ((permissions & 1) != 0)
				accessPolicy += "Read, ";
			if ((permissions & 4) != 0)
				accessPolicy += "Execute, ";
			if ((permissions & 512) != 0)
				accessPolicy += "Script, ";

			// Trims the trailing ", " separator; skipped when no flag matched.
			if (accessPolicy.Length > 0)
				accessPolicy = accessPolicy.Substring(0, accessPolicy.Length - 2);

			return accessPolicy;
		}

		// get the isapicgi restriction
		private ConfigurationElementCollection GetConfigurationElementCollection()
		{
			ConfigurationSection configSection =
				appHostConfig.GetSection("system.webServer/security/isapiCgiRestriction");

			return configSection.GetCollection();
		}

		// get the isapi/cgi config element
		private ConfigurationElement GetConfigurationElement(
			ConfigurationElementCollection collection, String isapiCgiPath)
		{
			ConfigurationElement configElement = null;
			ConfigurationElement configElementInstance = null;
			String path;

			int index = 0;
			for (; index < collection.Count; index++)
			{
				configElementInstance = collection[index];
				path = (configElementInstance.GetAttributeValue("path")).ToString();

				// Ordinal, case-sensitive match, unlike the alias lookup, so paths differing only
				// in case add a second entry.
				if (path.Equals(isapiCgiPath))
					break;
			}

			// The loop leaves index equal to Count when nothing matched, which yields null.
			if (index < collection.Count)
				configElement = collection[index];

			return configElement;
		}

		// gets the virtual directory collection
		private VirtualDirectoryCollection GetVirtualDirectoryCollection()
		{
			// Always uses the site's first application, so virtual directories are added under its
			// root application.
			Application app = serverManager.Sites[DEF_WEB_SITE].Applications[0];

			if (app == null)
				throw new ApplicationException("Exception in getting the Default Web Site");

			return app.VirtualDirectories;
		}

		// gets the virtual directory
		private VirtualDirectory GetVirtualDirectory(VirtualDirectoryCollection virDirCol,
			String alias)
		{
			VirtualDirectory configElement = null;
			VirtualDirectory configElementInstance = null;
			String path = "";
			
			int index = 0;
			for (; index < virDirCol.Count; index++)
			{
				configElementInstance = virDirCol[index];
				path = (configElementInstance.GetAttributeValue("path")).ToString();

				// Aliases compare case-insensitively, so "/App" finds "/app".
				if (path.Equals(alias, StringComparison.InvariantCultureIgnoreCase))
					break;
			}

			if (index < virDirCol.Count)
				configElement = virDirCol[index];

			return configElement;
		}

	}
}
