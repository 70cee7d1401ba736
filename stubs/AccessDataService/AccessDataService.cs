// Stand-in for the product's access web service: an HttpListener on 127.0.0.1 that answers the SOAP 1.1
// document/literal calls of DataLayer's proxy (wsAccess.AccessDataService) with a DataLayer in SQLite mode.
// Usage: AccessDataService.exe <port> <SQLite data source>
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace AccessDataService
{
    public class Program
    {
        const string Namespace = "http://tempuri.org/";

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Access web service stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Answers in the background with a DataLayer on the SQLite data source.</summary>
        public static void Start(int port, string dataSource)
        {
            DataLayer.DataLayer dataLayer = new DataLayer.DataLayer("Data Source=" + dataSource, false, null, true, true);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext(), dataLayer);
                }
            }) { IsBackground = true }.Start();
        }

        static void Answer(HttpListenerContext context, DataLayer.DataLayer dataLayer)
        {
            XElement call = XDocument.Load(context.Request.InputStream).Root.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
            Func<string, string> argument = name => call.Elements().First(e => e.Name.LocalName == name).Value;
            object result;
            switch (call.Name.LocalName)
            {
                case "SaveEmployeePicture":
                    result = dataLayer.SaveEmployeePicture(Convert.FromBase64String(argument("picture")), argument("strFileName"), argument("picturesLocation"));
                    break;
                case "SelectQuery":
                    DataTable table = dataLayer.SelectQuery(argument("query"));
                    result = table == null ? null : table.DataSet;
                    break;
                case "InsertQuery":
                    result = dataLayer.InsertQuery(argument("query"));
                    break;
                case "InsertCommandQuery":
                    result = dataLayer.InsertCommandQuery(argument("sqlCommand"));
                    break;
                case "InsertQueryPK":
                    result = dataLayer.InsertQuery(argument("query"), argument("primaryKey"));
                    break;
                case "DeleteQuery":
                    result = dataLayer.DeleteQuery(argument("query"));
                    break;
                case "UpateQuery":
                    result = dataLayer.UpateQuery(argument("query"));
                    break;
                default:
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                    return;
            }

            context.Response.ContentType = "text/xml; charset=utf-8";
            using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                writer.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                writer.WriteStartElement(call.Name.LocalName + "Response", Namespace);
                if (result is DataSet)
                {
                    writer.WriteStartElement(call.Name.LocalName + "Result");
                    ((IXmlSerializable)result).WriteXml(writer);
                    writer.WriteEndElement();
                }
                else if (result != null)
                {
                    writer.WriteElementString(call.Name.LocalName + "Result", result.ToString());
                }
                writer.WriteEndDocument();
            }
            context.Response.Close();
        }
    }
}
