/*
 * Checks that the HTTP and HTTPS ports chosen for the site are not already held by a listening TCP
 * socket. A port is tested only when it is both enabled and marked as changed, so an unchanged
 * port is never probed and counts as free. Each busy port adds one line to FailedDescription and
 * makes the result Failed.
 */
using PelriVik.Model;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace PelriVik
{
    public class CheckPortIsOpen : CheckTask
    {
        private PortInfo portInfo;

        public CheckPortIsOpen(PortInfo portInfo) : base("Check Port Is Available")
        {
            this.portInfo = portInfo;
        }

        public override TaskStatus DoCheck()
        {
            bool httpPortRes= false;
            bool httpsPortRes=false;

            // A null PortInfo fails at once and leaves FailedDescription untouched.
            if(portInfo!=null)
            {
               TaskStatus status = TaskStatus.Success;

                if (portInfo.EnableHttp && portInfo.ChangedHttpPort)
                    httpPortRes = PortInUse(portInfo.HttpPort);

                if (portInfo.EnableHttps && portInfo.ChangedHttpsPort)
                    httpsPortRes = PortInUse(portInfo.HttpsPort);

                StringBuilder sb = new StringBuilder();

                // Example: with EnableHttp and ChangedHttpPort both true and something listening
                // on HttpPort 8080, http becomes true and the description gets an 8080 line. If
                // HTTPS is disabled, its flag stays false whatever its port.
                bool http = portInfo.EnableHttp && httpPortRes;
                bool https = portInfo.EnableHttps && httpsPortRes;

                if (http || https)
                {
                    if (http)
                    {
                        sb.AppendLine(string.Format("HttpPort {0} is being use by some other process.", portInfo.HttpPort));
                        status = TaskStatus.Failed;
                    }

                    if (https)
                    {
                        sb.AppendLine(string.Format("HttpsPort {0} is being use by some other process.", portInfo.HttpsPort));
                        status = TaskStatus.Failed;
                    }

                    FailedDescription = sb.ToString();
                }

                return status;
            }
            else
            {
                return TaskStatus.Failed;
            }
        }

        private bool PortInUse(int port)
        {
            // Evaluate current system tcp listeners. This is the same information provided
            // by the netstat command line application, just in .Net strongly-typed object
            // form.  We will look through the list and report whether the port is
            // already occupied.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();

            // The match is on port number alone, so a listener bound to any local address,
            // loopback included, counts as in use.
            return ipEndPoints.Any(t => t.Port == port);
        }
    }
}
