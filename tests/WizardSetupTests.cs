/*
 * Tests WizardSetup both as a settings object and as the installer driver. Settings round-trip
 * through WriteSettings and LoadFromFile, and database-name validation is checked through the
 * indexer and IsValid. The base URL is split into a domain and a virtual directory. The Install
 * tests build a PostgreSQL setup with InstallSetup and run Install with a RecordingReporter that
 * keeps every message, status and percentage in order. They then assert on those sequences: once
 * for a package missing from a directory source, and once for a download from a local HttpListener
 * followed by the MSI step.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace PelriVik.Tests
{
    public class WizardSetupTests
    {
        [Fact]
        public void WriteSettings_LoadFromFile_KeepsPageFields()
        {
            var setup = new WizardSetup
            {
                TxtDBServer = "db01",
                DataBaseType = DataBaseType.POSTGRES,
                HostingType = HostingOptions.SelfHosting,
                TxtBaseUrl = "https://portal.example.com/decisions",
                EnableHttps = true,
                InstallStatus = InstallStatusEnum.Success,
            };
            setup.Modules.Add("Mod.A.zip");
            // GetTempFileName creates an empty file, so WriteSettings overwrites an existing file
            // rather than creating one.
            string file = Path.GetTempFileName();

            setup.WriteSettings(file);
            var loaded = WizardSetup.LoadFromFile(file);

            Assert.Equal("db01", loaded.TxtDBServer);
            Assert.Equal(DataBaseType.POSTGRES, loaded.DataBaseType);
            Assert.Equal(HostingOptions.SelfHosting, loaded.HostingType);
            Assert.Equal(new[] { "Mod.A.zip" }, loaded.Modules);
            Assert.Equal("https://portal.example.com/decisions", loaded.TxtBaseUrl);
            Assert.True(loaded.EnableHttps);
            // SavedTo must hold the path the settings were read from.
            Assert.Equal(file, loaded.SavedTo);
            // InstallStatus was Success before saving, but it must come back as None and be absent
            // from the file text, so run state is not persisted.
            Assert.Equal(InstallStatusEnum.None, loaded.InstallStatus);
            Assert.DoesNotContain("InstallStatus", File.ReadAllText(file));
            // ReadInstallerSetup must return null for a plain settings file like this one.
            Assert.Null(WizardSetup.ReadInstallerSetup(file));
        }

        [Fact]
        public void DataErrorInfo_DatabaseName()
        {
            var reserved = new WizardSetup { TxtDBDatabase = "master" };
            // The indexer takes a property name and returns its error text, or null when the value
            // is valid; IsValid must agree.
            Assert.NotNull(reserved["TxtDBDatabase"]);
            Assert.False(reserved.IsValid);

            var good = new WizardSetup { TxtDBDatabase = "Decisions" };
            Assert.Null(good["TxtDBDatabase"]);
            Assert.True(good.IsValid);
        }

        [Theory]
        [InlineData("http://localhost/decisions", "http://localhost", "decisions")]
        [InlineData("http://server:8080", "http://server:8080", "")]
        public void BaseUrl_DomainAndVirtualDirectory(string url, string domain, string virtualDirectory)
        {
            var setup = new WizardSetup { TxtBaseUrl = url };
            // The domain keeps the scheme and port; the virtual directory is the path without
            // slashes, and it is empty when there is no path, as in the 8080 row.
            Assert.Equal(domain, setup.GetDomainNameFromBaseUrl());
            Assert.Equal(virtualDirectory, setup.GetVirtualDirectoryName());
        }

        [Fact]
        public void Initialize_DefaultSourceFromInstallUrlHelper()
        {
            var setup = new WizardSetup();
            setup.Initialize();
            Assert.Equal("https://releases.installer-vendor.example/releasedversions/", setup.TxtAlternateURLSource);
            Assert.Equal(AlternateSource.Staged, setup.AlternateInstallerSource);
        }

        /// <summary>
        /// Keeps every call in order so tests can check the last status and the relative position
        /// of messages.
        /// </summary>
        private class RecordingReporter : IStatusReporter
        {
            public List<string> Messages = new List<string>();
            public List<InstallStatusEnum> Statuses = new List<InstallStatusEnum>();
            public List<float> Percentages = new List<float>();
            public void ReportMessage(string message) => Messages.Add(message);
            public void ReportStatus(InstallStatusEnum status) => Statuses.Add(status);
            public void ReportCompletedPercentage(float completedPercentage) => Percentages.Add(completedPercentage);
        }

        private static WizardSetup InstallSetup()
        {
            var setup = new WizardSetup();
            setup.Initialize();
            setup.DataBaseType = DataBaseType.POSTGRES;
            // Each setup gets a fresh, empty destination folder.
            setup.DestinationPath = Directory.CreateTempSubdirectory().FullName;
            return setup;
        }

        [Fact]
        public void Install_PackageMissingFromDirectory_ReportsError()
        {
            var setup = InstallSetup();
            setup.AlternateInstallerSource = AlternateSource.Directory;
            // Using the empty destination folder as the source guarantees that the package is
            // absent.
            setup.TxtAlternateDirectorySource = setup.DestinationPath;
            var reporter = new RecordingReporter();

            setup.Install(reporter);

            Assert.Equal(InstallStatusEnum.Error, reporter.Statuses.Last());
            Assert.Contains(reporter.Messages, m => m.Contains("Server package not found"));
        }

        [Fact]
        public async Task Install_FromUrl_DownloadsPackageWithProgressThenRunsMsi()
        {
            // Port 0 lets the OS pick a free port; it is released and then claimed by HttpListener
            // under the same number.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/release/";
            port.Stop();
            // 200000 zero bytes give a known length to compare with the downloaded file.
            byte[] package = new byte[200000];
            using var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            // Serves exactly one request. It checks that the path is the source URL plus
            // PACKAGE_FILE_NAME and sends Content-Length with the body; the last reported
            // percentage must then be 100.
            Task served = http.GetContextAsync().ContinueWith(t =>
            {
                Assert.EndsWith("/release/" + WizardSetup.PACKAGE_FILE_NAME, t.Result.Request.Url.AbsolutePath);
                t.Result.Response.ContentLength64 = package.Length;
                t.Result.Response.OutputStream.Write(package, 0, package.Length);
                t.Result.Response.Close();
            });
            var setup = InstallSetup();
            setup.AlternateInstallerSource = AlternateSource.URL;
            setup.TxtAlternateURLSource = url;
            var reporter = new RecordingReporter();

            setup.Install(reporter);
            // Awaiting rethrows any assertion that failed inside the continuation.
            await served;

            Assert.Equal(100f, reporter.Percentages.Last());
            // The package must land under TorvoTro in the temp folder, not in DestinationPath.
            Assert.Equal(package.Length, new FileInfo(Path.Combine(Path.GetTempPath(), "TorvoTro", WizardSetup.PACKAGE_FILE_NAME)).Length);
            int download = reporter.Messages.FindIndex(m => m.StartsWith("Downloading " + url));
            int msi = reporter.Messages.FindIndex(m => m.StartsWith("Installing server package"));
            // The download message must come before the MSI message, which proves the package is
            // fetched before the install step runs.
            Assert.True(download >= 0 && msi > download);
            // msiexec is not on this machine, so the install stops there with the Error status.
            Assert.Equal(InstallStatusEnum.Error, reporter.Statuses.Last());
        }
    }
}
