/*
 * Fails the install check when IIS already hosts an application under the given site and virtual
 * directory name, and asks the user to recheck PortalBaseUrl.
 */
using PelriVik.Utilities;

namespace PelriVik
{
    public class CheckApplicationExistOnIIS : CheckTask
    {
        private string siteName;
        private string virtualDirectoryName;
        public CheckApplicationExistOnIIS(string siteName, string virtualDirectoryName) : base("Check Existing IIS Applications")
        {
            this.siteName = siteName;
            this.virtualDirectoryName = virtualDirectoryName;
        }

        public override TaskStatus DoCheck()
        {
            try
            {
                // A true result means the name is already taken, which counts as a failure. Any
                // exception from the lookup is logged and reported as Failed with a generic
                // description, so the check never throws to its caller.
                bool result = IISHelper.ApplicationHostedInIIS(siteName, virtualDirectoryName);
                if (result)
                {
                    FailedDescription = "Application with name " + virtualDirectoryName + " is already present on IIS. Please check PortalBaseUrl again";
                    return TaskStatus.Failed;
                }

                return TaskStatus.Success;
            }
            catch (System.Exception e)
            {
                Log.Current.LogError(e, "Error occur while checking applications on IIS");
                FailedDescription = "Error occur while checking applications on IIS";
                return TaskStatus.Failed;
            }
        }
    }
}
