// Stand-in for the SqlHelper class of Microsoft.ApplicationBlocks.Data, which NuGet does not serve.
// Only the two members that DataLayer calls.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
    public sealed class SqlHelper
    {
        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText)
        {
            DataSet dataSet = new DataSet();
            using (SqlCommand command = CreateCommand(connection, commandType, commandText))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                adapter.Fill(dataSet);
            }
            return dataSet;
        }

        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText)
        {
            using (SqlCommand command = CreateCommand(connection, commandType, commandText))
            {
                return command.ExecuteNonQuery();
            }
        }

        private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText)
        {
            if (connection.State == ConnectionState.Closed)
            {
                connection.Open();
            }
            return new SqlCommand(commandText, connection) { CommandType = commandType };
        }
    }
}
