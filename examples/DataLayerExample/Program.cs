using System;
using System.Data;
using log4net.Config;

namespace DataLayerExample
{
    /// <summary>
    /// Runs one statement through DataLayer.
    /// Usage: DataLayerExample.exe sqlserver|sqlite|ws "connection string | data source | service URL" "SQL"
    ///    or: DataLayerExample.exe "SQL" (SQL Server from the App.config connection string MyDbConnSQLServer)
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            BasicConfigurator.Configure();

            DataLayer.DataLayer dataLayer;
            if (args.Length == 1)
            {
                dataLayer = new DataLayer.DataLayer();
            }
            else if (args.Length == 3)
            {
                dataLayer = new DataLayer.DataLayer(args[1], args[0] == "ws", args[1], args[0] == "sqlite", false);
            }
            else
            {
                Console.Error.WriteLine("Usage: DataLayerExample.exe [sqlserver|sqlite|ws \"connection\"] \"SQL\"");
                return 2;
            }

            string sql = args[args.Length - 1];
            if (!sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine((DataLayer.DataLayer.QueryResult)dataLayer.InsertQuery(sql));
                return 0;
            }

            DataTable table = dataLayer.SelectQuery(sql);
            if (table == null)
            {
                Console.WriteLine(DataLayer.DataLayer.QueryResult.ERROR);
                return 1;
            }
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine(string.Join("\t", row.ItemArray));
            }
            return 0;
        }
    }
}
