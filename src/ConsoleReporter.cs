/*
 * Sends installer progress to the console for command-line runs and turns an Error status into an
 * exception, so the caller's catch can end the run.
 */
using System;

namespace PelriVik
{
    public class ConsoleReporter : IStatusReporter
    {
        public void ReportMessage(string message)
        {
            Log.Current.LogDebug(message);
            Console.WriteLine(message);
        }

        public void ReportStatus(InstallStatusEnum status)
        {
            if (status == InstallStatusEnum.Error)
                throw new Exception("Error occur, please check the logs for more information.");
        }

        public void ReportCompletedPercentage(float completedPercentage)
        {
            // Truncates, not rounds: 42.7 prints as "downloading...42%".
            Console.WriteLine("downloading..." + Math.Truncate(completedPercentage) + "%");
        }
    }
}
