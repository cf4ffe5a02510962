using System;
using System.Data.SqlClient;

namespace PelriVik
{
    /// <summary>
    /// Fails when the target database holds accounts but has no module_installation table, the
    /// layout of a 6.x database, which must be upgraded before 7.x is installed over it.
    /// </summary>
    public class Upgrade6xTask : CheckTask
    {
        private string connectionString;
        private string databaseName;

        public Upgrade6xTask(string connString, string dbName) : base("Upgrade From 6.x")
        {
            connectionString = connString;
            databaseName = dbName;
        }

        public override TaskStatus DoCheck()
        {
            try
            {
                // Like MultiTenancyCheck, only a custom connection string is looked at; a string
                // that is not SQL Server's, or a database that cannot be read, passes.
                if (string.IsNullOrWhiteSpace(connectionString))
                    return TaskStatus.Success;
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                if (!string.IsNullOrEmpty(databaseName))
                    builder.InitialCatalog = databaseName;
                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    conn.Open();
                    cmd.CommandText = "select (select count(*) from information_schema.tables where table_name = 'entity_account'), (select count(*) from information_schema.tables where table_name = 'module_installation')";
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read() && reader.GetInt32(0) > 0 && reader.GetInt32(1) == 0)
                        {
                            FailedDescription = "This database was created by a 6.x version. Please upgrade it to 7.x before installing, or contact support for help upgrading.";
                            return TaskStatus.Failed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex, "Error while checking the database for a 6.x installation.");
            }
            return TaskStatus.Success;
        }
    }
}
