/*
 * Holds the registry key path, under the 32-bit registry view, for .NET Core update entries.
 */
namespace PelriVik
{
    public class Constants
    {
        public const string ASP_NET_CORE_HOSTING_BUNDLE_KEY = @"SOFTWARE\WOW6432Node\Microsoft\Updates\.NET Core";
    }
}
