using System.IO;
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
            string file = Path.GetTempFileName();

            setup.WriteSettings(file);
            var loaded = WizardSetup.LoadFromFile(file);

            Assert.Equal("db01", loaded.TxtDBServer);
            Assert.Equal(DataBaseType.POSTGRES, loaded.DataBaseType);
            Assert.Equal(HostingOptions.SelfHosting, loaded.HostingType);
            Assert.Equal(new[] { "Mod.A.zip" }, loaded.Modules);
            Assert.Equal("https://portal.example.com/decisions", loaded.TxtBaseUrl);
            Assert.True(loaded.EnableHttps);
            Assert.Equal(file, loaded.SavedTo);
            Assert.Equal(InstallStatusEnum.None, loaded.InstallStatus);
            Assert.DoesNotContain("InstallStatus", File.ReadAllText(file));
            Assert.Null(WizardSetup.ReadInstallerSetup(file));
        }

        [Fact]
        public void DataErrorInfo_DatabaseName()
        {
            var reserved = new WizardSetup { TxtDBDatabase = "master" };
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
    }
}
