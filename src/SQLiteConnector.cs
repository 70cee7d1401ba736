using System;
using System.Data;
using Mono.Data.Sqlite;

namespace DataLayer
{
    public class SQLiteConnector
    {
        private string _connectionString;

        public SQLiteConnector(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DataSet GetFromSQLiteDB(string query)
        {
            try
            {
                DataSet ds = new DataSet();
                using (SqliteConnection connection = new SqliteConnection(_connectionString))
                using (SqliteDataAdapter adapter = new SqliteDataAdapter(query, connection))
                {
                    adapter.Fill(ds);
                }
                return ds;
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Info(query);
                AccessUtils.AccessUtils.Log.Error("Error executing SQLite select query!! ", e);
            }

            return null;
        }

        public int addUpdateSQLiteDB(string query)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(_connectionString))
                using (SqliteCommand command = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                return (int)DataLayer.QueryResult.SUCCESS;
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Info(query);
                AccessUtils.AccessUtils.Log.Error("Error executing SQLite query!! ", e);
            }

            return (int)DataLayer.QueryResult.ERROR;
        }
    }
}
