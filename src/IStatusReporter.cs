namespace PelriVik
{
    /// <summary>
    /// Receives the progress of an install or uninstall: ConsoleReporter prints it and
    /// DispatcherReporter hands it to the wizard's UI thread.
    /// </summary>
    public interface IStatusReporter
    {
        void ReportMessage(string message);
        void ReportStatus(InstallStatusEnum status);
        void ReportCompletedPercentage(float completedPercentage);
    }
}
