/*
 * Before each test the constructor rebuilds oracle_fruit with three rows (two red, one yellow),
 * using the agent that the base class obtained. The tests then query it with a :colour parameter
 * or call a stored procedure that inserts into it.
 */
using System.Data;
using Xunit;

// Oracle queries go through the stubs/OracleClient stand-in to the PostgreSQL server that .ci/run starts.
public class OracleTests : QueryTests
{
    public OracleTests()
    {
        Query(ConnectionString, "DROP TABLE IF EXISTS oracle_fruit; CREATE TABLE oracle_fruit (name text, colour text);"
            + " INSERT INTO oracle_fruit VALUES ('apple', 'red'), ('cherry', 'red'), ('banana', 'yellow')");
    }

    [Fact]
    public void TextQueriesOnOneAgentTakeEachCallsParameters()
    {
        const string byColour = "SELECT name FROM oracle_fruit WHERE colour = :colour ORDER BY name";
        // With Maximum Pool Size=1 there is a single pooled connection, so a call that left it in
        // use would make the next open wait and fail after Timeout's three seconds.
        const string onePooledConnection = ConnectionString + ";Maximum Pool Size=1;Timeout=3";
        Assert.Equal(new[] { "apple", "cherry" }, Names(Query(onePooledConnection, byColour, "colour", "red")));
        Assert.Equal(new[] { "banana" }, Names(Query(onePooledConnection, byColour, "colour", "yellow")));
        // Sending another connection string between two calls on the pooled one checks that each
        // result follows only its own call's colour.
        Assert.Equal(new[] { "apple", "cherry" }, Names(Query(ConnectionString + ";Application Name=other", byColour, "colour", "red")));
        Assert.Equal(new[] { "banana" }, Names(Query(onePooledConnection, byColour, "colour", "yellow")));
    }

    [Fact]
    public void StoredProcedureRunsAndGivesAnEmptyDataSetAndTheNextQueryIsText()
    {
        Query(ConnectionString, "CREATE OR REPLACE PROCEDURE oracle_add_fruit(fruit text, hue text)"
            + " LANGUAGE sql AS $$ INSERT INTO oracle_fruit VALUES (fruit, hue) $$");

        // With CommandType set to StoredProcedure, the text is called as a procedure name and
        // gives no tables. The next call omits that key, so it must run as text.
        DataSet called = Query(ConnectionString, "oracle_add_fruit", "CommandType", "StoredProcedure", "fruit", "plum", "hue", "purple");

        Assert.Empty(called.Tables);
        Assert.Equal(new[] { "plum" }, Names(Query(ConnectionString, "SELECT name FROM oracle_fruit WHERE colour = :colour",
            "colour", "purple")));
    }
}
