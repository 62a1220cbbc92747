/*
 * Two RequestAgentStart calls on one service give AGENTID1, then AGENTID2. A later call that names
 * AGENTID1 under QAGENT stops that agent serving: a query on AGENTID1 then gives a DataSet with no
 * tables, while AGENTID2 still returns one.
 */
using System.Collections.Generic;
using System.Data;
using Xunit;

public class AgentTests
{
    [Fact]
    public void AgentsAreHandedOutAndReleased()
    {
        ObvezoReptServBL service = new ObvezoReptServBL();

        DataSet first = service.RequestAgentStart(new Dictionary<string, object>());
        DataSet second = service.RequestAgentStart(new Dictionary<string, object>());
        Assert.Equal("AGENTID1", first.Tables[0].Rows[0]["AGENTID"]);
        Assert.Equal("AGENTID2", second.Tables[0].Rows[0]["AGENTID"]);

        service.RequestAgentStart(new Dictionary<string, object> { { "QAGENT", "AGENTID1" } });
        Assert.Empty(service.GetDataSetByQuery(SelectOne("AGENTID1")).Tables);
        Assert.Single(service.GetDataSetByQuery(SelectOne("AGENTID2")).Tables);
    }

    static Dictionary<string, object> SelectOne(string agent)
    {
        return new Dictionary<string, object>
        {
            { "AGENTID", agent }, { "ConnectionString", QueryTests.ConnectionString }, { "CommandText", "SELECT 1" }
        };
    }
}
