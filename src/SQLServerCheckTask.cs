/*
 * The order is the skip flag first, then the empty connection string, then the live query. The
 * check also records in DbHelper.FTSEnabled whether full text search is available, both on the
 * skip path and after the server answers. A failed logon, connection string parse, connection or
 * query becomes Failed, with the exception's message as FailedDescription.
 */
using PelriVik.Utilities;
using System;
using System.Data.SqlClient;
using System.Security.Principal;

namespace PelriVik
{
    /// <summary>
    /// Connects to SQL Server and checks its version (2012, major 11, or later) and whether full
    /// text search is installed. With integrated security and a service account given, the
    /// connection is made as that account, which is the one the server will connect as.
    /// </summary>
    public class SQLServerCheckTask : CheckTask
    {
        private const int MINIMUM_MAJOR_VERSION = 11;
        private string connectionString;
        private string serviceAccountUsername;
        private string serviceAccountPassword;
        private bool skipCheck;

        public SQLServerCheckTask(string connStr, string serviceAccountUsername, string serviceAccountPassword, bool skipDBChecks) : base("SQL Server 2012 or above")
        {
            connectionString = connStr;
            this.serviceAccountUsername = serviceAccountUsername;
            this.serviceAccountPassword = serviceAccountPassword;
            skipCheck = skipDBChecks;
        }

        public override TaskStatus DoCheck()
        {
            if (skipCheck)
            {
                // Nothing is learned about the server when the checks are skipped, so full text
                // search is treated as absent.
                FailedDescription = "DB Checks are being skipped.  Installer may fail.";
                DbHelper.FTSEnabled = false;
                return TaskStatus.Warning;
            }
            if (string.IsNullOrEmpty(connectionString))
            {
                FailedDescription = "The database connection is not set.";
                return TaskStatus.Failed;
            }
            try
            {
                // Impersonation happens only with both integrated security and a service account
                // name. With a SQL login, the credentials in the connection string are used by the
                // current process.
                if (new SqlConnectionStringBuilder(connectionString).IntegratedSecurity && !string.IsNullOrEmpty(serviceAccountUsername))
                {
                    // The stored password is decrypted only for the logon. The token is disposed
                    // after RunImpersonated returns, because the return sits inside the using
                    // block.
                    using (var token = ServiceHelper.LogonAccount(serviceAccountUsername, SettingsHelper.DecryptedString(serviceAccountPassword)))
                        return WindowsIdentity.RunImpersonated(token, CheckServer);
                }
                return CheckServer();
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex, "SQL Server check failed");
                FailedDescription = ex.Message;
                return TaskStatus.Failed;
            }
        }

        private TaskStatus CheckServer()
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                // Both values are cast so the reader always sees nvarchar and int.
                // FULLTEXTSERVICEPROPERTY can give NULL, which is read below as not installed.
                cmd.CommandText = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), CAST(FULLTEXTSERVICEPROPERTY('IsFullTextInstalled') AS int)";
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    string version = reader.GetString(0);
                    // The flag is set before the version test, so it matches the server even when
                    // the version fails.
                    DbHelper.FTSEnabled = !reader.IsDBNull(1) && reader.GetInt32(1) == 1;
                    // Only the major part is compared. For example, "15.0.2000.5" gives 15 and
                    // passes, while "10.50.1600.1" gives 10 and fails.
                    if (int.Parse(version.Split('.')[0]) < MINIMUM_MAJOR_VERSION)
                    {
                        FailedDescription = $"SQL Server {version} is not supported; SQL Server 2012 or later is required.";
                        return TaskStatus.Failed;
                    }
                }
            }
            // A version failure has already returned, so this warning is given only for supported
            // servers.
            if (!DbHelper.FTSEnabled)
            {
                FailedDescription = "Full text search is not installed on this SQL Server.";
                return TaskStatus.Warning;
            }
            return TaskStatus.Success;
        }
    }
}
