// A stand-in for Microsoft SQL Server, for running and testing OBRIVIA where no SQL Server can be had.
// It speaks as much of SQL Server's wire protocol (TDS 7.4) as System.Data.SqlClient uses for the library,
// its example and its tests, and hands the SQL to SQLite, which does the real work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class Server : IDisposable
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+)\s+AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ExecuteProcedure = new Regex(@"^\s*EXEC(?:UTE)?\s+(\S+?)\s*;?\s*$", RegexOptions.IgnoreCase);
        private readonly TcpListener listener;
        private readonly SqliteConnection database;

        public static void Main(string[] args)
        {
            Server server = new Server(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "settings.db");
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// A server on 127.0.0.1 (port 0: a free one) keeping its data in the SQLite file databaseFile.
        /// </summary>
        public Server(int port, string databaseFile)
        {
            database = new SqliteConnection("Data Source=" + databaseFile);
            database.Open();
            using (SqliteCommand command = new SqliteCommand("CREATE TABLE IF NOT EXISTS sqlserver_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)", database))
            {
                command.ExecuteNonQuery();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (database)
            {
                database.Dispose();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12: // PRELOGIN: VERSION and ENCRYPTION (not supported)
                                writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                                break;
                            case 0x10: // LOGIN7: any login is accepted
                                writer.Write((byte)0xE3); // ENVCHANGE: collation
                                writer.Write((ushort)8);
                                writer.Write((byte)7);
                                writer.Write((byte)Collation.Length);
                                writer.Write(Collation);
                                writer.Write((byte)0);
                                string name = "SqlServer stand-in";
                                writer.Write((byte)0xAD); // LOGINACK, TDS 7.4
                                writer.Write((ushort)(11 + name.Length * 2));
                                writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                WriteBVarChar(writer, name);
                                writer.Write(new byte[] { 16, 0, 0, 0 });
                                WriteDone(writer, 0xFD, 0, 0);
                                break;
                            case 0x01: // SQL batch
                                int headers = BitConverter.ToInt32(message, 0);
                                // The batch text goes to SQLite unchanged, so T-SQL that SQLite
                                // does not know fails here although SQL Server would run it.
                                Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new KeyValuePair<string, string>[0], writer, false);
                                break;
                            case 0x03: // RPC
                                ExecuteRpc(message, writer);
                                break;
                            case 0x06: // attention
                                // Messages are handled one after another, so an attention arrives
                                // only after the batch has finished, and nothing is cancelled,
                                // unlike SQL Server.
                                WriteDone(writer, 0xFD, 0x20, 0);
                                break;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 1) == 0); // end of message
            type = header[0];
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(4088, data.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = 4; // tabular result
                packet[1] = (byte)(offset + size == data.Length ? 1 : 0);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < data.Length);
        }

        // sp_executesql with nvarchar @stmt, @params and nvarchar parameters
        private void ExecuteRpc(byte[] message, BinaryWriter writer)
        {
            int position = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, position);
            position += 2;
            bool executeSql = nameLength == 0xFFFF ? BitConverter.ToUInt16(message, position) == 10
                : Encoding.Unicode.GetString(message, position, nameLength * 2).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            position += (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            while (position < message.Length && message[position + 2 + message[position] * 2] == 0xE7)
            {
                string name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
                position += 1 + message[position] * 2 + 1 + 1 + 2 + Collation.Length; // name, status, type, max length, collation
                int length = BitConverter.ToUInt16(message, position);
                position += 2;
                parameters.Add(new KeyValuePair<string, string>(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(message, position, length)));
                position += length == 0xFFFF ? 0 : length;
            }
            // Any other RPC, such as a procedure called by name or a parameter of another type,
            // gets this error, whereas SQL Server would run it.
            if (!executeSql || parameters.Count == 0 || position < message.Length)
            {
                WriteError(writer, "Only sp_executesql with nvarchar parameters is supported.");
                WriteDone(writer, 0xFE, 2, 0);
                return;
            }
            Execute(parameters[0].Value, parameters.Skip(2), writer, true); // @stmt, @params, then the values
        }

        private void Execute(string sql, IEnumerable<KeyValuePair<string, string>> parameters, BinaryWriter writer, bool rpc)
        {
            ushort status = 0x10; // count
            long count = 0;
            lock (database)
            {
                try
                {
                    Match match = CreateProcedure.Match(sql);
                    if (match.Success)
                    {
                        // CREATE PROCEDURE only stores the body text for SQLite to run on EXEC. A
                        // procedure with parameters fails both patterns and goes to SQLite as
                        // written, unlike SQL Server, which accepts parameters.
                        sql = "INSERT INTO sqlserver_procedures (name, body) VALUES (@name, @body)";
                        parameters = new Dictionary<string, string> { { "@name", match.Groups[1].Value }, { "@body", match.Groups[2].Value } };
                    }
                    else if ((match = ExecuteProcedure.Match(sql)).Success)
                    {
                        using (SqliteCommand lookup = new SqliteCommand("SELECT body FROM sqlserver_procedures WHERE name = @name", database))
                        {
                            lookup.Parameters.AddWithValue("@name", match.Groups[1].Value);
                            sql = (string)lookup.ExecuteScalar();
                        }
                        if (sql == null)
                        {
                            throw new InvalidOperationException("Could not find stored procedure '" + match.Groups[1].Value + "'.");
                        }
                    }
                    using (SqliteCommand command = new SqliteCommand(sql, database))
                    {
                        foreach (KeyValuePair<string, string> parameter in parameters)
                        {
                            command.Parameters.AddWithValue(parameter.Key, (object)parameter.Value ?? DBNull.Value);
                        }
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    WriteResult(reader, writer, rpc);
                                }
                            }
                            while (reader.NextResult());
                            count = Math.Max(0, reader.RecordsAffected);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure is reported as error 50000 with SQLite's message, while SQL
                    // Server gives each kind of error its own number.
                    WriteError(writer, e.Message);
                    status = 2; // error
                }
            }
            if (rpc)
            {
                writer.Write((byte)0x79); // RETURNSTATUS
                writer.Write(0);
            }
            WriteDone(writer, (byte)(rpc ? 0xFE : 0xFD), status, count);
        }

        // COLMETADATA with every column nvarchar and nullable, ROW tokens, DONE
        private static void WriteResult(SqliteDataReader reader, BinaryWriter writer, bool rpc)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                writer.Write(0); // user type
                writer.Write((ushort)1); // nullable
                // Every column goes out as nvarchar and every value as its invariant-culture text,
                // so a client reads strings even for SQLite integers, where SQL Server would send
                // each column's own type.
                writer.Write((byte)0xE7);
                writer.Write((ushort)8000);
                writer.Write(Collation);
                WriteBVarChar(writer, reader.GetName(i));
            }
            long rows = 0;
            while (reader.Read())
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        writer.Write((ushort)0xFFFF);
                        continue;
                    }
                    string value = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                    writer.Write((ushort)(value.Length * 2));
                    writer.Write(value.ToCharArray());
                }
                rows++;
            }
            WriteDone(writer, (byte)(rpc ? 0xFF : 0xFD), 0x11, rows); // more, count
        }

        private static void WriteError(BinaryWriter writer, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(16 + message.Length * 2));
            writer.Write(50000); // number
            writer.Write((byte)1); // state
            writer.Write((byte)16); // class
            writer.Write((ushort)message.Length);
            writer.Write(message.ToCharArray());
            writer.Write((byte)0); // server name
            writer.Write((byte)0); // procedure name
            writer.Write(0); // line number
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(text.ToCharArray());
        }
    }
}
