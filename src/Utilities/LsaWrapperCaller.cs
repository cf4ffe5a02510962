/*
 * Grants a privilege to an account through an LsaWrapper disposed right after the call.
 */
namespace PelriVik.Utilities
{
  public static class LsaWrapperCaller
  {
    public static void AddPrivileges(string account, string privilege)
    {
      using (LsaWrapper lsaWrapper = new LsaWrapper())
      {
        lsaWrapper.AddPrivileges(account, privilege);
      }
    }
  }
}
