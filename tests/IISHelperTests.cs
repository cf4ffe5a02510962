using System;
using System.IO;
using Microsoft.Web.Administration;
using PelriVik.Utilities;
using Xunit;

namespace PelriVik.Tests
{
    // All IIS tests stay in this class: the stub's config path is a process-wide variable.
    public class IISHelperTests : IDisposable
    {
        private const string Site = "Default Web Site";
        private readonly string config = Path.Combine(Path.GetTempPath(), "applicationHost." + Guid.NewGuid().ToString("N") + ".config");

        public IISHelperTests()
        {
            File.WriteAllText(config, "<configuration><system.applicationHost><applicationPools>"
                + "<add name=\"Classic\" managedRuntimeVersion=\"v4.0\"/><add name=\"Decisions\" managedRuntimeVersion=\"\"/></applicationPools><sites>"
                + "<site name=\"" + Site + "\" id=\"1\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"/tmp/x\"/></application></site>"
                + "</sites></system.applicationHost></configuration>");
            Environment.SetEnvironmentVariable(ServerManager.ConfigPathVariable, config);
        }

        public void Dispose() => File.Delete(config);

        [Fact]
        public void VirtualDirectory_CreateThenDelete()
        {
            IISHelper.CreateIISVirtualDirectory("/tmp/server", "decisions", Site, "Decisions");
            Assert.True(IISHelper.ApplicationHostedInIIS(Site, "decisions"));

            IISHelper.DeleteIISVirtualDirectory("/decisions", Site);
            Assert.False(IISHelper.ApplicationHostedInIIS(Site, "decisions"));
        }

        [Fact]
        public void GetIISSites_ListsSite()
        {
            Assert.Equal(new[] { Site }, IISHelper.GetIISSites());
        }

        // CreateApplicationPool itself cannot run here: it names WinForms' MessageBox, which the
        // Linux test host cannot load. The pools it makes (No Managed Code) are the ones listed.
        [Fact]
        public void GetIISApplicationPools_ListsNoManagedCodePoolsOnly()
        {
            Assert.Equal(new[] { "Decisions" }, IISHelper.GetIISApplicationPools());
        }
    }
}
