/*
 * Hosts ObvezoReptServBL in a WCF ServiceHost that takes its endpoints from configuration. It
 * calls RequestAgentStart through a BasicHttpBinding channel to the first endpoint's address and
 * expects AGENTID1. The host is closed even when the call or the assertion throws.
 */
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using Xunit;

// The service's own contract is internal: this copy has the same name, so it is the same contract.
[ServiceContract]
interface IObvezoReptServBL
{
    [OperationContract()]
    DataSet RequestAgentStart(Dictionary<string, object> dicSrcParamater);
}

public class HostTests
{
    [Fact]
    public void HostOpenedFromAppConfigHandsOutAgents()
    {
        ServiceHost host = new ServiceHost(typeof(ObvezoReptServBL));
        host.Open();
        try
        {
            ChannelFactory<IObvezoReptServBL> factory = new ChannelFactory<IObvezoReptServBL>(
                new BasicHttpBinding(), host.Description.Endpoints[0].Address);
            DataSet agent = factory.CreateChannel().RequestAgentStart(new Dictionary<string, object>());
            factory.Close();
            Assert.Equal("AGENTID1", agent.Tables[0].Rows[0]["AGENTID"]);
        }
        finally
        {
            host.Close();
        }
    }
}
