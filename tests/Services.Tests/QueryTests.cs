/*
 * The constructor asks the service for an agent and keeps its AGENTID. Query builds the service's
 * dictionary from that ID, a connection string, the command text and extra key/value pairs. Names
 * reads the name column of the first table.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

// Runs queries through one agent of a new ObvezoReptServBL, as a caller of the service does.
public abstract class QueryTests
{
    public const string ConnectionString = "Host=localhost;Username=postgres;Password=postgres";

    readonly ObvezoReptServBL service = new ObvezoReptServBL();
    readonly string agent;

    protected QueryTests()
    {
        agent = (string)service.RequestAgentStart(new Dictionary<string, object>()).Tables[0].Rows[0]["AGENTID"];
    }

    protected DataSet Query(string connectionString, string commandText, params string[] keysAndValues)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["AGENTID"] = agent;
        parameters["ConnectionString"] = connectionString;
        parameters["CommandText"] = commandText;
        // Arguments are taken in pairs. A repeated key keeps its later value, and a pair named
        // AGENTID, ConnectionString or CommandText replaces the entry set above. An odd count
        // throws on the last key.
        for (int i = 0; i < keysAndValues.Length; i += 2)
        {
            parameters[keysAndValues[i]] = keysAndValues[i + 1];
        }
        return service.GetDataSetByQuery(parameters);
    }

    protected static string[] Names(DataSet result)
    {
        return result.Tables[0].Rows.Cast<DataRow>().Select(row => (string)row["name"]).ToArray();
    }
}
