using System.Security.Principal;

namespace PelriVik
{
    /// <summary>
    /// Fails unless the given identity, or the user running the installer when it is null, is in
    /// the local Administrators role.
    /// </summary>
    public class AdministratorRoleCheckTask : CheckTask
    {
        private WindowsIdentity identity;

        public AdministratorRoleCheckTask(WindowsIdentity identity) : base("Administrator Role")
        {
            this.identity = identity;
        }

        public override TaskStatus DoCheck()
        {
            WindowsPrincipal principal = new WindowsPrincipal(identity ?? WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                FailedDescription = "The installer must be run as an administrator.";
                return TaskStatus.Failed;
            }
            return TaskStatus.Success;
        }
    }
}
