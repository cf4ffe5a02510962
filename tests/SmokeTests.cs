using Xunit;
namespace PelriVik.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs()
        {
            var setup = new WizardSetup();
            setup.TxtBaseUrl = "http://localhost/decisions";
            Assert.Equal("decisions", setup.GetVirtualDirectoryName());
            Assert.Equal(TaskStatus.Success, new SystemRamCheckTask().DoCheck());
            var f = System.IO.Path.GetTempFileName();
            setup.WriteSettings(f);
            Assert.Equal("http://localhost/decisions", WizardSetup.LoadFromFile(f).TxtBaseUrl);
            Assert.Null(WizardSetup.ReadInstallerSetup(f));
        }
    }
}
