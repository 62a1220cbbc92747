// Stand-in for System.Data.OracleClient: no Oracle server (nor Oracle's native client) can be had here,
// so each call is handed on to PostgreSQL through Npgsql. Only what ObvezoReptServBL calls;
// ConnectionString is Npgsql's.
using System.Data.Common;
using Npgsql;

namespace System.Data.OracleClient
{
    public class OracleConnection
    {
        internal readonly NpgsqlConnection Npgsql;

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
            Npgsql = new NpgsqlConnection(connectionString);
        }

        public string ConnectionString { get; private set; }

        public ConnectionState State
        {
            get { return Npgsql.State; }
        }

        public void Open()
        {
            Npgsql.Open();
        }

        public void Close()
        {
            Npgsql.Close();
        }
    }

    public class OracleCommand
    {
        internal readonly NpgsqlCommand Npgsql = new NpgsqlCommand();
        private OracleConnection connection;

        public OracleConnection Connection
        {
            get { return connection; }
            set
            {
                connection = value;
                Npgsql.Connection = value.Npgsql;
            }
        }

        public CommandType CommandType
        {
            get { return Npgsql.CommandType; }
            set { Npgsql.CommandType = value; }
        }

        public string CommandText
        {
            get { return Npgsql.CommandText; }
            set { Npgsql.CommandText = value; }
        }

        /// <summary>
        /// Gives Npgsql's parameter collection, unlike System.Data.OracleClient, which gives an
        /// OracleParameterCollection.
        /// </summary>
        public NpgsqlParameterCollection Parameters
        {
            get { return Npgsql.Parameters; }
        }

        public int ExecuteNonQuery()
        {
            return Npgsql.ExecuteNonQuery();
        }
    }

    public class OracleParameter : NpgsqlParameter
    {
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            // SelectCommand is set to the wrapped NpgsqlCommand, so it reads back as that command,
            // not as an OracleCommand as in System.Data.OracleClient.
            SelectCommand = selectCommand.Npgsql;
        }
    }
}
