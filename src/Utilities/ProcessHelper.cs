using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;

namespace PelriVik.Utilities
{
	/// <summary>
	/// This helper class executes command to get Installed prerequisites information and installed tool status
	/// </summary>
	public class ProcessHelper
	{
		/// <summary>
		/// Each command runs through "cmd /C" in ExecuteProcess.
		/// </summary>
		public const string DOTNET_INFO_COMMAND = "dotnet --info";
		public const string DOTNET_TOOLS_LIST_COMMAND = "dotnet tool list -g";
		public const string DOTNET_INSTALL_SVCUTIL_COMMAND = "dotnet tool install -g dotnet-svcutil";
		public const string DOTNET_SVCUTIL_TOOL_NAME = "dotnet-svcutil";

		/// <summary>
		/// Validates required .net core version/build is installed or not with dotnet --info command
		/// </summary>
		/// <returns></returns>
		public static bool CheckRequiredDotNetRuntimeInstalled()
		{
			try
			{
				Log.Current.LogDebug("Checking dotnet core runtime installed or not");
				string response = ProcessHelper.ExecuteProcess(DOTNET_INFO_COMMAND);
				// Any 3.1.x ASP.NET Core runtime passes. An empty response from a failed command
				// gives false.
				if (response.Contains("Microsoft.AspNetCore.App 3.1."))
					return true;
				return false;

			}
			catch (Exception)
			{
				Log.Current.LogDebug("Error occor while checking checking dotnet core runtime installed or not");
				return false;
			}
		}

		/// <summary>
		/// Validates dotnet-svcutil tool is installed using "dotnet tool list -g" command output
		/// </summary>
		/// <returns></returns>
		public static bool CheckDotnetSvcUtilInstalled()
		{
			try
			{
				Log.Current.LogDebug("Checking dotnet-svcutil tool installed or not");
				string response = ProcessHelper.ExecuteProcess(DOTNET_TOOLS_LIST_COMMAND);
				if (response.Contains(DOTNET_SVCUTIL_TOOL_NAME))
					return true;
				return false;
			}
			catch (Exception ex)
			{
				Log.Current.LogError(ex, "Error occor while checking dotnet-svcutil tool installed or not");
				return false;
			}
		}

		/// <summary>
		/// Execute command to install dotnet-svcutil tool Globally
		/// </summary>
		/// <returns></returns>
		public static bool InstallDotnetSvcUtilTool()
		{
			try
			{
				Log.Current.LogDebug("Installing dotnet-svcutil tool");
				string response = ProcessHelper.ExecuteProcess(DOTNET_INSTALL_SVCUTIL_COMMAND);
				// Success is judged only by the tool name appearing anywhere in the output.
				if (response.Contains(DOTNET_SVCUTIL_TOOL_NAME))
				{
					Log.Current.LogDebug("Installed dotnet-svcutil tool successfully");
					return true;
				}

				return false;
			}
			catch (Exception ex)
			{
				Log.Current.LogError(ex, "Unable to install dotnet-svcutil tool");
				return false;
			}
		}

		/// <summary>
		/// executed command using Process
		/// </summary>
		/// <param name="argument"></param>
		/// <returns></returns>
		public static string ExecuteProcess(string argument)
		{
			try
			{
				// Only standard output is redirected and the exit code is not read, so a failing
				// command shows up as empty or partial text.
				ProcessStartInfo processStartInfo = new ProcessStartInfo("cmd", "/C " + argument)
				{
					CreateNoWindow = true,
					RedirectStandardOutput = true
				};
				using Process proc = Process.Start(processStartInfo);

				// ReadToEnd blocks until the command closes its output.
				return proc.StandardOutput.ReadToEnd();
			}
			catch (Exception ex)
			{
				Log.Current.LogError(ex, "Getting error while executing command " + argument);
				// Errors return an empty string, so callers' Contains checks yield false rather
				// than throw.
				return string.Empty;
			}
		}

		/// <summary>
		/// Validate .net core Hosting Bundle is present in registery key (to indicate is already installed on server or not).
		/// </summary>
		/// <returns></returns>
		public static bool CheckAspNetCoreHostingBundleIsPresent()
		{
			bool isInstalled = false;

			// Only the WOW6432Node view is read. A missing key means false.
			using var key = Registry.LocalMachine.OpenSubKey(Constants.ASP_NET_CORE_HOSTING_BUNDLE_KEY, false);
			if (key != null)
			{
				string[] subKeyNames = key.GetSubKeyNames();

				// Both substrings must appear in the same subkey name.
				isInstalled = (subKeyNames ?? new string[0]).Any(t => t.Contains("Windows Server Hosting") && t.Contains("Microsoft .NET Core"));
			}

			return isInstalled;
		}
	}
}
