/*
 * WCF contract: both operations take a name-to-value dictionary and return a DataSet, one to run
 * queries and one to manage agents.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Data;


[ServiceContract]
interface IObvezoReptServBL
{
    [OperationContract()]
    DataSet GetDataSetByQuery(Dictionary<string, object> dicSrcParamater);

    [OperationContract()]
    DataSet RequestAgentStart(Dictionary<string, object> dicSrcParamater);

}
