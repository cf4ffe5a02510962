/*
 * Tests the install checks against real local sockets. A port check fails and names the port when
 * a changed port is already in use, and fails with no port information. A reachability check
 * succeeds against a local HTTP listener and fails on malformed URLs with a message naming Portal
 * Base URL. An exception thrown inside a check started with BeginCheck ends as a Failed status
 * carrying the exception's message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using PelriVik.Model;
using Xunit;

namespace PelriVik.Tests
{
    public class CheckTaskTests
    {
        [Fact]
        public void CheckPortIsOpen_ChangedPortInUse_Fails()
        {
            // Port 0 lets the OS pick a free port, so the port is surely held while the check
            // runs.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var check = new CheckPortIsOpen(new PortInfo(true, port, false, 0) { ChangedHttpPort = true });
                Assert.Equal(TaskStatus.Failed, check.DoCheck());
                Assert.Contains(port.ToString(), check.FailedDescription);

                // Without ChangedHttpPort set, the same occupied port yields Success.
                var unchanged = new CheckPortIsOpen(new PortInfo(true, port, true, port));
                Assert.Equal(TaskStatus.Success, unchanged.DoCheck());
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void CheckPortIsOpen_NoPortInfo_Fails()
        {
            Assert.Equal(TaskStatus.Failed, new CheckPortIsOpen(null).DoCheck());
        }

        [Fact]
        public void CheckDomainIsReachable_LocalListener_Succeeds()
        {
            // A free port is taken and released at once so that HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/";
            using var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            // Closing the response of the first request gives the check a reply.
            http.GetContextAsync().ContinueWith(t => t.Result.Response.Close());

            Assert.Equal(TaskStatus.Success, new CheckDomainIsReachable(url).DoCheck());
        }

        [Theory]
        [InlineData("")]
        [InlineData("http//no scheme")]
        public void CheckDomainIsReachable_BadUrl_Fails(string url)
        {
            var check = new CheckDomainIsReachable(url);
            Assert.Equal(TaskStatus.Failed, check.DoCheck());
            Assert.Contains("Portal Base URL", check.FailedDescription);
        }

        [Fact]
        public void SystemRamCheck_Succeeds()
        {
            Assert.Equal(TaskStatus.Success, new SystemRamCheckTask().DoCheck());
        }

        private class ThrowingCheck : CheckTask
        {
            public ThrowingCheck() : base("Throwing check") { }
            public override TaskStatus DoCheck() => throw new InvalidOperationException("boom");
        }

        [Fact]
        public void BeginCheck_AnExceptionFailsTheCheckWithItsMessage()
        {
            var check = new ThrowingCheck();
            check.BeginCheck();
            // Polls for up to 5000 ms until the status leaves Running, so the asserts don't race
            // the check.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => check.Status != TaskStatus.Running, 5000));
            Assert.Equal(TaskStatus.Failed, check.Status);
            Assert.Equal("boom", check.FailedDescription);
        }
    }
}
