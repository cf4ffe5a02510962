/*
 * Sets where the installer downloads from. The release base URL is always written first; if an
 * embedded InstallURL.txt resource exists and is non-empty, its text is appended to that base, the
 * result is trimmed, the source switches to URL mode and the choice is logged. A missing resource
 * leaves the base URL in place and the source mode unchanged.
 */
using System;
using System.IO;
using System.Reflection;

namespace PelriVik
{
    internal static class InstallURLHelper
    {
        internal static void CheckForInstallURLInResourceFile(WizardSetup setup)
        {
            setup.TxtAlternateURLSource = "https://releases.installer-vendor.example/releasedversions/";
            Assembly assembly = Assembly.GetExecutingAssembly();
            Stream stream = assembly.GetManifestResourceStream("PelriVik.InstallURL.txt");
            if (stream != null)
            {
                try
                {
                    StreamReader reader = new StreamReader(stream);
                    var version = reader.ReadToEnd();
                    // Content that is only whitespace still passes this check, so the source
                    // switches to URL with just the base address.
                    if (!string.IsNullOrEmpty(version))
                    {
                        string url = "https://releases.installer-vendor.example/releasedversions/" + version;
                        url = url.Trim();
                        // Trim has already removed trailing newline characters, so this step
                        // changes nothing further.
                        url = url.TrimEnd(Environment.NewLine.ToCharArray());
                        setup.TxtAlternateURLSource = url;
                        setup.AlternateInstallerSource = AlternateSource.URL;
                        Log.Current.LogDebug("Default to URL: " + setup.TxtAlternateURLSource);
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }
        }
    }
}
