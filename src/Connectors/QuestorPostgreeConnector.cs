using System.Data.Common;
using Npgsql;

namespace BranoNor.IntegrationAgent.Console.Connectors
{
    /// <summary>
    /// Questor on PostgreSQL: the same queries as QuestorConnector, through Npgsql.
    /// </summary>
    public class QuestorPostgreeConnector : QuestorConnector
    {
        protected override DbConnection CreateConnection(string connectionString)
        {
            return new NpgsqlConnection(connectionString);
        }
    }
}
