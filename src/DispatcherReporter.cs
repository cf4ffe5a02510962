/*
 * Forwards installer progress from a worker to a WizardSetup through a WPF Dispatcher. Each call
 * queues its update with BeginInvoke and returns at once, so the setup's message list, status and
 * percentage are changed only on the dispatcher's thread, in the order the calls were queued.
 */
using System.Windows.Threading;

namespace PelriVik
{
    public class DispatcherReporter : IStatusReporter
    {
        private Dispatcher _dispatcher;
        private WizardSetup _setup;

        public DispatcherReporter(Dispatcher dispatcher, WizardSetup setup)
        {
            _dispatcher = dispatcher;
            _setup = setup;
        }

        public void ReportMessage(string message)
        {
            Log.Current.LogDebug(message);
            // BeginInvoke does not wait, so the worker keeps going while the update is still
            // queued.
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                _setup.InstallMessage = message;
                // The list keeps every message, while InstallMessage holds only the latest one.
                _setup.InstallationMessages.Add(message);
                Log.Current.LogDebug(message);
            }));
        }

        public void ReportStatus(InstallStatusEnum status)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                _setup.InstallStatus = status;
            }));
        }

        public void ReportCompletedPercentage(float completedPercentage)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                _setup.CompletedPercentage= completedPercentage;
            }));
        }
    }
}
