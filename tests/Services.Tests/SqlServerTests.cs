using System.Data.SqlClient;
using Xunit;

// SQL Server queries go through System.Data.SqlClient to the stubs/SqlServer stand-in that .ci/run starts.
public class SqlServerTests : QueryTests
{
    // Persist Security Info keeps the password in the open connection's ConnectionString, which the agent
    // compares to reuse its connection (as it does with integrated security, where there is no password).
    const string SqlConnectionString = "Data Source=localhost,14330;User ID=sa;Password=stand-in;Persist Security Info=True";

    public SqlServerTests()
    {
        Query(SqlConnectionString, "DROP TABLE IF EXISTS sql_fruit; CREATE TABLE sql_fruit (name text, colour text);"
            + " INSERT INTO sql_fruit VALUES ('apple', 'red'), ('cherry', 'red'), ('banana', 'yellow')", "DBTYPE", "SQLSERVER");
    }

    [Fact]
    public void TextQueriesOnOneAgentTakeEachCallsParameters()
    {
        const string byColour = "SELECT name FROM sql_fruit WHERE colour = @colour ORDER BY name";
        // Parameter keys carry the @ that the statement uses, unlike the Oracle tests' bare names.
        Assert.Equal(new[] { "apple", "cherry" }, Names(Query(SqlConnectionString, byColour, "DBTYPE", "SQLSERVER", "@colour", "red")));
        Assert.Equal(new[] { "banana" }, Names(Query(SqlConnectionString, byColour, "DBTYPE", "SQLSERVER", "@colour", "yellow")));

        // Without Persist Security Info the open connection hides its password, so each call connects anew.
        const string onePooledConnection = "Data Source=localhost,14330;User ID=sa;Password=stand-in;Max Pool Size=1;Connect Timeout=3";
        // Only one connection can be open with this string. Connect Timeout=3 makes a second open
        // fail after three seconds.
        Assert.Equal(new[] { "apple", "cherry" }, Names(Query(onePooledConnection, byColour, "DBTYPE", "SQLSERVER", "@colour", "red")));
        Assert.Equal(new[] { "banana" }, Names(Query(onePooledConnection, byColour, "DBTYPE", "SQLSERVER", "@colour", "yellow")));
    }

    [Fact]
    public void FailedQueryReachesTheCallerAndTheAgentGoesOn()
    {
        Assert.Throws<SqlException>(() => Query(SqlConnectionString, "SELECT name FROM no_such_table", "DBTYPE", "SQLSERVER"));
        Assert.Equal(new[] { "banana" }, Names(Query(SqlConnectionString, "SELECT name FROM sql_fruit WHERE colour = @colour",
            "DBTYPE", "SQLSERVER", "@colour", "yellow")));
    }

    [Fact]
    public void StoredProcedureIsCalledByNameAndTheNextQueryIsText()
    {
        Query(SqlConnectionString, "CREATE OR REPLACE PROCEDURE sql_add_fruit(fruit text, hue text)"
            + " LANGUAGE sql AS $$ INSERT INTO sql_fruit VALUES (fruit, hue) $$", "DBTYPE", "SQLSERVER");

        Query(SqlConnectionString, "sql_add_fruit", "DBTYPE", "SQLSERVER", "CommandType", "StoredProcedure", "@fruit", "plum", "@hue", "purple");

        // A text query straight after the call fails if the stored-procedure command type carried
        // over.
        Assert.Equal(new[] { "plum" }, Names(Query(SqlConnectionString, "SELECT name FROM sql_fruit WHERE colour = @colour",
            "DBTYPE", "SQLSERVER", "@colour", "purple")));
    }
}
