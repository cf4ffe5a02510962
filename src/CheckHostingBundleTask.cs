/*
 * Reports whether the ASP.NET Core Hosting Bundle is present. On failure it turns the check's
 * entry into a download link with a hint added to the title.
 */
using PelriVik.Utilities;
using System.Windows.Threading;
using System.Threading;

namespace PelriVik
{
    public class CheckHostingBundleTask : CheckTask
    {
        public CheckHostingBundleTask()
            : base("Asp.net Core Hosting Bundle")
        {
        }

        public override TaskStatus DoCheck()
        {
            //check the FX hosting bundle installed
            if (ProcessHelper.CheckAspNetCoreHostingBundleIsPresent())
                return TaskStatus.Success;
            else
            {
                // BeginInvoke queues the Title, IsLink and LinkAddress changes on the Dispatcher
                // and returns without waiting. Failed may therefore reach the caller before these
                // changes apply.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    //no version found, mark as error
                    Title = Title + " (install ASP.NET Core Hosting Bundle 3.1 to continue)";
                    IsLink = true;
                    LinkAddress = "https://dotnet.microsoft.com/download/dotnet-core/3.1";
                }));
                return TaskStatus.Failed;
            }
        }
    }
}
