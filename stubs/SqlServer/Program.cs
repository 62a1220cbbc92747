// Stand-in for SQL Server: listens on a loopback port and speaks just enough TDS 7.4 for
// System.Data.SqlClient, handing each statement on to PostgreSQL through Npgsql.
// Every column comes back as a nullable NVARCHAR; parameters arrive as NVARCHAR.
// Usage: mono SqlServer.exe <port> <Npgsql connection string>
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

/// <summary>
/// Gives each accepted client its own background thread and one PostgreSQL connection, opened at
/// login. Every TDS message is reassembled from its packets, answered with one reply, and the reply
/// is split back into packets. Batches and RPC calls become Npgsql commands, whose results are
/// written back as text columns. An exception while a message is handled replaces whatever reply
/// was built with a single error.
/// </summary>
static class Program
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static string postgres;

    static void Main(string[] args)
    {
        postgres = args[1];
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (NpgsqlConnection connection = new NpgsqlConnection(postgres))
        {
            Stream stream = client.GetStream();
            byte type;
            byte[] message;
            while ((message = ReadMessage(stream, out type)) != null)
            {
                MemoryStream reply = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
                try
                {
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: VERSION, ENCRYPTION = 2 (not supported)
                            writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
                            break;
                        case 0x10: // LOGIN7
                            // Nothing in LOGIN7 is read, user name and password included, so any
                            // login is accepted, unlike SQL Server, which checks them.
                            connection.Open();
                            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); // ENVCHANGE: SQL collation
                            writer.Write(Collation);
                            writer.Write((byte)0);
                            writer.Write((byte)0xAD); // LOGINACK, TDS 7.4
                            writer.Write((ushort)(10 + 2 * "PostgreSQL".Length));
                            writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            WriteByteText(writer, "PostgreSQL");
                            writer.Write(new byte[] { 15, 0, 0, 0 });
                            WriteDone(writer, 0, 0);
                            break;
                        case 0x01: // SQL batch: ALL_HEADERS, then the statement
                            int headers = BitConverter.ToInt32(message, 0);
                            Run(writer, connection, Encoding.Unicode.GetString(message, headers, message.Length - headers),
                                CommandType.Text, new List<NpgsqlParameter>());
                            break;
                        case 0x03: // RPC: sp_executesql (proc id 10) or a procedure by name
                            Call(writer, connection, new BinaryReader(new MemoryStream(message), Encoding.Unicode));
                            break;
                    }
                }
                catch (Exception e)
                {
                    reply.SetLength(0);
                    writer.Write((byte)0xAA); // ERROR, class 16
                    writer.Write((ushort)(14 + 2 * e.Message.Length));
                    // Every error gets number 50000, unlike SQL Server, which sends the number of
                    // the error that actually occurred.
                    writer.Write(50000);
                    writer.Write(new byte[] { 1, 16 });
                    writer.Write((ushort)e.Message.Length);
                    writer.Write(e.Message.ToCharArray());
                    writer.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                    WriteDone(writer, 0x02, 0);
                }
                Send(stream, reply.ToArray());
            }
        }
    }

    static void Call(BinaryWriter writer, NpgsqlConnection connection, BinaryReader reader)
    {
        reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
        ushort nameLength = reader.ReadUInt16();
        string procedure = nameLength == 0xFFFF ? null : new string(reader.ReadChars(nameLength));
        reader.ReadBytes(procedure == null ? 4 : 2); // proc id, option flags
        List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            string name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadBytes(2); // status flags, type NVARCHAR
            ushort maxLength = reader.ReadUInt16();
            reader.ReadBytes(Collation.Length);
            parameters.Add(new NpgsqlParameter(name, ReadNVarChar(reader, maxLength)));
        }
        if (procedure != null)
        {
            Run(writer, connection, procedure, CommandType.StoredProcedure, parameters);
            return;
        }
        string statement = (string)parameters[0].Value;
        parameters.RemoveRange(0, 2); // the statement and the declarations
        Run(writer, connection, statement, CommandType.Text, parameters);
    }

    static object ReadNVarChar(BinaryReader reader, ushort maxLength)
    {
        if (maxLength != 0xFFFF)
        {
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }
        if (reader.ReadUInt64() == ulong.MaxValue) // NVARCHAR(MAX) arrives in chunks
        {
            return DBNull.Value;
        }
        MemoryStream text = new MemoryStream();
        for (int chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
        {
            text.Write(reader.ReadBytes(chunk), 0, chunk);
        }
        return Encoding.Unicode.GetString(text.ToArray());
    }

    static void Run(BinaryWriter writer, NpgsqlConnection connection, string text, CommandType type, List<NpgsqlParameter> parameters)
    {
        using (NpgsqlCommand command = new NpgsqlCommand(text, connection))
        {
            command.CommandType = type;
            command.Parameters.AddRange(parameters.ToArray());
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                do
                {
                    // A statement that returns no columns sends no DONE with a row count, unlike
                    // SQL Server, which reports the rows it affected.
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }
                    writer.Write((byte)0x81); // COLMETADATA
                    writer.Write((ushort)reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        writer.Write(0); // user type
                        writer.Write((ushort)1); // nullable
                        writer.Write((byte)0xE7); // NVARCHAR(4000)
                        writer.Write((ushort)8000);
                        writer.Write(Collation);
                        WriteByteText(writer, reader.GetName(i));
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        writer.Write((byte)0xD1); // ROW
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.IsDBNull(i))
                            {
                                writer.Write(ushort.MaxValue);
                                continue;
                            }
                            byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                            writer.Write((ushort)value.Length);
                            writer.Write(value);
                        }
                    }
                    WriteDone(writer, 0x11, rows); // more, count
                }
                while (reader.NextResult());
            }
        }
        WriteDone(writer, 0, 0);
    }

    static void WriteByteText(BinaryWriter writer, string text)
    {
        writer.Write((byte)text.Length);
        writer.Write(text.ToCharArray());
    }

    static void WriteDone(BinaryWriter writer, ushort status, long rows)
    {
        writer.Write((byte)0xFD);
        writer.Write(status);
        writer.Write((ushort)0);
        writer.Write(rows);
    }

    static byte[] ReadMessage(Stream stream, out byte type)
    {
        BinaryReader input = new BinaryReader(stream);
        MemoryStream message = new MemoryStream();
        byte[] header;
        do
        {
            header = input.ReadBytes(8);
            if (header.Length < 8)
            {
                type = 0;
                return null;
            }
            byte[] body = input.ReadBytes((header[2] << 8 | header[3]) - 8);
            message.Write(body, 0, body.Length);
        }
        while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    static void Send(Stream stream, byte[] payload)
    {
        int offset = 0;
        do
        {
            int size = Math.Min(4088, payload.Length - offset);
            bool last = offset + size == payload.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 }, 0, 8);
            stream.Write(payload, offset, size);
            offset += size;
        }
        while (offset < payload.Length);
    }
}
