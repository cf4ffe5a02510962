using PelriVik.Utilities;
using System;
using Npgsql;

namespace PelriVik
{
    /// <summary>
    /// Connects to the server from the given connection string and reads its version string to
    /// judge whether it is Postgres 12 or above.
    /// </summary>
    public class PostgresDBCheckTask : CheckTask
    {
        private bool skipCheck = false;
        private string _connStr = "";
        private TaskStatus status = TaskStatus.Success;

        public PostgresDBCheckTask(string connStr, bool skipDBChecks) : base("Postgres 12 or above")
        {
            _connStr = connStr;
            skipCheck = skipDBChecks;
        }

        public override TaskStatus DoCheck()
        {
            // With checks skipped the result is a Warning, and full text search queries are turned
            // off for the rest of the install.
            if (skipCheck) 
            {
                FailedDescription = "DB Checks are being skipped.  Installer may fail.";
                DbHelper.FTSEnabled = false; //Skip Running queries for checking FTS vectors later in the install.
                return TaskStatus.Warning;
            }
            // An empty connection string fails without a description.
            if (string.IsNullOrEmpty(_connStr))
                return TaskStatus.Failed;

            TestConnectionDirectly();

            return status;
        }

        private void TestConnectionDirectly()
        {
            string sql;

            string databaseVersion = "";
            string majVersion = "";

            sql = "SELECT version();";

            var conBuilder = new NpgsqlConnectionStringBuilder(_connStr);
            // The _connStr field itself is overwritten without the database, so later calls on
            // this instance also connect without it.
            conBuilder.Database = null; //We don't need a database postgres requires a connection to a db to query server version, this doesn't do `USE DATABASE` its just how Postgres works.
            _connStr = conBuilder.ToString();//we don't need any other info from this conStr due to the checks the UI is doing.
            try
            {
                using var conn = new NpgsqlConnection(_connStr);
                conn.Open();
                using var command = new NpgsqlCommand(sql, conn);
                databaseVersion = command.ExecuteScalar().ToString();
                // Only text before the first dot is tested, e.g. "PostgreSQL 12.4 on x86_64" gives
                // "PostgreSQL 12".
                var dotIndex = databaseVersion.IndexOf('.');
                majVersion = dotIndex == -1 ? databaseVersion : databaseVersion.Substring(0, dotIndex);
                conn.Close();

                // A major part ending in a version of 12 or above counts as Success; an older or
                // unreadable version gives a Warning with the raw text.
                if (int.TryParse(majVersion.Substring(majVersion.LastIndexOf(' ') + 1), out int major) && major >= 12)
                {
                    status = TaskStatus.Success;
                }
                else
                {
                    FailedDescription = $"Cannot verify Postgres version from the value: {databaseVersion}";
                    //To avoid a failure we set the status here to just Warn, but you will need to upgrade to 12 or greater.
                    status = TaskStatus.Warning;
                }
            }
            catch (Exception exc)
            {
                // Any connection or query error fails the check and shows the exception message.
                FailedDescription = exc.Message;
                status = TaskStatus.Failed;
            }
        }

    }
}
