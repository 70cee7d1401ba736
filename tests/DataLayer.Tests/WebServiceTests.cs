/*
 * Tests DataLayer in web service mode against the AccessDataService program, which the fixture
 * starts once on a probed port with a temporary SQLite file. Each test runs its client side
 * through InOwnDomain in a fresh AppDomain that copies the current setup. The URL and the pictures
 * folder cross into that domain as domain data. This lets the test lambdas capture nothing and
 * read the values with GetData.
 */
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
            // Binding to port 0 makes the OS pick a free port, and the listener is stopped so the
            // service can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            AccessDataService.Program.Start(port, Path.GetTempFileName());
            Url = "http://127.0.0.1:" + port + "/";
        }
    }

    /// <summary>
    /// Mono's web-service client swaps the process's app config for the web one, and the SQL Server tests need
    /// pathToExe from the app config: so the service's client runs in a domain of its own.
    /// </summary>
    public class WebServiceTests : IClassFixture<AccessDataServiceFixture>
    {
        private readonly string url;

        public WebServiceTests(AccessDataServiceFixture service)
        {
            url = service.Url;
        }

        private void InOwnDomain(string picturesLocation, CrossAppDomainDelegate test)
        {
            // The copied setup keeps the same base directory and config file in the new domain.
            AppDomain domain = AppDomain.CreateDomain("webService", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("url", url);
            domain.SetData("picturesLocation", picturesLocation);
            try
            {
                domain.DoCallBack(test);
            }
            finally
            {
                // Unloading in finally removes the domain even when an assertion inside it throws,
                // and that exception still fails the test.
                AppDomain.Unload(domain);
            }
        }

        private static DataLayer ServiceDataLayer()
        {
            // A null connection string, with the URL taken from the domain data, puts DataLayer in
            // service mode.
            return new DataLayer(null, true, (string)AppDomain.CurrentDomain.GetData("url"), false, true);
        }

        public static byte[] Picture()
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
            // The service runs on a SQLite file, so the keyed insert is expected to return "0", as
            // in the SQLite mode.
            InOwnDomain(null, () => SqliteModeTests.RunsSqlStatements(ServiceDataLayer(), "0"));
        }

        [Fact]
        public void SavesAnEmployeePictureThroughTheService()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            InOwnDomain(folder, () =>
                Assert.Equal(0, ServiceDataLayer().SaveEmployeePicture(Picture(), "12.png", (string)AppDomain.CurrentDomain.GetData("picturesLocation"))));

            // Reading the file back in the parent domain shows the service wrote it into the given
            // folder, and a width of 3 matches Picture.
            using (Bitmap saved = new Bitmap(Path.Combine(folder, "12.png")))
            {
                Assert.Equal(3, saved.Width);
            }
        }
    }
}
