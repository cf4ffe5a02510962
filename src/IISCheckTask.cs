/*
 * Verifies that IIS is present and usable. The W3SVC service must exist and be started, the Static
 * Content component must be installed, and the registry major version must be above 6. The checks
 * run in that order, and the first failure returns Failed with a description and, through the
 * Dispatcher, a suffix on Title. A successful run leaves the version in the static
 * IISMajorVersion, shared by every instance.
 */
using System.ServiceProcess;
using PelriVik.Utilities;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Threading;

namespace PelriVik
{
    public class IISCheckTask : CheckTask
    {
        #region Properties
        /// <summary>
        /// InternalDoCheck sets this only after the service and Static Content checks have passed.
        /// </summary>
        public static int IISMajorVersion { get; set; }
        public static bool SENTTOTATS { get; set; }
        #endregion

        #region constructor
        public IISCheckTask()
            : base("Internet Information Services (IIS)") { }
        #endregion

        public override TaskStatus DoCheck()
        {
            var status = InternalDoCheck();
            // DoCheck flips SENTTOTATS to true after its first call, whatever the status, and
            // never resets it.
            if (!SENTTOTATS)
            {
                SENTTOTATS = true;
            }
            return status;
        }



        TaskStatus InternalDoCheck()
        {
            //check if w3svc exists
            FailedDescription = "";
                
            if (!ServiceHelper.ServiceExists("W3SVC"))
            {
                Log.Current.LogError("W3SVC does NOT exist or cannot be found.");
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    //service doesn't exist - IIS might not be installed.
                    Title = Title + " (Install IIS)";
                }));
                FailedDescription = "Internet information services might not be installed.";
                return TaskStatus.Failed;
            }

            //If service is not in running state then start it.
            using ServiceController sc = new ServiceController("W3SVC");
            // Start only issues the start request and does not wait for the Running state. The
            // check fails only when Start throws.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                Log.Current.LogDebug("W3SVC is not running, trying to start it.");
                try
                {
                    sc.Start();
                }
                catch
                {
                    Log.Current.LogDebug("The WWW Service CANNOT be started so installation is failing.");
                    Log.Current.LogDebug("Controller not running. :: " + sc.Status.ToString());
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                    {
                        Title = Title + " is not Running.";
                    }));
                    FailedDescription = "World wide web service is not running.";
                    return TaskStatus.Failed;
                }
            }

            // The default -1 comes back when the value is absent but the key exists; null means
            // the key itself is missing. An installed component has the DWORD value 1.
            object staticContentInstalled = Registry.GetValue(RegistryProperties.ComponentsKeyName, RegistryProperties.StaticContentKeyValue, -1);

            // A value of 0 also fails here, since only 1 or more is accepted.
            if (staticContentInstalled == null || (int)staticContentInstalled < 1)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    Title = Title + " (Install IIS)";
                }));
                FailedDescription = "IIS, Static Content Registry value not found.";
                return TaskStatus.Failed;
            }
            //Check if IIS is installed
            object result = Registry.GetValue(RegistryProperties.IISVerRegKeyName, RegistryProperties.IISVerRegKeyValue, -1);

            if (result != null)
            {
                // A value that is not an integer becomes -1, so it fails the version test below.
                // For example, a DWORD of 10 passes because 10 > 6, while 6 fails.
                if (result is int)
                    IISMajorVersion = (int)result;
                else
                    IISMajorVersion = -1;

                if (IISMajorVersion > 6)
                {
                    return TaskStatus.Success;
                }
                else
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                    {
                        Title = Title + " (Install IIS)";
                    }));
                    FailedDescription = "Internet information service might not be installed.";
                    return TaskStatus.Failed;
                }
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    Title = Title + " (Install IIS)";
                }));
                FailedDescription = "Internet information service might not be installed.";
                return TaskStatus.Failed;
            }
        }

        /// <summary>
        /// Returns true when the WMICompatibility value exists under the InetStp Components key and
        /// is 0 or more. A missing key or value yields null and gives false.
        /// </summary>
        bool CheckIIS6Compat()
        {
            object result = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\InetStp\Components\", "WMICompatibility", null);
            if (result == null)
                return false;

            var val = (int)result;
            if (val <= -1)
                return false;

            return true;
        }
    }
}
