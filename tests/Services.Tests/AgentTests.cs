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
        DataSet released = service.GetDataSetByQuery(new Dictionary<string, object> { { "AGENTID", "AGENTID1" } });
        Assert.Empty(released.Tables);
    }
}
