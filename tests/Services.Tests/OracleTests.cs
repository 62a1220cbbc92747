using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

// Oracle queries go through the stubs/OracleClient stand-in to the PostgreSQL server that .ci/run starts.
public class OracleTests
{
    public const string ConnectionString = "Host=localhost;Username=postgres;Password=postgres";

    readonly ObvezoReptServBL service = new ObvezoReptServBL();
    readonly string agent;

    public OracleTests()
    {
        agent = (string)service.RequestAgentStart(new Dictionary<string, object>()).Tables[0].Rows[0]["AGENTID"];
        Query(ConnectionString, "DROP TABLE IF EXISTS oracle_fruit; CREATE TABLE oracle_fruit (name text, colour text);"
            + " INSERT INTO oracle_fruit VALUES ('apple', 'red'), ('cherry', 'red'), ('banana', 'yellow')");
    }

    DataSet Query(string connectionString, string commandText, params string[] keysAndValues)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["AGENTID"] = agent;
        parameters["ConnectionString"] = connectionString;
        parameters["CommandText"] = commandText;
        for (int i = 0; i < keysAndValues.Length; i += 2)
        {
            parameters[keysAndValues[i]] = keysAndValues[i + 1];
        }
        return service.GetDataSetByQuery(parameters);
    }

    static string[] Names(DataSet result)
    {
        return result.Tables[0].Rows.Cast<DataRow>().Select(row => (string)row["name"]).ToArray();
    }

    [Fact]
    public void TextQueriesOnOneAgentTakeEachCallsParameters()
    {
        const string byColour = "SELECT name FROM oracle_fruit WHERE colour = :colour ORDER BY name";
        Assert.Equal(new[] { "apple", "cherry" }, Names(Query(ConnectionString, byColour, "colour", "red")));
        Assert.Equal(new[] { "banana" }, Names(Query(ConnectionString, byColour, "colour", "yellow")));
        Assert.Equal(new[] { "apple", "cherry" }, Names(Query(ConnectionString + ";Application Name=other", byColour, "colour", "red")));
    }

    [Fact]
    public void StoredProcedureRunsAndGivesAnEmptyDataSet()
    {
        Query(ConnectionString, "CREATE OR REPLACE PROCEDURE oracle_add_fruit(fruit text, hue text)"
            + " LANGUAGE sql AS $$ INSERT INTO oracle_fruit VALUES (fruit, hue) $$");

        DataSet called = Query(ConnectionString, "oracle_add_fruit", "CommandType", "StoredProcedure", "fruit", "plum", "hue", "purple");

        Assert.Empty(called.Tables);
        Assert.Equal(new[] { "plum" }, Names(Query(ConnectionString, "SELECT name FROM oracle_fruit WHERE colour = :colour",
            "CommandType", "Text", "colour", "purple")));
    }
}
