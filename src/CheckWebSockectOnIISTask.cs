/*
 * Reads the IIS WebSockets component flag from the registry and returns Warning when it is missing
 * or below one, and Success otherwise.
 */
using Microsoft.Win32;
using System.Threading;

namespace PelriVik
{
    public class CheckWebSockectOnIISTask : CheckTask
    {
        public CheckWebSockectOnIISTask() : base("Web Socket Protocol")
        {

        }

        public override TaskStatus DoCheck()
        {
            // Registry.GetValue returns null both when the key is absent and, through the supplied
            // default, when the value name is missing.
            var webSocketsFlag = Registry.GetValue(RegistryProperties.ComponentsKeyName,
            "WebSockets", null);
            // A missing or zero registry value is treated as disabled, so the check warns rather
            // than fails.
            if (webSocketsFlag == null || (int)webSocketsFlag < 1) 
            {
                // BeginInvoke queues the title and link changes on the UI dispatcher, so DoCheck
                // can return Warning before they appear.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (ThreadStart)delegate {
                    Title += " Is Disabled";
                    IsLink = true;
                    LinkAddress = "https://docs.microsoft.com/en-us/iis/get-started/whats-new-in-iis-8/iis-80-websocket-protocol-support#step-by-step-instructions";
                });
                FailedDescription = "Web Socket Protocol";
                return TaskStatus.Warning;
            }
            return TaskStatus.Success;
        }
    }
}
