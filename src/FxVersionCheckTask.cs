/*
 * Checks that the required .NET runtime is installed. On failure it turns the check's entry into a
 * download link for the ASP.NET Core Runtime.
 */
using PelriVik.Utilities;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Win32;

namespace PelriVik
{
    public class FxVersionCheckTask : CheckTask
    {
        public FxVersionCheckTask()
            : base("ASP.NET Core Version")
        {
        }

        public override TaskStatus DoCheck()
        {
            //check the FX version installed
            if (ProcessHelper.CheckRequiredDotNetRuntimeInstalled())
                return TaskStatus.Success;
            else
            {
                // The title suffix and the link are applied through Dispatcher.BeginInvoke, which
                // returns without waiting, so Failed can be returned before they take effect.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    //no version found, mark as error
                    Title = Title + " (install ASP.NET Core Runtime 3.1 to continue)";
                    IsLink = true;
                    LinkAddress = "https://dotnet.microsoft.com/download/dotnet-core/3.1";
                }));
                return TaskStatus.Failed;
            }
        }
    }
}
