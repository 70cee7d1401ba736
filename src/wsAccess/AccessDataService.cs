using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace DataLayer.wsAccess
{
    /// <summary>
    /// Proxy of the access web service (SOAP 1.1, document/literal).
    /// </summary>
    [WebServiceBinding(Name = "AccessDataServiceSoap", Namespace = "http://tempuri.org/")]
    public class AccessDataService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/SaveEmployeePicture")]
        public int SaveEmployeePicture(byte[] picture, string strFileName, string picturesLocation)
        {
            return (int)Invoke("SaveEmployeePicture", new object[] { picture, strFileName, picturesLocation })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/SelectQuery")]
        public DataSet SelectQuery(string query)
        {
            return (DataSet)Invoke("SelectQuery", new object[] { query })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/InsertQuery")]
        public int InsertQuery(string query)
        {
            return (int)Invoke("InsertQuery", new object[] { query })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/InsertCommandQuery")]
        public int InsertCommandQuery(object sqlCommand)
        {
            return (int)Invoke("InsertCommandQuery", new object[] { sqlCommand })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/InsertQueryPK")]
        public string InsertQueryPK(string query, string primaryKey)
        {
            return (string)Invoke("InsertQueryPK", new object[] { query, primaryKey })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/DeleteQuery")]
        public int DeleteQuery(string query)
        {
            return (int)Invoke("DeleteQuery", new object[] { query })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/UpateQuery")]
        public int UpateQuery(string query)
        {
            return (int)Invoke("UpateQuery", new object[] { query })[0];
        }
    }
}
