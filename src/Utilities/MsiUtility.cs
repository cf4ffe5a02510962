using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PelriVik.Utilities
{
    /// <summary>
    /// Helper methods to interact with MSI file
    /// </summary>
    public static class MsiUtility
    {
        /// <summary>
        /// Install executes msi to execute installer with no UI
        /// </summary>
        /// <param name="installerFilePath">The installer file path.</param>
        /// <param name="destinationFolder">The destination folder.</param>
        public static void InstallMsiWithoutUI(string installerFilePath, string destinationFolder)
        {
            // /qn runs without UI. The log is a relative path, resolved against the current
            // directory, so "C:\pkg\Setup.msi" logs to "Setup.msi.log".
            RunMsiInstaller(installerFilePath, string.Format("/i \"{0}\" /qn INSTALLDIR=\"{1}\" /l \"{2}.log\" ALLUSERS=1",
                installerFilePath, destinationFolder, Path.GetFileName(installerFilePath)));
        }

        /// <summary>
        /// Uninstall executes msi to uninstall installer with no UI
        /// </summary>
        /// <param name="installerFilePath">The installer file path.</param>
        /// <param name="productId">The Product ID.</param>
        public static void UnInstallMsiWithoutUI(string installerFilePath, string productId)
        {
            try
            {
                // /x receives productId; installerFilePath only names the log. Every failure,
                // including a non-zero exit code, is swallowed.
                RunMsiInstaller(installerFilePath, string.Format("/x \"{0}\" /qn /l \"{1}.log\"",
                    productId, Path.GetFileName(installerFilePath)));
            }
            catch (Exception) { }
        }

        private static void RunMsiInstaller(string installerFilePath, string arguments)
        {
            int exitCode;

            var process = new Process();
            process.StartInfo.FileName = "msiexec.exe";
            process.StartInfo.Arguments = arguments;

            Log.Current.LogDebug($"{process.StartInfo.FileName} {process.StartInfo.Arguments}");
            try
            {
                process.Start();

                // This blocks the calling thread with no timeout, so a hung msiexec blocks
                // indefinitely.
                while (!process.HasExited)
                {
                    Thread.Sleep(250);
                }

                // Check Exit Code
                exitCode = process.ExitCode;

                if (exitCode != 0)
                {
                    //log error
                    Log.Current.LogDebug($"The MSI did not execute correctly and exited with MSI Exit Code [{exitCode}]");
                    if (exitCode == 1619)
                        throw new Exception("This installation package could not be opened. Verify that the package exists in specified directory and that you can access it. MSI exit code: 1619.");
                    else
                        throw new Exception($"MSI Exit Code: {exitCode}");
                }
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception carrying only the message text
                // and the package path.
                throw new Exception($"Error occurred during installation of \"{installerFilePath}\". {ex.Message}");
            }
            finally
            {
                process.Close();
            }
        }
    }
}
