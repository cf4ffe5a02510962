/*
 * Checks the portal base URL before install. It rejects empty or non-absolute values, then sends
 * one web request and fails unless a response comes back.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace PelriVik
{
    public class CheckDomainIsReachable : CheckTask
    {

        private string domainUrl;
        public CheckDomainIsReachable(string url) : base("Check Domain Is Reachable")
        {
            domainUrl = url;
        }

        public override TaskStatus DoCheck()
        {
            if (String.IsNullOrEmpty(domainUrl))
            {
                FailedDescription = "Domain name should not be empty. Please check Portal Base URL";
                return TaskStatus.Failed;
            }
            try
            {
                // Only absolute URIs pass. A bare host such as "portal.local" with no scheme fails
                // here, before any network call.
                if (!Uri.IsWellFormedUriString(domainUrl, UriKind.Absolute))
                {
                    FailedDescription = "Invalid URL " + domainUrl + ". Please check Portal Base URL";
                    return TaskStatus.Failed;
                }
               
                // GetResponse throws for an unreachable host, and for HTTP requests also for error
                // statuses such as 404, so those cases land in the catch. The response is disposed
                // at once because only reachability matters.
                WebRequest request = WebRequest.Create(domainUrl);    
                using WebResponse checkResponse = request.GetResponse();
            }
            catch (Exception e)
            {
                Log.Current.LogError(e, "Error occur while checking domain url " + domainUrl);
                FailedDescription = "Domain url " + domainUrl + " is not reachable, please see installer logs for more information";
                return TaskStatus.Failed;
            }
            return TaskStatus.Success;
        }
    }
}
