/*
 * Builds SQL Server connection strings and connections from the wizard setup, and uses them to
 * test connectivity, validate database names, create and drop the target database, detect existing
 * data and installed modules, and check the registry for local SQL Server installs. Most
 * operations branch on setup.DataBaseType: POSTGRES goes to NpgsqlConnection or
 * PostgresDBCheckTask, and the other types go to SqlConnection. Server-level work such as create,
 * drop and the existence check connects with includeDatabase false, while reading tables inside
 * the database uses true. Create and drop failures are logged and rethrown wrapped, whereas the
 * data and module probes log and fall back to false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using Npgsql;
using System.Data.Common;

namespace PelriVik.Utilities
{
    static class DbHelper
    {
        /// <summary>
        /// Registry path read by CheckSQL2012SQLLocalDBExists under the 64-bit HKLM view; only the
        /// key's presence is tested.
        /// </summary>
        public const string SQLServerLocalDBKey = @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions\11.0";

        #region Common

        /// <summary>
        /// Delegates to the SQL Server builder whatever the DataBaseType, so GetPostgresConnection
        /// also receives this string.
        /// </summary>
        public static string GetDBConnectionString(this WizardSetup setup, bool includeDatabase)
        {
            return setup.GetMSSQLDBConnectionString(includeDatabase);
        }

        private static string GetMSSQLDBConnectionString(this WizardSetup setup, bool includeDatabase)
        {
            // A non-empty custom string is returned as is, so includeDatabase has no effect on it
            // and server or database fields are not checked.
            if (setup.SQLConnectionType == MSSQLConnectionType.Custom && !String.IsNullOrEmpty(setup.CustomConnectionString))
                return setup.CustomConnectionString;

            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
            // Both server and database must be set even when includeDatabase is false, because an
            // empty result tells callers that setup is incomplete.
            if (String.IsNullOrEmpty(setup.TxtDBServer) || String.IsNullOrEmpty(setup.TxtDBDatabase))
                return String.Empty;
            connectionStringBuilder.DataSource = setup.TxtDBServer;
            // With includeDatabase false no InitialCatalog is set, so the session opens in the
            // login's default database, which server-level statements like CREATE and DROP
            // DATABASE need.
            if(includeDatabase)
                connectionStringBuilder.InitialCatalog = setup.TxtDBDatabase;
            connectionStringBuilder.IntegratedSecurity = setup.MsSQLAuthentication == MSSQLAuthentication.WindowsIntegratedSecurity;
            // User ID and password are only written for SQL authentication; with integrated
            // security the Windows identity is used and these fields stay unset.
            if (!connectionStringBuilder.IntegratedSecurity)
            {
                connectionStringBuilder.Password = setup.TxtDBPassword;
                connectionStringBuilder.UserID = setup.TxtUserID;
            }
            return connectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// Test to see if we need to show the encryption key page, use secure keys if updateing, or a new database is being installed
        /// </summary>
        /// <param name="setup"></param>
        /// <returns></returns>
        internal static bool ShowEncryptionKeyPage(WizardSetup setup)
        {
            // Checks run in order: a key file in the server path means keys exist and the page is
            // hidden; backup key copies mean the page is shown; otherwise the page appears only if
            // the database already holds accounts.
            string path = WizardSetup.GetDecisionsServerPath();
            if (!string.IsNullOrEmpty(path))
            {
                //check backups folder
                var backupLocation = Path.Combine(path, "..", "installbackup");
                // check if the key file exists in the decisions server path
                if (File.Exists(Path.Combine(path, EncryptionKeys.ENCRYPTION_KEYS_FILE_NAME)))
                {
                    return false;
                }
                if (Directory.Exists(backupLocation))
                {
                    var info = new DirectoryInfo(backupLocation);
                    // The pattern matches any file named keys.dat followed by a dot and a suffix,
                    // for example keys.dat.1, and one match is enough.
                    if (info.GetFiles("keys.dat.*").Count() != 0)
                        return true;
                }
            }
            if (setup != null)
            {
                // logError is false here, so an unreachable or empty database quietly yields false
                // and the page stays hidden.
                if (TestDatabaseAlreadyExists(setup, false))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A failed check throws with its description; a warning throws a WarningException.
        /// </summary>
        public static void TestDBConnection(this WizardSetup setup)
        {
            if (setup.DataBaseType == DataBaseType.POSTGRES)
            {
                PostgresDBCheckTask dbChecker =
                new PostgresDBCheckTask(setup.PostgresConnectionString, false);
                var status = dbChecker.DoCheck();
                if (status == TaskStatus.Failed)
                    throw new Exception(dbChecker.FailedDescription ?? dbChecker.Title);
                if (status == TaskStatus.Warning)
                    throw new WarningException(dbChecker.FailedDescription);
            }
            else
            {
                // The connection is built without a database; for MSSQL it is never opened here,
                // and only its connection string is handed to the check task along with the
                // service account credentials.
                IDbConnection con = setup.GetMSSQLConnection(false);

                if (setup.DataBaseType == DataBaseType.MSSQL)
                {
                    var dbChecker = new SQLServerCheckTask(con.ConnectionString, setup.TxtServiceAccountUsername, setup.TxtServiceAccountPassword, setup.SkipDatabaseConnectionTesting);
                    var status = dbChecker.DoCheck();
                    if (status == TaskStatus.Failed)
                    {
                        // Unlike the Postgres branch, a failed SQL Server check reports only the
                        // task Title.
                        throw new Exception(dbChecker.Title);
                    }
                    if (status == TaskStatus.Warning)
                    {
                        throw new WarningException(dbChecker.FailedDescription);
                    }
                }
                else
                {
                    // open and close the connection
                    con.Open();
                    // For types other than POSTGRES and MSSQL, opening the connection is the whole
                    // test, since Open throws when the server cannot be reached or the login
                    // fails.
                    con.Close();
                }
            }
        }

        public static string GetDBValidation(string dbName)
        {
            // Returns null when the name is usable and an error message otherwise; callers treat
            // any non-empty result as failure.
            if (string.IsNullOrEmpty(dbName))
                return "DataBase Name is not specified";
            // Matching uses the array's default string equality, so only the exact lowercase names
            // in SYSTEM_DATA_BASES_NAMES are rejected.
            if (SYSTEM_DATA_BASES_NAMES.Contains(dbName))
                return "\"" + dbName + "\" is a System Reserved Database Name and cannot be used";
            return null;
        }

        public static string GetConnectionStringValidation(string connectionString, WizardSetup setup)
        {
            string dbName;
            // The database name is read with the builder that matches the database type; either
            // constructor throws on a malformed connection string before validation runs.
            if (setup.DataBaseType == DataBaseType.POSTGRES)
            {
                var builder = new NpgsqlConnectionStringBuilder(connectionString);
                dbName = builder.Database;
            }
            else
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                dbName = builder.InitialCatalog;
            }
            return GetDBValidation(dbName);
        }

        public static void ValidateConnectionString(string connectionString, WizardSetup setup)
        {
            // Turns the validation message into an exception whose text is the message itself.
            string error = GetConnectionStringValidation(connectionString, setup);
            if (!string.IsNullOrEmpty(error))
                throw new Exception(error);
        }

        #endregion

        #region Connection

        /// <summary>
        /// Picks the connection class from DataBaseType; the caller owns the returned connection
        /// and must open and dispose it.
        /// </summary>
        private static IDbConnection GetDBConnection(this WizardSetup setup, bool includeDatabase)
        {
            if (setup.DataBaseType == DataBaseType.POSTGRES)
            {
                return setup.GetPostgresConnection(includeDatabase);
            }
            else
            {
                return setup.GetMSSQLConnection(includeDatabase);
            }
        }

        private static IDbConnection GetPostgresConnection(this WizardSetup setup, bool includeDatabase)
        {
            return new NpgsqlConnection(setup.GetDBConnectionString(includeDatabase));
        }

        private static IDbConnection GetMSSQLConnection(this WizardSetup setup, bool includeDatabase)
        {
            return new SqlConnection(setup.GetDBConnectionString(includeDatabase));
        }

		// Check if the full Text search is enabled for SQL server
		public static bool FTSEnabled { get; set; }

		internal static bool CheckFTSEnabled()
		{
			return FTSEnabled;
		}
		#endregion

		private static void AddDatabaseNameParameter(IDbCommand cmd, string databaseName)
		{
			var dbNameParameter = cmd.CreateParameter();
			dbNameParameter.ParameterName = "@DatabaseName";
			dbNameParameter.Value = (object)databaseName ?? DBNull.Value;
			cmd.Parameters.Add(dbNameParameter);
		}

		public static void CreateDecisionsDatabase(this WizardSetup setup)
        {
			try
            {
                // Server-level connection with no InitialCatalog, since the target database may
                // not exist yet.
                using var con = setup.GetDBConnection(false);
                con.Open();
                var cmd = con.CreateCommand();

                // This is done if you are trying to create a database in SQLServer that already exists
                // This kills all other connections that have the database open so we can complete the 
                // restoration of the dbbackup file.
                if (setup.DataBaseType == DataBaseType.MSSQL || setup.DataBaseType == DataBaseType.AZURE)
                {
                    AddDatabaseNameParameter(cmd, setup.TxtDBDatabase);
                    try
                    {
                        // Concatenates one Kill statement for each session attached to the target
                        // database except this one, then runs the batch dynamically; a failure is
                        // only logged and creation still goes ahead.
                        cmd.CommandText = "DECLARE @SQL varchar(max) SET @SQL = '' SELECT @SQL = @SQL + 'Kill ' + Convert(varchar, SPId) + ';' FROM MASTER..SysProcesses WHERE DBId = DB_ID(@DatabaseName) AND SPId <> @@SPId; EXEC(@SQL)";
                        if (con.State == ConnectionState.Closed) { con.Open(); }
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        Log.Current.LogError(e, "Error occurred during closing all connections to the database" + setup.TxtDBDatabase);
                    }
                    // The CREATE statements below take no parameters, so the name parameter is
                    // removed before the command text changes.
                    cmd.Parameters.Clear();
                } 

                // The name is quoted as an identifier: MSSQL doubles embedded double quotes, Azure
                // wraps it in brackets and doubles closing brackets, so a]b becomes [a]]b]; the
                // last branch inserts the name unquoted.
                if(setup.DataBaseType == DataBaseType.MSSQL)
                    cmd.CommandText = string.Format("create database \"{0}\" COLLATE SQL_Latin1_General_CP1_CI_AS", setup.TxtDBDatabase?.Replace("\"", "\"\""));
                else if (setup.DataBaseType == DataBaseType.AZURE)
                    cmd.CommandText = string.Format("create database [{0}] ", setup.TxtDBDatabase?.Replace("]", "]]"));
                else
                    cmd.CommandText = string.Format("CREATE DATABASE IF NOT EXISTS {0} COLLATE latin1_general_ci", setup.TxtDBDatabase);

                cmd.Connection = con;
                if (con.State == ConnectionState.Closed) { con.Open(); }
                cmd.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex, "Error occurred during database creation");

                // Logs first, then rethrows a generic message with the original exception kept as
                // the inner exception.
                throw new Exception("Unable to create the Decisions Database",ex);
            }
        }

        /// <summary>
        /// Whether SQL Server already has the setup's database; connects without a database.
        /// </summary>
        public static bool DatabaseExists(this WizardSetup setup)
        {
            // Runs at server level and returns true when sys.databases holds at least one row with
            // the exact name; connection or query errors are not caught.
            using (var con = setup.GetDBConnection(false))
            {
                con.Open();
                var cmd = con.CreateCommand();
                AddDatabaseNameParameter(cmd, setup.TxtDBDatabase);
                cmd.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @DatabaseName";
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Tests if there seem to be data in the db 
        /// (based on if the db has a account already)
        /// </summary>
        /// <returns></returns>
        public static bool TestDatabaseAlreadyExists(WizardSetup setup, bool logError = true)
        {
            bool hasData = false;
            // With connection testing skipped, the method returns false without contacting the
            // server.
            if (!setup.SkipDatabaseConnectionTesting)
            {
                IDbConnection con = null;
                try
                {
                    // will throw if cannot connect
                     con = setup.GetDBConnection(true);
                    if (con.State == ConnectionState.Closed)
                        con.Open();
                    var cmd = con.CreateCommand();
                    cmd.CommandText = string.Format("select * from entity_account");
                    var reader = cmd.ExecuteReader();
                    // Reading a single row is enough to set hasData, so the loop stops after the
                    // first row, and an empty table leaves the result false.
                    while (reader.Read()) {
                        string found = reader["account_id"] as string;
                        hasData = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    if(logError)
                        Log.Current.LogError(ex,"Error occurred while reading list of accounts in DB to try to test if db is already present" + setup.TxtDBDatabase);
                }
                finally
                {
                    if (con != null)
                    {
                        // Closes whether the query succeeded or not; con is null only if building
                        // the connection threw.
                        con.Close();
                    }
                }
            }
            return hasData;
        }


        public static void DropDecisionsDatabase(this WizardSetup setup)
        {
            try
            {
                // Like creation, drop connects at server level because the target database cannot
                // be dropped from a session that is using it.
                using var con = setup.GetDBConnection(false);
                con.Open();
                var cmd = con.CreateCommand();
                // This is done if you are trying to create a database in SQLServer that already exists
                // This kills all other connections that have the database open so we can complete the 
                // restoration of the dbbackup file.
                if (setup.DataBaseType == DataBaseType.MSSQL || setup.DataBaseType == DataBaseType.AZURE)
                {
                    // Unlike creation, the parameter stays on the command, because the MSSQL drop
                    // text below checks DB_ID(@DatabaseName).
                    AddDatabaseNameParameter(cmd, setup.TxtDBDatabase);
                    try
                    {
                        cmd.CommandText = "DECLARE @SQL varchar(max) SET @SQL = '' SELECT @SQL = @SQL + 'Kill ' + Convert(varchar, SPId) + ';' FROM MASTER..SysProcesses WHERE DBId = DB_ID(@DatabaseName) AND SPId <> @@SPId; EXEC(@SQL)";
                        if (con.State == ConnectionState.Closed) { con.Open(); }
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        Log.Current.LogError(e, "Error occurred during closing all connections to the database" + setup.TxtDBDatabase);
                    }
                }
                
                if(setup.DataBaseType == DataBaseType.MSSQL || setup.DataBaseType == DataBaseType.AZURE)
                    cmd.CommandText = "USE master IF DB_ID(@DatabaseName) IS NOT NULL DROP DATABASE [" + setup.TxtDBDatabase?.Replace("]", "]]") + "]";
                else 
                    cmd.CommandText = "DROP DATABASE IF EXISTS [" + setup.TxtDBDatabase?.Replace("]", "]]") + "]";

                
                cmd.Connection = con;
                if (con.State == ConnectionState.Closed) { con.Open(); }
                cmd.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex, "Error occurred during database deletion");

                // Logs the failure, then wraps it with the original as the inner exception.
                throw new Exception("Unable to Drop the Decisions Database", ex);
            }
        }

        public static bool CheckSQL2012Exists()
        {
            // Opens the 64-bit registry view so the key is found even when the process runs as
            // 32-bit; the result depends only on whether the subkey opens.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                RegistryKey key;
                key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\110", false);
                return key != null;
            }
        }

        public static bool CheckSQL2012SQLLocalDBExists()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {

                RegistryKey key;
                key = hklm.OpenSubKey(SQLServerLocalDBKey, false);

                return key != null;
            }
        }

        public static List<string> GetModulesAlreadyInstalled(WizardSetup setup)
        {
            List<string> alreadyInstalled = new List<string>();
            if (!setup.SkipDatabaseConnectionTesting)
            {
                // The connection is created outside the try, so an error while building it
                // propagates to the caller instead of being logged.
                var con = setup.GetDBConnection(true);
                try
                {
                    // Only reinstalls read the installed modules; any other install type returns
                    // an empty list.
                    if (setup.InstallType == InstallType.ReInstall)
                    {
                        if (con.State == ConnectionState.Closed)
                            con.Open();
                        var cmd = con.CreateCommand();
                        cmd.CommandText = string.Format("select module_name from module_installation");
                        var reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            string found = reader["module_name"] as string;
                            // Four core module names are left out, and the others get ".zip"
                            // appended so they compare with package file names in setup.Modules,
                            // for example X.Y becomes X.Y.zip.
                            if (found != "Decisions.Core" && found != "Decisions.Hosting" && found != "Decisions.Local" && found != "Decisions.Utilities")
                                alreadyInstalled.Add(found + ".zip");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Current.LogError(ex, "Error occurred while reading list of installed modules in DB" + setup.TxtDBDatabase);
                }
                finally
                {
                    con.Close();
                }

            }
            return alreadyInstalled;
        }

        /// <summary>
        /// Keeps installed modules that are neither selected nor licensed, then drops any not in
        /// availableList; for example, installed A.zip and B.zip with A.zip selected and
        /// availableList holding only C.zip gives an empty list.
        /// </summary>
        public static List<string> GetListOfModulesNotSelectedForInstall(WizardSetup setup, IEnumerable<string> availableList)
        {
            string[] alreadyInstalledModules = GetModulesAlreadyInstalled(setup).ToArray();
            List<string> notSelected = new List<string>();
            foreach (var alreadyInstalledModule in alreadyInstalledModules)
            {
                bool selected = setup.Modules.Contains(alreadyInstalledModule)
                    || (setup.LicensedModules.Contains(alreadyInstalledModule));
                if (!selected)
                {
                    notSelected.Add(alreadyInstalledModule);
                }
            }
            if(availableList != null)
            {
                // A null availableList skips this filter, so every installed module that is not
                // selected or licensed is returned.
                notSelected.RemoveAll(x => !availableList.Contains(x));
            }
            return notSelected;
        }

        /// <summary>
        /// Always returns the same six keys; keywords missing from the string come back as the
        /// builder's defaults, such as empty strings and false.
        /// </summary>
        public static Dictionary<string, object> ParseMSSQLConnectionString(string connString)
        {
            var parsedConnectionString = new SqlConnectionStringBuilder(connString);
            var d = new Dictionary<string, object>();
            d.Add("DataSource", parsedConnectionString.DataSource);
            d.Add("InitialCatalog", parsedConnectionString.InitialCatalog);
            d.Add("IntegratedSecurity", parsedConnectionString.IntegratedSecurity);
            d.Add("UserID", parsedConnectionString.UserID);
            d.Add("Password", parsedConnectionString.Password);
            d.Add("FailoverPartner", parsedConnectionString.FailoverPartner);
            return d;
        }
        /// <summary>
        /// Reserved names are compared exactly as written, all lowercase, by GetDBValidation.
        /// </summary>
        public static readonly string[] SYSTEM_DATA_BASES_NAMES = { "system", "master", "model", "msdb", "tempdb" };

    }
}
