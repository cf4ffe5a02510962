/*
 * Tests pin down the database-name rules and how WizardSetup builds MSSQL connection strings.
 * GetDBValidation is checked on an empty, a reserved and an ordinary name.
 * GetConnectionStringValidation must read the name with the parser chosen by DataBaseType, and
 * GetDBConnectionString either builds a string from the form fields or returns a custom string
 * unchanged. No state is shared between tests.
 */
using System.Data.SqlClient;
using PelriVik.Utilities;
using Xunit;

namespace PelriVik.Tests
{
    public class DbHelperTests
    {
        [Theory]
        [InlineData("", "not specified")]
        [InlineData("master", "System Reserved")]
        [InlineData("Decisions", null)]
        public void GetDBValidation(string name, string expected)
        {
            string message = DbHelper.GetDBValidation(name);
            // A null expectation means the name must pass, and the helper must then return null
            // rather than an empty message.
            if (expected == null) Assert.Null(message);
            else Assert.Contains(expected, message);
        }

        // The database name must be read with the parser of the chosen type.
        [Theory]
        [InlineData(DataBaseType.MSSQL, "Data Source=srv;Initial Catalog=master")]
        [InlineData(DataBaseType.POSTGRES, "Host=srv;Username=u;Database=tempdb")]
        public void GetConnectionStringValidation_ReadsNameWithTheTypesParser(DataBaseType type, string connectionString)
        {
            var setup = new WizardSetup { DataBaseType = type };
            // Both rows name a reserved database, one in SqlClient keywords and one in Npgsql
            // keywords, so each is found only if the matching parser is used.
            Assert.Contains("System Reserved", DbHelper.GetConnectionStringValidation(connectionString, setup));
        }

        [Theory]
        [InlineData(MSSQLAuthentication.WindowsIntegratedSecurity, true, "db", "")]
        [InlineData(MSSQLAuthentication.SQLServerSecurity, false, "", "sa")]
        public void GetDBConnectionString_Basic(MSSQLAuthentication auth, bool includeDatabase, string catalog, string user)
        {
            var setup = new WizardSetup { TxtDBServer = "srv", TxtDBDatabase = "db", MsSQLAuthentication = auth, TxtUserID = "sa", TxtDBPassword = "pw" };
            // Parsing the result back compares keyword values, so the test does not depend on
            // keyword order or spelling in the built string.
            var built = new SqlConnectionStringBuilder(setup.GetDBConnectionString(includeDatabase));
            Assert.Equal("srv", built.DataSource);
            Assert.Equal(catalog, built.InitialCatalog);
            // In the integrated row, user and password must come out empty even though TxtUserID
            // and TxtDBPassword are set.
            Assert.Equal(auth == MSSQLAuthentication.WindowsIntegratedSecurity, built.IntegratedSecurity);
            Assert.Equal(user, built.UserID);
            Assert.Equal(user == "" ? "" : "pw", built.Password);
        }

        [Fact]
        public void GetDBConnectionString_CustomAsIsAndEmptyWithoutServer()
        {
            var custom = new WizardSetup { SQLConnectionType = MSSQLConnectionType.Custom, CustomConnectionString = "Server=x;Database=y" };
            Assert.Equal("Server=x;Database=y", custom.GetDBConnectionString(false));
            // Without TxtDBServer the default connection type must give an empty string, even when
            // a database name and includeDatabase are given.
            Assert.Equal("", new WizardSetup { TxtDBDatabase = "db" }.GetDBConnectionString(true));
        }
    }
}
