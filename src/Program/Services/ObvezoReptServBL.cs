/*
 * WCF service that runs database commands for clients through per-client Agent objects, each
 * holding its own reusable Oracle or SQL Server command, connection and data adapter. A client
 * first calls RequestAgentStart, which registers a new Agent under a key such as "AGENTID1" and
 * returns that key in a DataSet. Later GetDataSetByQuery calls pass the key as "AGENTID", and the
 * service hands the whole dictionary to that Agent. The Agent reuses its open connection while the
 * connection string stays the same and turns every unreserved dictionary key into a command
 * parameter; passing "QAGENT" to RequestAgentStart drops an agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.OracleClient;



/// <summary>
/// A single service instance serves every call, so AgentList, the agents counter and tbAgent are
/// shared by all clients; with Reentrant concurrency WCF dispatches one call at a time to it,
/// except while a call is waiting on an outgoing call.
/// </summary>
[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
public class ObvezoReptServBL : IObvezoReptServBL
{

    /// <summary>
    /// Maps the key a client passes as "AGENTID" to that client's Agent.
    /// </summary>
    Dictionary<string, Agent> AgentList = new Dictionary<string, Agent>();
    /// <summary>
    /// Counter for new agent keys; it only increases, so a removed key is not handed out again.
    /// </summary>
    long agents = 0;

    /// <summary>
    /// Schema-only template with one string column AGENTID, copied for each RequestAgentStart
    /// reply.
    /// </summary>
    DataTable tbAgent;

    public ObvezoReptServBL()
    {
        tbAgent = new DataTable();
        tbAgent.Columns.Add("AGENTID", typeof(string));
        // Pre-registered agent, so a client can use "AGENTID-1" without calling RequestAgentStart.
        AgentList.Add("AGENTID-1",new Agent("-1"));
    }


    /// <summary>
    /// Returns the agent named by the "AGENTID" entry, or null when the entry is absent; a key not
    /// in AgentList, a non-string value or a null dictionary throws inside the try and is
    /// swallowed, so these also give null.
    /// </summary>
    public Agent GetAgent(Dictionary<string, object> dicSrcParamater)
    {
        Agent cTmp = null;
        try
        {
            if (dicSrcParamater.ContainsKey("AGENTID"))
            {
                cTmp = AgentList[(string)dicSrcParamater["AGENTID"]];
            }
        }
        catch (Exception e)
        {
        }
        return cTmp;
    }


    /// <summary>
    /// Delegates to the caller's Agent; an unknown or missing AGENTID gives an empty DataSet rather
    /// than an error, while errors from the query itself are written to the console and rethrown to
    /// WCF.
    /// </summary>
    public DataSet GetDataSetByQuery(Dictionary<string, object> dicSrcParamater) 
    {
        Agent cTmp = GetAgent(dicSrcParamater);
        DataSet dstResult = new DataSet();
        if (cTmp == null)
                return dstResult;

        try 
        {                           
      dstResult = cTmp.GetDataSetByQuery(dicSrcParamater);  
        }
        catch (Exception E)
        {
            Console.Write(E.StackTrace, E);
            throw;
        }
        return dstResult;
    }


    /// <summary>
    /// Either stops an agent (when "QAGENT" is given) or starts a new one and returns its key; any
    /// exception is swallowed and whatever DataSet was built so far is returned.
    /// </summary>
    public DataSet RequestAgentStart(Dictionary<string, object> dicSrcParamater)
    {
        DataSet dstResult = new DataSet();
        string QAgentId = "";
        try
        {

            // Stop request: the assignment inserts the key if it is absent, so Remove always
            // succeeds and an unknown id is not an error; an empty DataSet is returned.
            if (dicSrcParamater.ContainsKey("QAGENT"))
            {
                QAgentId = (string)dicSrcParamater["QAGENT"];
                AgentList[QAgentId] = null;
                AgentList.Remove(QAgentId);
                return dstResult;

            }
            // Example: on the first start request agents becomes 1, the key is "AGENTID1" and the
            // Agent is built from "1".
            agents++;

            AgentList.Add("AGENTID" + agents, new Agent(agents.ToString()));

            // Copy keeps the column schema and leaves the shared template empty; the reply holds
            // one table with one row carrying the new key, which the client sends back as
            // "AGENTID".
            DataTable tbtmp = tbAgent.Copy();
            DataRow dr = tbtmp.NewRow();
            dr["AGENTID"] = "AGENTID" + agents;
            tbtmp.Rows.Add(dr);
            dstResult.Merge(tbtmp);
        }
        catch (Exception exp)
        {
        }
        finally 
        {
            // Forces a full garbage collection after every call, whether it succeeded or not.
            GC.Collect();
        }

        return dstResult;
    }
}



/// <summary>
/// Per-client holder of one Oracle command and adapter and one SQL Server command and adapter, kept
/// between calls so open connections and adapters are reused.
/// </summary>
public class Agent
{
   public string ID;
   public SqlCommand sql;   
   public DataSet dsResult;
   public SqlDataAdapter mySqlDa;
   public OracleCommand catCMD;
    public OracleDataAdapter myDa;

   public Agent() { }

   public Agent(string id) 
   {
       // ID gets the "AGETNID" prefix; it is not the key AgentList uses for lookup.
       ID = "AGETNID" + id;
   }

   /// <summary>
   /// Prepares catCMD for the next call: clears its parameters, and if the trimmed connection
   /// string matches the current one, reopens the connection if needed and keeps the command, its
   /// text and myDa. Otherwise it closes the old connection, builds a new command and drops myDa so
   /// a new adapter gets bound. A missing "ConnectionString" entry throws KeyNotFoundException on
   /// the first line.
   /// </summary>
   public void SetUpOracle(Dictionary<string, object> dicSrcParamater)
   {     
        string connectString = (string)dicSrcParamater["ConnectionString"];
        
        if (catCMD != null)
        {
            catCMD.CommandType = CommandType.Text;
            int Count = catCMD.Parameters.Count;
            // RemoveAt(0) once per original parameter empties the collection, since indices shift
            // down after each removal.
            for (int i = 0; i < Count; i++ )
                catCMD.Parameters.RemoveAt(0);

            if (catCMD.Connection.ConnectionString.Trim() == connectString.Trim())
            {
                if (catCMD.Connection.State == ConnectionState.Closed)
                {
                    catCMD.Connection.Open();
                }
                return;
            }
            catCMD.Connection.Close();
        }

      catCMD = new OracleCommand();
        catCMD.CommandType = CommandType.Text;
        // The old adapter is bound to the discarded command, so it must be rebuilt in
        // GetDataSetByQuery.
        myDa = null;

        foreach (KeyValuePair<string, object> item in dicSrcParamater)
        {
            switch (item.Key)
            {
                case "DBTYPE":
                case "AGENTID":
                    break;
                case "CommandText":
                    catCMD.CommandText = (string)dicSrcParamater["CommandText"];
                    break;
                case "ConnectionString":
                    connectString = (string)dicSrcParamater["ConnectionString"];
                    // Always null on the freshly created command, so a new connection is made and
                    // opened here.
                    if (catCMD.Connection == null)
                        catCMD.Connection = new OracleConnection(connectString);

                    if (catCMD.Connection.State == ConnectionState.Closed)
                        catCMD.Connection.Open();

                    break;
                case "CommandType":                 
                    break;
                default:
                    break;
            }

        }

    }

    /// <summary>
    /// Same reuse rule as SetUpOracle, for the SQL Server command; CommandText is left for
    /// GetDataSetByQuery to set, and a new SqlConnection is always created and opened when the
    /// command is rebuilt.
    /// </summary>
    public void SetUpSQLServer(Dictionary<string, object> dicSrcParamater)
    {
        string connectString = (string)dicSrcParamater["ConnectionString"];

        if (sql != null)
        {
            sql.CommandType = CommandType.Text;
            int Count = sql.Parameters.Count;
            for (int i = 0; i < Count; i++)
                sql.Parameters.RemoveAt(0);

            if (sql.Connection.ConnectionString.Trim() == connectString.Trim())
            {
                if (sql.Connection.State == ConnectionState.Closed)
                {
                    sql.Connection.Open();
                }
                return;
            }
            sql.Connection.Close();
        }

        sql = new SqlCommand();
        sql.CommandType = CommandType.Text;
        mySqlDa = null;

        foreach (KeyValuePair<string, object> item in dicSrcParamater)
        {

            switch (item.Key)
            {
                case "DBTYPE":
                case "AGENTID":
                case "CommandText":
                    break;

                case "ConnectionString":
                    connectString = (string)dicSrcParamater["ConnectionString"];
                    sql.Connection = new SqlConnection(connectString);                   
                    if (sql.Connection.State == ConnectionState.Closed)
                        sql.Connection.Open();

                    break;
                case "CommandType":
                    break;
                default:
                    break;
            }

        }      
    }



    /// <summary>
    /// Sets up this agent's command for the chosen database, applies CommandType, CommandText and
    /// parameters from the dictionary, then fills and returns a DataSet; exceptions are written to
    /// the console and rethrown.
    /// </summary>
    public DataSet GetDataSetByQuery(Dictionary<string, object> dicSrcParamater)
    {      
        DataSet dstResult = new DataSet();
        try
        {
            string CommandType = "CommandText";
            string strTmp;
            // Default when DBTYPE is absent; it does not match "ORACLE", but like any value other
            // than "SQLSERVER" it falls through to the Oracle branch.
            string dbType = "Oracle";

            if (dicSrcParamater.ContainsKey("DBTYPE"))
            {
                dbType = dicSrcParamater["DBTYPE"].ToString();
            }

            switch (dbType)
            {
                case "ORACLE":
                default:
                    {
                        SetUpOracle(dicSrcParamater);

                        foreach (KeyValuePair<string, object> item in dicSrcParamater)
                        {
                            switch (item.Key )
                            {                                
                                case "DBTYPE":
                                case "AGENTID":
                                case "ConnectionString":
                                    break;
                                case "CommandType":
                                   strTmp = (string)dicSrcParamater["CommandType"];
                                   // Only "StoredProcedure" and "TableDirect" change the local
                                   // CommandType flag; any other value leaves the command as Text.
                                   switch(strTmp)
                                   {
                                         case "StoredProcedure":
                                              catCMD.CommandType = System.Data.CommandType.StoredProcedure;
                                                CommandType = "StoredProcedure";
                                                   break;
                                         case "TableDirect":
                                                catCMD.CommandType = System.Data.CommandType.TableDirect;
                                                CommandType = "TableDirect";
                                                   break;
                                         default:
                                                catCMD.CommandType = System.Data.CommandType.Text;                                             
                                                   break;
                                   }
                                  break;
                                case "CommandText":
                                   catCMD.CommandText = (string)dicSrcParamater["CommandText"];
                                    break;
                               // Every key not handled above becomes a parameter with that name
                               // and value, and the value must be a string or the cast throws.
                               // Example: keys "AGENTID", "ConnectionString", "CommandText" and
                               // ":ID" with value "7" add exactly one parameter, ":ID" = "7".
                               default:
                                    {
                                        OracleParameter parameter = new OracleParameter();
                                        parameter.ParameterName = item.Key;
                                        parameter.Value = (string)item.Value;
                                        catCMD.Parameters.Add(parameter);
                                    }
                                    break;
                            }
                        }

                        // Stored procedures on Oracle run without a fill, so the caller gets an
                        // empty DataSet.
                        if(CommandType == "StoredProcedure"){
                            catCMD.ExecuteNonQuery();                        
                            return dstResult;
                        }

                        // The adapter is created once per command and reused; it reads catCMD's
                        // current text and parameters on each Fill.
                        if(myDa == null){
                            myDa = new OracleDataAdapter(catCMD);
                            myDa.ContinueUpdateOnError = true;
                        }
                        myDa.Fill(dstResult);
                    }
                    break;
                // The SQL Server path mirrors the Oracle one but has no stored-procedure shortcut:
                // Fill runs for every command type.
                case "SQLSERVER":
                    {
                        SetUpSQLServer(dicSrcParamater);                        
                        foreach (KeyValuePair<string, object> item in dicSrcParamater)
                        {
                            switch (item.Key)
                            {
                                case "DBTYPE":
                                case "AGENTID":
                                case "ConnectionString":
                                    break;
                                case "CommandType":
                                    strTmp = (string)dicSrcParamater["CommandType"];
                                    switch (strTmp)
                                    {
                                      case "StoredProcedure":
                                          sql.CommandType = System.Data.CommandType.StoredProcedure;
                                          CommandType = "StoredProcedure";
                                          break;
                                      case "TableDirect":
                                          sql.CommandType = System.Data.CommandType.TableDirect;
                                          CommandType = "TableDirect";
                                          break;
                                      default:
                                          sql.CommandType = System.Data.CommandType.Text;
                                          break;
                                    }
                                    break;
                                case "CommandText":
                                    sql.CommandText = (string)dicSrcParamater["CommandText"];
                                    break;
                                default:
                                    {
                                        SqlParameter parameter = new SqlParameter();
                                        parameter.ParameterName = item.Key;
                                        parameter.Value = (string)item.Value;
                                        sql.Parameters.Add(parameter);
                                    }
                                    break;
                            }
                        }                       

                        // Kept across calls for as long as SetUpSQLServer keeps the same command.
                        if (mySqlDa == null)
                        {
                            mySqlDa = new SqlDataAdapter(sql);
                        }
                        mySqlDa.Fill(dstResult);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.Write(ex.StackTrace, ex);
            throw;
        }
        finally
        {
        }

        return dstResult;

    }


}
