/*
 * Manages IIS on the local server through Microsoft.Web.Administration: it creates application
 * pools, adds, repoints, finds and removes applications under a site, lists pools and sites, and
 * stops or restarts IIS with iisreset. Each method opens its own ServerManager, and edits become
 * persistent only when CommitChanges is called on that same manager. Applications are matched by a
 * path built as "/" plus the alias with leading slashes trimmed, so creation, lookup and deletion
 * agree on the form. Pool creation logs and rethrows errors, while the listing and lookup methods
 * log and return an empty array or null instead.
 */
using Microsoft.Web.Administration;
using System;

namespace PelriVik.Utilities
{
	/// <summary>
	/// Helper for creating IIS instances on server
	/// </summary>
	public class IISHelper
	{
		/// <summary>
		/// Creates the application pool.
		/// Created for work with .net core 3.1 runtime version.
		/// </summary>
		/// <param name="applicationPoolName">Name of the application pool.</param>
		/// <exception cref="System.ArgumentNullException">applicationPoolName</exception>
		public static void CreateApplicationPool(string applicationPoolName)
		{
			// An empty name also raises ArgumentNullException, not ArgumentException.
			if (string.IsNullOrEmpty(applicationPoolName))
				throw new ArgumentNullException("applicationPoolName");

			try
			{
				using ServerManager serverManager = new ServerManager();
				ApplicationPool appPool = serverManager.ApplicationPools[applicationPoolName];
				// Only when no pool of that name exists is one added; an existing pool is left
				// untouched and the user is warned with a dialog instead.
				if (appPool == null)
				{
					ApplicationPool applicationPool = serverManager.ApplicationPools.Add(applicationPoolName);
					// An empty runtime version means no managed code, the same value
					// GetIISApplicationPools filters on, so pools created here show up in that
					// list.
					applicationPool.ManagedRuntimeVersion = "";
					applicationPool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
					applicationPool.StartMode = StartMode.AlwaysRunning;
					// A zero idle timeout, together with AlwaysRunning, keeps the worker process
					// from shutting down when idle.
					applicationPool.ProcessModel.IdleTimeout = TimeSpan.Zero;
					serverManager.CommitChanges();
				}
				else
					System.Windows.Forms.MessageBox.Show("Application pool with name " + applicationPoolName + " already present on machine with different configuration.", "Unable To Create Application Pool", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
			}
			catch (Exception ex)
			{
				Log.Current.LogError(ex, "Error occurs while creating application pool.");
				throw ex;
			}
		}

		/// <summary>
		/// Creates the IIS virtual directory.
		/// </summary>
		/// <param name="directory">The directory.</param>
		/// <param name="alias">The alias.</param>
		/// <param name="site">The site.</param>
		/// <param name="applicationPool">The application pool.</param>
		public static void CreateIISVirtualDirectory(string directory, string alias, string site, string applicationPool)
		{
			Log.Current.LogDebug($"Getting an IIS7 Manager for site: {site} with app pool {applicationPool}");
			using var iis = new Microsoft.Web.Administration.ServerManager();

			// For example, both "app" and "/app" become "/app".
			string iisPath = "/" + alias.TrimStart('/');
			// Add returns the new application, so its pool is set before the commit below.
			iis.Sites[site].Applications.Add(iisPath, directory).ApplicationPoolName = applicationPool;
			iis.Sites[site].Applications[iisPath].SetAttributeValue("preloadEnabled", true);

			iis.Sites[site].Start();
			iis.CommitChanges();
		}

		/// <summary>
		/// Installs to root IIS site.
		/// </summary>
		/// <param name="physicalPath">The physical path.</param>
		/// <param name="site">The site.</param>
		/// <param name="applicationPool">The application pool.</param>
		public static void InstallOnRootIIS(string physicalPath, string site, string applicationPool)
		{
			Log.Current.LogDebug("Installing on IIS Root Site");
			Log.Current.LogDebug($"Getting an IIS Manager for site: {site} with app pool {applicationPool}");
			using var iis = new Microsoft.Web.Administration.ServerManager();

			iis.Sites[site].Applications["/"].VirtualDirectories["/"].PhysicalPath = physicalPath;
			iis.Sites[site].ApplicationDefaults.ApplicationPoolName = applicationPool;
			// Index 0 is taken as the root application whose path was set above.
			iis.Sites[site].Applications[0].SetAttributeValue("preloadEnabled", true);

			iis.Sites[site].Start();
			iis.CommitChanges();
		}

		internal static void DeleteIISVirtualDirectory(string alias, string site)
		{
			// Unlike pool creation, a missing alias raises ArgumentException here.
			if (string.IsNullOrEmpty(alias)) throw new ArgumentException("alias cannot be null nor empty", nameof(alias));

			using var iis = new Microsoft.Web.Administration.ServerManager();
			Log.Current.LogDebug("Looking for " + alias + " application on IIS");
			Application app = null;
			// If the site is missing, app stays null and the method only logs that nothing was
			// found.
			if (iis.Sites is { } && iis.Sites[site] is { })
			{
				foreach (Application eachApp in iis.Sites[site].Applications)
				{
					// The comparison ignores case and the first matching application wins.
					if (eachApp is { } && string.Equals(eachApp.Path, "/" + alias.TrimStart('/'), StringComparison.OrdinalIgnoreCase))
					{
						Log.Current.LogDebug(alias + " application was found on IIS");
						app = eachApp;
						break;
					}
				}
			}

			// Only a found application leads to a restart and a commit; otherwise nothing is
			// written.
			if (app is { })
			{
				Log.Current.LogDebug("deleting " + alias + " application from IIS");
				iis.Sites[site].Applications.Remove(app);
				iis.Sites[site].Start();
				iis.CommitChanges();
			}
			else
			{
				Log.Current.LogDebug("Application with name " + alias + " not found on IIS.");
			}
		}

		public static string[] GetIISApplicationPools()
		{
			try
			{
				using var iis = new Microsoft.Web.Administration.ServerManager();
				ApplicationPoolCollection appPoolCollection = iis.ApplicationPools;
				var appPoolList = new System.Collections.Generic.List<string>();
				foreach (ApplicationPool appPool in appPoolCollection)
				{
					// Only pools with no managed runtime are listed.
					if (appPool.ManagedRuntimeVersion == "")
					{
						appPoolList.Add(appPool.Name);
					}
				}
				return appPoolList.ToArray();
			}
			catch (Exception ex)
			{
				Log.Current.LogError(ex, "Error loading IIS Management, server does NOT have proper IIS installation.");
			}
			// An empty array is returned both when IIS cannot be read and when no matching pool
			// exists.
			return new string[] { };
		}


		public static string[] GetIISSites()
		{
			try
			{
				using var iis = new Microsoft.Web.Administration.ServerManager();
				SiteCollection sitesCollection = iis.Sites;
				var siteList = new System.Collections.Generic.List<string>();
				foreach (Site site in sitesCollection)
				{
					siteList.Add(site.Name);
				}
				return siteList.ToArray();
			}
			catch (Exception ex)
			{
				Log.Current.LogError(ex, "Error loading IIS Management, server does NOT have proper IIS installation.");
			}
			return new string[] { };
		}

		public static Application GetApplication(string site, string virtualDirectoryName)
		{
			try
			{
				// Unlike the other methods, this manager is not disposed, since the Application it
				// yields is returned to the caller.
				var iis = new Microsoft.Web.Administration.ServerManager();
				if (iis.Sites is { } && iis.Sites[site] is { })
				{
					foreach (Application eachApp in iis.Sites[site].Applications)
					{
						if (eachApp is { } && string.Equals(eachApp.Path, "/" + virtualDirectoryName.TrimStart('/'), StringComparison.OrdinalIgnoreCase))
						{
							Log.Current.LogDebug("decisions app was found");
							return eachApp;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Current.LogError(ex.ToString());
			}

			// Null means either no matching application or an exception that was logged.
			return null;
		}

		/// <summary>
		/// Applications the hosted in IIS.
		/// </summary>
		/// <param name="site">The site.</param>
		/// <param name="virtualDirectoryName">Name of the virtual directory.</param>
		/// <returns></returns>
		public static bool ApplicationHostedInIIS(string site, string virtualDirectoryName)
		{
			// Any error inside GetApplication also yields false, as it returns null.
			Application app = GetApplication(site, virtualDirectoryName);
			if (app is { })
				return true;

			Log.Current.LogDebug("Application with name " + virtualDirectoryName + " not hosted in IIS");
			return false;
		}

		public static void StopIIS()
		{
			Log.Current.LogDebug("Stopping IIS");
			// ExecuteProcess runs the command through cmd and turns failures into an empty string,
			// and the output is ignored here, so a failed stop is not detected.
			ProcessHelper.ExecuteProcess("iisreset /stop");
			Log.Current.LogDebug("IIS Stopped");
		}

		public static void StartIIS()
		{
			Log.Current.LogDebug("Starting IIS");
			ProcessHelper.ExecuteProcess("iisreset /start");
			Log.Current.LogDebug("IIS Started");
		}

		public static void ResetIIS()
		{
			Log.Current.LogDebug("Restarting IIS");
			// Without an argument, iisreset stops and then starts IIS.
			ProcessHelper.ExecuteProcess("iisreset");
			Log.Current.LogDebug("IIS Restarted");
		}
	}
}
