/*
 * Integration tests run the PostgreSQL code against a live server whose connection string comes
 * from PELRIVIK_TEST_POSTGRES. TempDatabase creates a uniquely named database on that server and
 * runs seed SQL inside it. It then hands out WizardSetup objects that point at it through a custom
 * connection string, and drops it on Dispose. PostgresTests uses the bare server string for the
 * connection checks and TempDatabase for the table-driven checks of accounts and installed
 * modules.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using PelriVik.Utilities;
using Xunit;

namespace PelriVik.Tests
{
    /// <summary>
    /// A uniquely named database on the server .ci/run starts, dropped on Dispose.
    /// </summary>
    internal sealed class TempDatabase : IDisposable
    {
        /// <summary>
        /// Evaluated on every access and throws when the variable is missing or empty, so a
        /// misconfigured run fails with a clear message instead of a connection error.
        /// </summary>
        public static string Server => Environment.GetEnvironmentVariable("PELRIVIK_TEST_POSTGRES") is { Length: > 0 } s ? s
            : throw new InvalidOperationException("PELRIVIK_TEST_POSTGRES is not set; run the tests through .ci/run, which starts PostgreSQL.");

        /// <summary>
        /// A GUID in "N" format is lowercase hex, so the name is a valid unquoted identifier that
        /// PostgreSQL will not case-fold. It can be concatenated into CREATE and DROP DATABASE
        /// without quoting.
        /// </summary>
        private readonly string name = "pelrivik_test_" + Guid.NewGuid().ToString("N");
        public string ConnectionString { get; }

        public TempDatabase(params string[] sql)
        {
            // Runs against the server string, because the new database does not exist yet.
            Exec(Server, "CREATE DATABASE " + name);
            // Keeps the host and credentials of the server string and swaps only the database, so
            // the seed SQL and every Setup() work inside the temporary database.
            ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = name }.ToString();
            foreach (var s in sql) Exec(ConnectionString, s);
        }

        public void Exec(string sql) => Exec(ConnectionString, sql);

        /// <summary>
        /// Opens a fresh connection per statement, which returns to Npgsql's pool on dispose; that
        /// pool is why Dispose clears pools first.
        /// </summary>
        private static void Exec(string connectionString, string sql)
        {
            using var con = new NpgsqlConnection(connectionString);
            con.Open();
            using var cmd = new NpgsqlCommand(sql, con);
            cmd.ExecuteNonQuery();
        }

        public WizardSetup Setup(InstallType installType = InstallType.Install) => new WizardSetup
        {
            DataBaseType = DataBaseType.POSTGRES,
            SQLConnectionType = MSSQLConnectionType.Custom,
            CustomConnectionString = ConnectionString,
            InstallType = installType,
        };

        public void Dispose()
        {
            // Pooled idle connections to the temporary database would block the drop, so pools are
            // cleared and WITH (FORCE) ends any remaining sessions.
            NpgsqlConnection.ClearAllPools();
            Exec(Server, "DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
        }
    }

    public class PostgresTests
    {
        [Fact]
        public void DoCheck_GoodConnection_SucceedsOnServer12OrAbove()
        {
            var check = new PostgresDBCheckTask(TempDatabase.Server, false);
            Assert.Equal(TaskStatus.Success, check.DoCheck());
        }

        [Fact]
        public void DoCheck_WrongPassword_Fails()
        {
            string bad = new NpgsqlConnectionStringBuilder(TempDatabase.Server) { Password = "wrong" }.ToString();
            var check = new PostgresDBCheckTask(bad, false);
            Assert.Equal(TaskStatus.Failed, check.DoCheck());
            Assert.False(string.IsNullOrEmpty(check.FailedDescription));
        }

        [Fact]
        public void DoCheck_Skipped_WarnsAndTurnsOffFts()
        {
            // FTSEnabled is static, so it is set to true first to prove the skipped check turns it
            // off, rather than finding it already off.
            DbHelper.FTSEnabled = true;
            var check = new PostgresDBCheckTask(TempDatabase.Server, true);
            Assert.Equal(TaskStatus.Warning, check.DoCheck());
            Assert.False(DbHelper.FTSEnabled);
        }

        [Fact]
        public void TestDBConnection_Postgres_PassesOnServer12OrAboveAndFailsOnWrongPassword()
        {
            var setup = new WizardSetup { DataBaseType = DataBaseType.POSTGRES, PostgresConnectionString = TempDatabase.Server };
            Assert.Null(Record.Exception(() => setup.TestDBConnection()));

            // Only the password changes, so the failure comes from authentication; a plain
            // Exception whose message mentions the password is expected.
            setup.PostgresConnectionString = new NpgsqlConnectionStringBuilder(TempDatabase.Server) { Password = "wrong" }.ToString();
            var failure = Record.Exception(() => setup.TestDBConnection());
            Assert.IsType<Exception>(failure);
            Assert.Contains("password", failure.Message);
        }

        [Fact]
        public void TestDatabaseAlreadyExists_TrueOnlyWithAnAccount()
        {
            // The table exists but is empty, so an existing schema alone must not count as an
            // installed database.
            using var db = new TempDatabase("CREATE TABLE entity_account(account_id varchar)");
            Assert.False(DbHelper.TestDatabaseAlreadyExists(db.Setup()));
            db.Exec("INSERT INTO entity_account VALUES ('admin')");
            Assert.True(DbHelper.TestDatabaseAlreadyExists(db.Setup()));
        }

        [Fact]
        public void InstalledModules_ListedForReInstallWithoutCoreOrSelected()
        {
            using var db = new TempDatabase("CREATE TABLE module_installation(module_name varchar)",
                "INSERT INTO module_installation VALUES ('Decisions.Core'), ('Decisions.Local'), ('Mod.A'), ('Mod.B'), ('Mod.C'), ('Mod.D')");
            // Core and Local rows must be left out and each name gains ".zip". With a null second
            // argument, the installed list minus Modules (A) and LicensedModules (B) leaves C and
            // D. With the given list, only D is expected.
            var setup = db.Setup(InstallType.ReInstall);
            setup.Modules.Add("Mod.A.zip");
            setup.LicensedModules.Add("Mod.B.zip");

            Assert.Equal(new[] { "Mod.A.zip", "Mod.B.zip", "Mod.C.zip", "Mod.D.zip" }, DbHelper.GetModulesAlreadyInstalled(setup));
            Assert.Equal(new[] { "Mod.C.zip", "Mod.D.zip" }, DbHelper.GetListOfModulesNotSelectedForInstall(setup, null));
            Assert.Equal(new[] { "Mod.D.zip" }, DbHelper.GetListOfModulesNotSelectedForInstall(setup, new List<string> { "Mod.A.zip", "Mod.D.zip" }));
            // For a plain Install the installed list must be empty even though the table has rows.
            Assert.Empty(DbHelper.GetModulesAlreadyInstalled(db.Setup(InstallType.Install)));
        }
    }
}
