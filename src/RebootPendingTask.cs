/*
 * Three registry markers are read, and any one of them counts as a pending restart. The result is
 * a Warning rather than a failure, so the install can still go on. IsRebootPending is static, so
 * it can be asked without creating a task.
 */
using Microsoft.Win32;

namespace PelriVik
{
    /// <summary>
    /// Warns when Windows waits for a restart: servicing or Windows Update asked for one, or files
    /// are queued to be renamed at the next start.
    /// </summary>
    public class RebootPendingTask : CheckTask
    {
        public RebootPendingTask() : base("System Reboot Pending")
        {
        }

        public static bool IsRebootPending()
        {
            // The 64-bit view is opened explicitly, so a 32-bit process does not read the
            // redirected keys.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // The first two markers count just by the key existing; nothing inside them is
                // read.
                using (RegistryKey servicing = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                    if (servicing != null)
                        return true;
                using (RegistryKey update = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                    if (update != null)
                        return true;
                // A missing Session Manager key gives false through the null check. Only the
                // presence of the value matters, not its contents.
                using (RegistryKey session = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                    return session?.GetValue("PendingFileRenameOperations") != null;
            }
        }

        public override TaskStatus DoCheck()
        {
            if (IsRebootPending())
            {
                FailedDescription = "A system reboot is pending, this is known to cause errors when installing to IIS. Please reboot the system before installing.";
                return TaskStatus.Warning;
            }
            return TaskStatus.Success;
        }
    }
}
