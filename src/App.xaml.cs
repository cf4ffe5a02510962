/*
 * Runs the installer's startup. It first checks for a pending reboot, for the required runtime and
 * for another running copy, then hooks a handler for unhandled exceptions and picks a mode from
 * the first command-line argument. With no argument, "/superadmin", or an argument containing
 * "/postgres", it opens the main window. "r" runs an uninstall in a console, and any other value
 * is taken as a settings file path for a console install. Console mode attaches or creates a
 * console, reports through ConsoleReporter and ends the process with Environment.Exit; the setup
 * field is shared with the unhandled-exception handler, and OnExit closes the log.
 */
using PelriVik.Utilities;
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace PelriVik
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Consloe Specific Code
        /// <summary>
        /// Set only on the console paths, so that CurrentDomain_UnhandledException can mark a
        /// running install or uninstall as failed; in window mode it stays null here.
        /// </summary>
        private WizardSetup setup;
        /// <summary>
        /// Passing this value to AttachConsole selects the console of the process that launched
        /// this one.
        /// </summary>
        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        private static extern bool AllocConsole();

        public App()
        {

        }
        //this method relies on the good old windows API, has nothing to do with wpf
        public void MakeConsole()
        {
            // Attaching lets output appear in the command prompt that started the installer. When
            // there is no parent console, as when it is launched by double-click, a new console
            // window is allocated instead.
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
                AllocConsole();
        }
        #endregion
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The module pages read web listings in code page 1252.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // The user may go on by answering Yes; any other answer ends the process with exit
            // code 1.
            if (RebootPendingTask.IsRebootPending())
            {
                MessageBoxResult messageResult = MessageBox.Show("There is a system reboot pending, this is known to cause errors when installing to IIS.  Please reboot the system and try your install again. Do you want to install with system reboot pending ?", "Confirmation", MessageBoxButton.YesNo);
                if (messageResult != MessageBoxResult.Yes)
                    System.Environment.Exit(1);
            }
            // The process exits with code 1 whether or not the user chose to open the download
            // page; the page is opened through a hidden "cmd /c start".
            if(!ProcessHelper.CheckRequiredDotNetRuntimeInstalled())
            {
                MessageBoxResult messageResult = MessageBox.Show("Decisions Core Installer requires the ASP.NET Core Runtime version 3.1 to be installed.\n"
                    + "Do you want to download this ASP.NET Core Runtime version now?", "Decision Core Installer", MessageBoxButton.YesNo);
                if (messageResult == MessageBoxResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd", $"/c start https://dotnet.microsoft.com/download/dotnet-core/3.1")
                    { CreateNoWindow = true });
                System.Environment.Exit(1);
            }
            // This runs before the method first uses Log.Current. A running copy in the same
            // folder keeps the same log file open with only read sharing, so opening it here for
            // writing would fail.
            DuplicateInstallerInstanceCheck();
            Log.Current.LogDebug("starting application");

            Log.Current.LogDebug("attaching error handling event.");
            // Attached after the checks above, so an exception thrown during those checks is not
            // routed to this handler.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            var cmdLineArgsPassedIn = e.Args;
            var isPostgreSQLInstaller = false;
            // Contains is used, so any first argument that includes "/postgres" matches. The
            // static flag is set before any MainWindow is created.
            if (cmdLineArgsPassedIn.Length != 0 && cmdLineArgsPassedIn[0].Contains("/postgres"))
            {
                PelriVik.MainWindow.ALLOW_POSTGRES = true;
                isPostgreSQLInstaller = true;
            }

            if ((cmdLineArgsPassedIn.Length == 0 || cmdLineArgsPassedIn[0].Equals("/superadmin")) || isPostgreSQLInstaller)
            {
                // False for the "/postgres" case, so that mode opens the window without
                // superadmin.
                bool isSuperadmin = cmdLineArgsPassedIn.Length != 0 && cmdLineArgsPassedIn[0].Equals("/superadmin");
                Log.Current.LogDebug("no arguments were passed in. Creating main window");
                var appMainWindow = new MainWindow(isSuperadmin);
                Log.Current.LogDebug("showing main window...");
                appMainWindow.Show();

            }
            else
            {
                Log.Current.LogDebug("arguments where passed in. Starting console...");

                // Only the first argument is used; any later ones are ignored.
                string arg = cmdLineArgsPassedIn[0];

                // Must run before the Console writes below so that they reach a console.
                MakeConsole();

                Console.WriteLine();
                Console.WriteLine("TorvoTro started.");
                // An exact, case-sensitive match: "R" or "/r" falls through to the settings-file
                // branch.
                if (arg == "r")
                {
                    try
                    {
                        setup = new WizardSetup();
                        setup.Initialize();

                        setup.ReadInstalledApplicationInfo();

                        Console.WriteLine("Uninstalling...");
                        setup.UnInstall(new ConsoleReporter(), true);

                        Console.WriteLine("Uninstallation Complete!");
                    }
                    catch (Exception ex)
                    {
                        // Catches any failure, including the exception that
                        // ConsoleReporter.ReportStatus throws for an Error status, and exits with
                        // -1.
                        ExitConsoleInstaller(ex.Message);
                    }
                }
                else
                {
                    string settingsFile = arg;
                    // A missing file ends the process with -1 before any setup is read.
                    if (!File.Exists(settingsFile))
                        ExitConsoleInstaller(string.Format("Settings file {0} not found.", settingsFile));

                    try
                    {
                        // The installer-setup format is tried first, and LoadFromFile is used only
                        // when that read returns null.
                        setup = WizardSetup.ReadInstallerSetup(settingsFile) ??
                        WizardSetup.LoadFromFile(settingsFile);

                        Console.WriteLine("Installing...");

                        // A MainWindow is built but never shown; it only carries the setup into
                        // the step factory.
                        setup.WizardSteps = WizardStepsUtility.GetSettingsWriterStepsInstance(new MainWindow { Setup = setup });

                        setup.Install(new ConsoleReporter());

                        Console.WriteLine("Installation Complete!");
                    }
                    catch (Exception ex)
                    {
                        ExitConsoleInstaller(ex.Message);
                    }
                }

                // Exit code 0 marks success; the failure paths above have already exited with -1.
                Environment.Exit(0);
                // Shutdown the application so that the command prompt can regain control.

            }
        }

        /// <summary>
        /// Matches other processes by this process's name. The user must confirm twice to kill the
        /// other copies, waiting for each to end, and cancelling at either prompt kills this
        /// process instead.
        /// </summary>
        private void DuplicateInstallerInstanceCheck()
        {
            string processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            System.Diagnostics.Process[] installerProcess = System.Diagnostics.Process.GetProcessesByName(processName);
            if (installerProcess.Length > 1)
            {
                MessageBoxResult messageResult = MessageBox.Show("Another instance of this setup is already running, Do you still want to start new installation", "Decision Installer", MessageBoxButton.OKCancel);
                if (messageResult == MessageBoxResult.OK)
                {
                    MessageBoxResult confirmResult = MessageBox.Show("Are you sure? This will terminate the existing setup", "Decision Installer", MessageBoxButton.OKCancel);
                    if (confirmResult == MessageBoxResult.OK)
                    {
                        foreach (var process in installerProcess)
                        {
                            // Skips this process, which is also in the list returned by name.
                            if (process.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                            {
                                process.Kill();
                                process.WaitForExit();
                            }
                        }
                    }
                    else
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
                else
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Logs the exception and, in console mode, sets the setup's status to Error. The message
        /// box runs on a new thread that is joined, so this handler blocks until the box is
        /// dismissed. When the thrown object is not an Exception, the cast yields null and only the
        /// message is logged.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            Log.Current.LogError(exception, "Unhandled Exception");

            if (setup != null)
                setup.InstallStatus = InstallStatusEnum.Error;
            Thread thread = new Thread(new ThreadStart(() => {
                MessageBox.Show("An unhandled exception has occurred during the installation. Please refer to logs for more details.");
            }));

            thread.Start();
            thread.Join();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Flushes and closes the shared log file when the WPF application exits normally.
            Log.Current.Close();
            base.OnExit(e);
        }

        /// <summary>
        /// Prints the same header for install and uninstall failures, then the message, and ends
        /// the process with exit code -1.
        /// </summary>
        private void ExitConsoleInstaller(string message)
        {

            Console.WriteLine("Error occurred during uninstallation.");
            Console.WriteLine();
            Console.WriteLine(message);
            Environment.Exit(-1);
        }
    }
}
