using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DataLayer.Tests
{
    /// <summary>Starts the web service stand-in on a free port with a temporary SQLite file.</summary>
    public class AccessDataServiceFixture
    {
        public readonly string Url;

        public AccessDataServiceFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            AccessDataService.Program.Start(port, Path.GetTempFileName());
            Url = "http://127.0.0.1:" + port + "/";
        }
    }

    public class WebServiceTests : IClassFixture<AccessDataServiceFixture>
    {
        private readonly DataLayer dataLayer;

        public WebServiceTests(AccessDataServiceFixture service)
        {
            dataLayer = new DataLayer(null, true, service.Url, false, true);
        }

        private static byte[] Picture()
        {
            using (Bitmap bitmap = new Bitmap(3, 2))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Fact]
        public void RunsSqlThroughTheService()
        {
            Assert.Equal(0, dataLayer.InsertQuery("CREATE TABLE Visitors (idVisitors nvarchar(36), name nvarchar(50))"));
            Assert.Equal(0, dataLayer.InsertQuery("INSERT INTO Visitors VALUES ('1', 'Ana')"));
            Assert.Equal("0", dataLayer.InsertQuery("INSERT INTO Visitors VALUES ('2', 'Rui')", "2"));
            Assert.Equal(0, dataLayer.UpateQuery("UPDATE Visitors SET name = 'Ana Sofia' WHERE idVisitors = '1'"));
            Assert.Equal(0, dataLayer.DeleteQuery("DELETE FROM Visitors WHERE idVisitors = '2'"));

            DataTable table = dataLayer.SelectQuery("SELECT idVisitors, name FROM Visitors");
            Assert.Single(table.Rows);
            Assert.Equal("Ana Sofia", table.Rows[0]["name"]);

            Assert.Equal((int)DataLayer.QueryResult.ERROR, dataLayer.InsertQuery("INSERT INTO Nowhere VALUES (1)"));
            Assert.Null(dataLayer.SelectQuery("SELECT * FROM Nowhere"));
        }

        [Fact]
        public void SavesAnEmployeePictureThroughTheService()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            Assert.Equal(0, dataLayer.SaveEmployeePicture(Picture(), "12.png", folder));

            using (Bitmap saved = new Bitmap(Path.Combine(folder, "12.png")))
            {
                Assert.Equal(3, saved.Width);
            }
        }

        [Fact]
        public void SavesAnEmployeePictureLocallyInsideThePicturesFolderOnly()
        {
            DataLayer local = new DataLayer("Data Source=" + Path.GetTempFileName(), false, null, true, true);
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            Assert.Equal(0, local.SaveEmployeePicture(Picture(), "12.png", folder));
            using (Bitmap saved = new Bitmap(Path.Combine(folder, "12.png")))
            {
                Assert.Equal(2, saved.Height);
            }

            Assert.Equal((int)DataLayer.QueryResult.ERROR, local.SaveEmployeePicture(Picture(), "../13.png", folder));
            Assert.False(File.Exists(Path.Combine(folder, "../13.png")));
        }
    }
}
