/*
 * Lookup, start and stop go through ServiceController. Create and delete run sc.exe, and a nonzero
 * exit code is turned into an exception. LogonAccount produces a token that other code can run
 * under, as the SQL Server check does when it impersonates. ValidateUserAccount uses LogonAccount
 * only to test credentials and disposes the token at once.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace PelriVik.Utilities
{
    /// <summary>
    /// Windows services through the service control manager (ServiceController and sc.exe), and
    /// account checks through LogonUser.
    /// </summary>
    public static class ServiceHelper
    {
        private const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        /// <summary>
        /// This is the longest wait for a stop before WaitForStatus throws a timeout exception.
        /// </summary>
        private static readonly TimeSpan SERVICE_TIMEOUT = TimeSpan.FromMinutes(2);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        public static bool ServiceExists(string serviceName)
        {
            // Only service names are compared, ignoring case; display names are not matched.
            return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stops the service and waits for it; a missing or already stopped service is left as is.
        /// A null machine name means this machine.
        /// </summary>
        public static void StopApplicationService(string machineName, string serviceName, string displayName)
        {
            // An empty machine name is treated the same as null and lists this machine's services.
            ServiceController[] services = string.IsNullOrEmpty(machineName) ? ServiceController.GetServices() : ServiceController.GetServices(machineName);
            ServiceController controller = services.FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            if (controller == null)
            {
                Log.Current.LogDebug($"{displayName} service not found, nothing to stop.");
                return;
            }
            using (controller)
            {
                if (controller.Status == ServiceControllerStatus.Stopped)
                    return;
                Log.Current.LogDebug($"Stopping {displayName} service.");
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);
            }
        }

        public static void StartApplicationService(string serviceName)
        {
            // The constructor does not check that the service exists; reading Status does. Start
            // only sends the request and does not wait for the service to reach Running.
            using (ServiceController controller = new ServiceController(serviceName))
            {
                if (controller.Status != ServiceControllerStatus.Running)
                    controller.Start();
            }
        }

        /// <summary>
        /// Registers an automatic service; with no account it runs as LocalSystem.
        /// </summary>
        public static void InstallService(string serviceName, string displayName, string binaryPath, string account, string password)
        {
            // sc.exe expects a space after each "name=" with the value as the next argument. For
            // example: create "Svc" binPath= "C:\app\svc.exe" DisplayName= "Svc" start= auto.
            string arguments = $"create \"{serviceName}\" binPath= \"{binaryPath}\" DisplayName= \"{displayName}\" start= auto";
            if (!string.IsNullOrEmpty(account))
                arguments += $" obj= \"{account}\" password= \"{password}\"";
            RunServiceControl(arguments);
        }

        public static void DeleteService(string serviceName)
        {
            RunServiceControl($"delete \"{serviceName}\"");
        }

        private static void RunServiceControl(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("sc.exe", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // The output is read to the end before WaitForExit, so a full pipe buffer cannot
                // leave sc.exe blocked while this method waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The message includes sc.exe's own output, which carries its reason for the
                // failure.
                if (process.ExitCode != 0)
                    throw new Exception($"sc.exe exited with code {process.ExitCode}: {output.Trim()}");
            }
        }

        /// <summary>
        /// Logs the account on with its password; "DOMAIN\user" and "user@domain" are both taken,
        /// and a bare name is looked up on this machine.
        /// </summary>
        public static SafeAccessTokenHandle LogonAccount(string username, string password)
        {
            // "." means the local account database. For example, "CORP\svc" splits at the first
            // backslash into domain CORP and user svc, while a bare "svc" stays local.
            string domain = ".";
            string user = username;
            int slash = username.IndexOf('\\');
            if (slash >= 0)
            {
                domain = username.Substring(0, slash);
                user = username.Substring(slash + 1);
            }
            else if (username.Contains("@"))
                domain = null;

            if (!LogonUser(user, domain, password, LOGON32_LOGON_NETWORK_CLEARTEXT, LOGON32_PROVIDER_DEFAULT, out SafeAccessTokenHandle token))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // The caller owns the returned token and must dispose it.
            return token;
        }

        public static bool ValidateUserAccount(string username, string password)
        {
            if (string.IsNullOrEmpty(username))
                return false;
            try
            {
                // The token is disposed at once; only whether the logon succeeded matters here.
                using (LogonAccount(username, password))
                    return true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Only a failed logon is turned into false, logged at debug level; any other
                // exception reaches the caller.
                Log.Current.LogDebug($"Logon of {username} failed: {ex.Message}");
                return false;
            }
        }
    }
}
