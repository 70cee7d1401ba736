/*
 * Holds the SQL statement sequence shared by the SQLite, SQL Server and web service modes, and
 * tests the SQLite file mode and local employee picture saving. RunsSqlStatements is static and
 * takes the expected primary key result, so the other test classes can run it with their own
 * DataLayer.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using Xunit;

namespace DataLayer.Tests
{
    public class SqliteModeTests
    {
        /// <summary>The SQL calls of every mode: create, insert, insert with primary key, update, delete, select, and a failing statement.</summary>
        public static void RunsSqlStatements(DataLayer dataLayer, string insertedPrimaryKey)
        {
            // InsertQuery with one argument returns 0 on success, even for CREATE TABLE.
            Assert.Equal(0, dataLayer.InsertQuery("CREATE TABLE Visitors (idVisitors nvarchar(36), name nvarchar(50), visits integer)"));
            Assert.Equal(0, dataLayer.InsertQuery("INSERT INTO Visitors VALUES ('1', 'Ana', 2)"));
            // The overload with a key returns a string, which differs by mode: "0" for SQLite and
            // the service, "2" for SQL Server.
            Assert.Equal(insertedPrimaryKey, dataLayer.InsertQuery("INSERT INTO Visitors VALUES ('2', 'Rui', NULL)", "2"));
            Assert.Equal(0, dataLayer.UpateQuery("UPDATE Visitors SET name = 'Ana Sofia' WHERE idVisitors = '1'"));
            Assert.Equal(0, dataLayer.DeleteQuery("DELETE FROM Visitors WHERE idVisitors = '2'"));

            DataTable table = dataLayer.SelectQuery("SELECT name, visits FROM Visitors");
            Assert.Single(table.Rows);
            Assert.Equal("Ana Sofia", table.Rows[0]["name"]);
            // The cell must hold a boxed long, because a boxed int 2 is not equal to 2L.
            Assert.Equal(2L, table.Rows[0]["visits"]);

            Assert.Equal((int)DataLayer.QueryResult.ERROR, dataLayer.InsertQuery("INSERT INTO Nowhere VALUES (1)"));
            // A failing SELECT is expected to return null rather than throw.
            Assert.Null(dataLayer.SelectQuery("SELECT * FROM Nowhere"));
        }

        [Fact]
        public void RunsSqlOnASqliteFile()
        {
            string file = Path.GetTempFileName();
            // GetTempFileName creates an empty file, and the fourth argument set to true is
            // expected to turn on SQLite mode.
            DataLayer dataLayer = new DataLayer("Data Source=" + file, false, null, true, true);
            Assert.True(dataLayer.SQLite);

            RunsSqlStatements(dataLayer, "0");
            File.Delete(file);
        }

        [Fact]
        public void SavesAnEmployeePictureLocallyInsideThePicturesFolderOnly()
        {
            DataLayer local = new DataLayer("Data Source=" + Path.GetTempFileName(), false, null, true, true);
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            // Picture is a 3x2 PNG, so a height of 2 shows that the written file decodes to it.
            Assert.Equal(0, local.SaveEmployeePicture(WebServiceTests.Picture(), "12.png", folder));
            using (Bitmap saved = new Bitmap(Path.Combine(folder, "12.png")))
            {
                Assert.Equal(2, saved.Height);
            }

            // "../13.png" resolves to the folder's parent, so the save must fail and leave no file
            // there.
            Assert.Equal((int)DataLayer.QueryResult.ERROR, local.SaveEmployeePicture(WebServiceTests.Picture(), "../13.png", folder));
            Assert.False(File.Exists(Path.Combine(folder, "../13.png")));
        }
    }
}
