/*
 * Fails the check when an existing database already has rows in instance_data, which the message
 * treats as multi-tenant data. In every other case it reports success, including an empty
 * connection string, no existing database, or any error. DoCheck reads the connection string and
 * flag captured by the constructor.
 */
using System;
using System.Data.SqlClient;
namespace PelriVik
{
    public class MultiTenancyCheck : CheckTask
    {
        string connectionString;
        bool hasDatabaseAlreadyExists;
        public MultiTenancyCheck(string connString, bool hasDatabasePresent) : base("Multi Tenancy Check")
        {
            connectionString = connString;
            hasDatabaseAlreadyExists = hasDatabasePresent;
        }

        public override TaskStatus DoCheck()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(connectionString) == false && hasDatabaseAlreadyExists == true)
                {
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = conn.CreateCommand())
                        {
                            conn.Open();
                            cmd.CommandText = "Select count(*) from instance_data";
                            // COUNT(*) comes back as an int, so the cast matches; a count of 0
                            // falls through to Success.
                            int count = (int)cmd.ExecuteScalar();
                            if (count > 0)
                            {
                                FailedDescription = "This database has Multi Tenant data and Multi Tenant is NOT supported in 7.x.  Please contact support for help upgrading.";
                                return TaskStatus.Failed;
                            }
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so an unreachable server or missing table
                // still ends in Success.
                Log.Current.LogError(ex, "Getting Error While Checking Existing Installed Decisions Version Server Type.");

            }
            return TaskStatus.Success;

        }




    }
}
