/*
 * Tests DataLayer against the SqlServer program, which the fixture starts once and which every
 * test in the class shares. Each test names its own database, so tests share the server but never
 * each other's tables. NewDatabase builds a DataLayer and calls CheckDatabaseVersion, which the
 * tests expect to create the database at version 1.0.0 with its tables, so most tests start from
 * that schema. The tests cover database creation, upgrading only older versions, the shared
 * statement suite, error results for failing statements, storing picture bytes, running
 * caller-built SqlCommands, and reading the connection string from a rewritten app config in a
 * separate AppDomain.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace DataLayer.Tests
{
    /// <summary>Starts the SQL Server stand-in on a free port with a temporary data folder.</summary>
    public class SqlServerFixture
    {
        /// <summary>
        /// Start is given port 0 and a new folder under the temp path named by a fresh GUID, and
        /// the int it returns is the port every connection string uses.
        /// </summary>
        public readonly int Port = SqlServer.Program.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

        public string ConnectionString(string database)
        {
            return string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=sa;Password=test", Port, database);
        }

        /// <summary>A DataLayer on a new database that CheckDatabaseVersion created from the Dados scripts.</summary>
        public DataLayer NewDatabase(string database)
        {
            DataLayer dataLayer = new DataLayer(ConnectionString(database), false, null, false, true);
            dataLayer.CheckDatabaseVersion();
            return dataLayer;
        }
    }

    /// <summary>
    /// xUnit builds one SqlServerFixture for the whole class and hands it to each test instance, so
    /// all tests here reach the same server process.
    /// </summary>
    public class SqlServerTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture server;

        public SqlServerTests(SqlServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void CheckDatabaseVersionCreatesANewDatabase()
        {
            DataLayer dataLayer = new DataLayer(server.ConnectionString("AccessNew"), false, null, false, true);
            // Nothing has created AccessNew yet, so it must not exist before the version check.
            Assert.False(dataLayer.CheckDatabaseExists());

            dataLayer.CheckDatabaseVersion();

            Assert.True(dataLayer.CheckDatabaseExists());
            Assert.Equal("1.0.0", dataLayer.GetDatabaseVersion());
            // After creation the VisitorsPicture table exists and is empty.
            Assert.Equal(0, dataLayer.SelectQuery("SELECT * FROM VisitorsPicture").Rows.Count);
        }

        [Fact]
        public void CheckDatabaseVersionUpdatesOnlyAnOlderDatabase()
        {
            DataLayer dataLayer = server.NewDatabase("AccessOld");

            // A version newer than 1.0.0 is expected to be left as it is, while the older 0.9.1
            // below is expected to be raised to 1.0.0.
            dataLayer.UpateQuery("UPDATE DBVersion SET version = '99.0.0'");
            dataLayer.CheckDatabaseVersion();
            Assert.Equal("99.0.0", dataLayer.GetDatabaseVersion());

            dataLayer.UpateQuery("UPDATE DBVersion SET version = '0.9.1'");
            dataLayer.CheckDatabaseVersion();
            Assert.Equal("1.0.0", dataLayer.GetDatabaseVersion());
        }

        [Fact]
        public void RunsSqlStatements()
        {
            SqliteModeTests.RunsSqlStatements(server.NewDatabase("AccessSql"), "2");
        }

        [Fact]
        public void AFailingStatementGivesErrorOrNull()
        {
            // No version check runs here, so AccessFail never exists and every statement below
            // fails.
            DataLayer dataLayer = new DataLayer(server.ConnectionString("AccessFail"), false, null, false, true);

            Assert.Equal("-1", dataLayer.InsertQuery("INSERT INTO Nowhere VALUES (1)", "1"));
            Assert.Equal((int)DataLayer.QueryResult.ERROR, dataLayer.UpateQuery("UPDATE Nowhere SET a = 1"));
            Assert.Equal((int)DataLayer.QueryResult.ERROR, dataLayer.DeleteQuery("DELETE FROM Nowhere"));
            // The command has no connection, and ExecuteNonQuery is expected to report the failure
            // as -1.
            Assert.Equal(-1, dataLayer.ExecuteNonQuery(new SqlCommand("DELETE FROM Nowhere")));
        }

        [Fact]
        public void SavesPicturesAsRows()
        {
            DataLayer dataLayer = server.NewDatabase("AccessPictures");
            byte[] picture = new byte[10000];
            // A fixed seed gives the same 10000 bytes on each run.
            new Random(1).NextBytes(picture);

            // SaveLprPicture returns the row id, which the query below uses to find the row.
            string id = dataLayer.SaveLprPicture("plate.jpg", picture, "AA-00-BB", "7");
            dataLayer.savePictureToDatabase("visitor.jpg", picture, "3");

            DataTable lpr = dataLayer.SelectQuery("SELECT plate, imageBytes FROM LprInfoReceived WHERE idLprInfoReceived = '" + id + "'");
            Assert.Equal("AA-00-BB", lpr.Rows[0]["plate"]);
            Assert.Equal(picture, (byte[])lpr.Rows[0]["imageBytes"]);
            DataTable visitor = dataLayer.SelectQuery("SELECT imageBytes FROM VisitorsPicture WHERE idVisitors = '3'");
            Assert.Equal(picture, (byte[])visitor.Rows[0]["imageBytes"]);
        }

        [Fact]
        public void RunsTheCallersSqlCommands()
        {
            DataLayer dataLayer = server.NewDatabase("AccessCommands");
            // This command has no connection of its own, and ExecuteNonQuery is expected to return
            // the single affected row.
            SqlCommand insert = new SqlCommand("INSERT INTO LprInfoReceived (idLprInfoReceived, plate) VALUES (@id, @plate)");
            insert.Parameters.AddWithValue("@id", "1");
            insert.Parameters.AddWithValue("@plate", "AA-00-BB");
            Assert.Equal(1, dataLayer.ExecuteNonQuery(insert));

            // Here the command carries its own open connection, and InsertCommandQuery is expected
            // to give 0 when the row is updated and ERROR when id "2" matches no row.
            using (SqlConnection connection = new SqlConnection(server.ConnectionString("AccessCommands")))
            {
                connection.Open();
                SqlCommand update = new SqlCommand("UPDATE LprInfoReceived SET plate = @plate WHERE idLprInfoReceived = @id", connection);
                update.Parameters.AddWithValue("@id", "1");
                update.Parameters.AddWithValue("@plate", "CC-11-DD");
                Assert.Equal(0, dataLayer.InsertCommandQuery(update));
                update.Parameters["@id"].Value = "2";
                Assert.Equal((int)DataLayer.QueryResult.ERROR, dataLayer.InsertCommandQuery(update));
            }
            // Only the first update matched a row, so the plate now reads CC-11-DD.
            Assert.Equal("CC-11-DD", dataLayer.SelectQuery("SELECT plate FROM LprInfoReceived").Rows[0][0]);
        }

        [Fact]
        public void ADataLayerFromTheConfigUsesItsConnectionString()
        {
            // The app config is read once a process: a domain of its own reads a copy that names the stand-in's port
            string configFile = Path.GetTempFileName();
            File.WriteAllText(configFile, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("Data Source=127.0.0.1;", "Data Source=127.0.0.1," + server.Port + ";"));
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            AppDomain domain = AppDomain.CreateDomain("config", null, setup);

            // DoCallBack runs the static method inside the new domain, which can only pass its
            // result back through domain data.
            domain.DoCallBack(RunFromTheConfig);

            // The copied config is expected to name the AccessConfig database, and both the CREATE
            // TABLE and the empty SELECT are expected to give 0.
            Assert.Equal("AccessConfig 0 0", domain.GetData("result"));
            AppDomain.Unload(domain);
        }

        private static void RunFromTheConfig()
        {
            // The parameterless constructor is expected to read its connection string from this
            // domain's config copy.
            DataLayer dataLayer = new DataLayer();
            int created = dataLayer.InsertQuery("CREATE TABLE Devices (idDevices int)");
            int rows = dataLayer.SelectQuery("SELECT * FROM Devices").Rows.Count;
            AppDomain.CurrentDomain.SetData("result", dataLayer.GetDatabaseName() + " " + created + " " + rows);
        }
    }
}
