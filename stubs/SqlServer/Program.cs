// Stand-in for SQL Server, for the tests and the example only: it listens on 127.0.0.1 at the port
// given as its first argument and speaks the part of TDS that Mono's SqlClient uses for DbUtil
// (prelogin without TLS, login, SQL batches, sp_executesql with parameters, result sets, row counts
// and errors). Every statement runs in one in-memory SQLite database shared by all connections, so
// SQL must be in SQLite's dialect; @Name parameters are bound as they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly SqliteConnection database = new SqliteConnection("Data Source=:memory:");
        private static Encoding varcharEncoding;

        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            varcharEncoding = Encoding.GetEncoding(1252);
            database.Open();
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = readMessage(stream, out type)) != null)
                    {
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        if (type == 0x12)
                        {
                            // VERSION, ENCRYPTION 2 (not supported, so no TLS), INSTOPT and MARS.
                            reply.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                16, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            // Any login succeeds without checking user or password. Only LOGINACK
                            // and DONE are sent back, whereas SQL Server also sends ENVCHANGE
                            // tokens for database, collation and packet size.
                            writeLoginAck(reply);
                        }
                        else if (type == 0x01 || type == 0x03)
                        {
                            execute(reply, message, type == 0x03);
                        }
                        writePackets(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message; null when the client has gone.
        /// </summary>
        private static byte[] readMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!readFully(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!readFully(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool readFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0, n;
            while (read < count && (n = stream.Read(buffer, read, count - read)) > 0)
            {
                read += n;
            }
            return read == count;
        }

        private static void writePackets(Stream stream, byte[] data)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                // Replies always go out in packets of at most 4096 bytes including the header,
                // whatever packet size the client's login asked for. SQL Server uses the
                // negotiated size.
                var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static void writeLoginAck(BinaryWriter reply)
        {
            reply.Write((byte)0xE3);
            reply.Write((ushort)8);
            reply.Write((byte)7);
            reply.Write((byte)5);
            reply.Write(collation);
            reply.Write((byte)0);
            const string name = "SQL Server stand-in";
            reply.Write((byte)0xAD);
            reply.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            reply.Write((byte)1);
            reply.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writeBVarchar(reply, name);
            reply.Write(new byte[] { 1, 0, 0, 0 });
            writeDone(reply, 0, 0);
        }

        /// <summary>
        /// Runs a SQL batch, or an RPC call of sp_executesql with its parameters, and writes its
        /// result sets and row count, or the error that SQLite gives.
        /// </summary>
        private static void execute(BinaryWriter reply, byte[] message, bool rpc)
        {
            var input = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            input.ReadBytes(input.ReadInt32() - 4);
            // One lock over the shared connection makes statements from all clients run one at a
            // time. SQL Server runs sessions concurrently.
            lock (database)
            {
                using (var command = database.CreateCommand())
                {
                    try
                    {
                        if (rpc)
                        {
                            readRpc(input, command);
                        }
                        else
                        {
                            command.CommandText = Encoding.Unicode.GetString(input.ReadBytes(message.Length));
                        }
                        var results = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        using (var reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    writeResultSet(results, reader);
                                }
                            }
                            while (reader.NextResult());
                            writeDone(results, (ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(reader.RecordsAffected, 0));
                        }
                        reply.Write(((MemoryStream)results.BaseStream).ToArray());
                    }
                    catch (Exception e) when (e is SqliteException || e is InvalidOperationException || e is NotSupportedException)
                    {
                        writeError(reply, e.Message);
                    }
                }
            }
        }

        private static void readRpc(BinaryReader input, SqliteCommand command)
        {
            if (input.ReadUInt16() != 0xFFFF || input.ReadUInt16() != 10)
            {
                // SQL Server runs any procedure named or numbered in an RPC request. This stub
                // serves only procedure ID 10, sp_executesql, and answers any other procedure with
                // an error.
                throw new NotSupportedException("Only sp_executesql is served");
            }
            input.ReadUInt16();
            int position = 0;
            while (input.BaseStream.Position < input.BaseStream.Length)
            {
                string name = new string(input.ReadChars(input.ReadByte()));
                input.ReadByte();
                object value = readValue(input);
                if (position++ == 0)
                {
                    command.CommandText = (string)value;
                }
                else if (name.Length > 0)
                {
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
            }
        }

        private static object readValue(BinaryReader input)
        {
            byte type = input.ReadByte();
            switch (type)
            {
                case 0x26:
                    input.ReadByte();
                    switch (input.ReadByte())
                    {
                        case 0: return null;
                        case 1: return (long)input.ReadByte();
                        case 2: return (long)input.ReadInt16();
                        case 4: return (long)input.ReadInt32();
                        default: return input.ReadInt64();
                    }
                case 0x63:
                    input.ReadInt32();
                    input.ReadBytes(5);
                    int textLength = input.ReadInt32();
                    return textLength < 0 ? null : Encoding.Unicode.GetString(input.ReadBytes(textLength));
                case 0xA7:
                case 0xE7:
                    var encoding = type == 0xE7 ? Encoding.Unicode : varcharEncoding;
                    ushort maxLength = input.ReadUInt16();
                    input.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = input.ReadUInt16();
                        return length == 0xFFFF ? null : encoding.GetString(input.ReadBytes(length));
                    }
                    if (input.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    var plp = new MemoryStream();
                    int chunk;
                    while ((chunk = input.ReadInt32()) > 0)
                    {
                        plp.Write(input.ReadBytes(chunk), 0, chunk);
                    }
                    return encoding.GetString(plp.ToArray());
                default:
                    // Parameter types other than the four handled above come back as an error
                    // here. SQL Server accepts every TDS type, such as datetime, bit or decimal.
                    throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not served", type));
            }
        }

        /// <summary>
        /// Integers go out as bigint, reals as float and everything else as nvarchar, each column
        /// typed by its first non-null value.
        /// </summary>
        private static void writeResultSet(BinaryWriter results, SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var types = new byte[reader.FieldCount];
            results.Write((byte)0x81);
            results.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                object sample = rows.Find(r => !(r[i] is DBNull))?[i];
                types[i] = sample is long ? (byte)0x26 : sample is double ? (byte)0x6D : (byte)0xE7;
                results.Write(0);
                results.Write((ushort)1);
                results.Write(types[i]);
                if (types[i] == 0xE7)
                {
                    results.Write((ushort)8000);
                    results.Write(collation);
                }
                else
                {
                    results.Write((byte)8);
                }
                writeBVarchar(results, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                results.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (types[i] == 0xE7)
                    {
                        var text = row[i] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                        results.Write((ushort)(text == null ? 0xFFFF : text.Length));
                        results.Write(text ?? new byte[0]);
                    }
                    else if (row[i] is DBNull)
                    {
                        results.Write((byte)0);
                    }
                    else
                    {
                        results.Write((byte)8);
                        if (types[i] == 0x26)
                        {
                            results.Write(Convert.ToInt64(row[i]));
                        }
                        else
                        {
                            results.Write(Convert.ToDouble(row[i]));
                        }
                    }
                }
            }
            writeDone(results, 0x11, rows.Count);
        }

        private static void writeError(BinaryWriter reply, string message)
        {
            const string server = "stand-in";
            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            reply.Write(50000);
            reply.Write((byte)1);
            reply.Write((byte)16);
            reply.Write((ushort)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            writeBVarchar(reply, server);
            reply.Write((byte)0);
            reply.Write(1);
            writeDone(reply, 0x02, 0);
        }

        private static void writeDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        private static void writeBVarchar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
