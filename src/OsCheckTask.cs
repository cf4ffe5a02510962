using System;

namespace PelriVik
{
    /// <summary>
    /// Passes on 64-bit Windows 7 SP1 / Server 2008 R2 (6.1) or later, the oldest Windows that
    /// runs the ASP.NET Core 3.1 runtime the server needs.
    /// </summary>
    public class OsCheckTask : CheckTask
    {
        public OsCheckTask() : base("Operating System")
        {
        }

        public override TaskStatus DoCheck()
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            {
                FailedDescription = "Windows 7 SP1, Windows Server 2008 R2 or later is required; this system is " + Environment.OSVersion.VersionString;
                return TaskStatus.Failed;
            }
            if (!Environment.Is64BitOperatingSystem)
            {
                FailedDescription = "A 64-bit operating system is required.";
                return TaskStatus.Failed;
            }
            return TaskStatus.Success;
        }
    }
}
