// Stand-in for the SQL Server that holds the results database. It listens on 127.0.0.1 and speaks
// just the TDS 7.4 that SqlClient needs: PRELOGIN (encryption not supported), LOGIN7 (any user),
// SQL batches and RPC calls to sp_executesql. Each statement, with its parameters, runs on one
// in-memory SQLite database; rows go back as NVARCHAR text, then DONE with the row count, or an
// ERROR token with SQLite's message.
// Usage: SqlServerStandIn PORT SCHEMA.sql   (PORT 0 takes a free port; the port is printed)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly object DbLock = new object();
    static SqliteConnection db;

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: SqlServerStandIn PORT SCHEMA.sql");
            return 2;
        }
        db = new SqliteConnection("Data Source=:memory:");
        db.Open();
        using (SqliteCommand schema = db.CreateCommand())
        {
            schema.CommandText = File.ReadAllText(args[1]);
            schema.ExecuteNonQuery();
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                byte type;
                byte[] body;
                while ((body = ReadMessage(stream, out type)) != null)
                {
                    byte[] reply;
                    switch (type)
                    {
                        case 0x12: reply = PreLoginReply(); break;
                        case 0x10: reply = LoginReply(body); break;
                        case 0x01: reply = Execute(Encoding.Unicode.GetString(body, HeadersLength(body), body.Length - HeadersLength(body)), new List<KeyValuePair<string, object>>(), 0xFD); break;
                        case 0x03: reply = ExecuteRpc(body); break;
                        case 0x06: reply = Done(0xFD, 0x20, 0); break;
                        default: reply = Error("TDS message type " + type + " is not supported", 0xFD); break;
                    }
                    Send(stream, reply);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Reads packets up to the end of one message; null when the client has gone.</summary>
    static byte[] ReadMessage(Stream stream, out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadExactly(stream, header, 8))
                return null;
            type = header[0];
            byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(stream, payload, payload.Length))
                return null;
            message.Write(payload, 0, payload.Length);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    static bool ReadExactly(Stream stream, byte[] buffer, int count)
    {
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0)
                return false;
        return true;
    }

    static void Send(Stream stream, byte[] data)
    {
        byte packetId = 1;
        for (int offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length >= data.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet, 0, packet.Length);
            if (last)
                break;
        }
    }

    static byte[] PreLoginReply()
    {
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS, then the terminator.
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        MemoryStream reply = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            reply.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
            offset += options[i].Length;
        }
        reply.WriteByte(0xFF);
        foreach (byte[] option in options)
            reply.Write(option, 0, option.Length);
        return reply.ToArray();
    }

    static byte[] LoginReply(byte[] login)
    {
        string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
        MemoryStream reply = new MemoryStream();
        BinaryWriter w = new BinaryWriter(reply);
        WriteToken(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, "master"); });
        WriteToken(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
        // Reports 4096 as both the old and the new packet size whatever the client asked for,
        // where SQL Server takes the size the client requests.
        WriteToken(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, PacketSize.ToString()); BVarChar(t, PacketSize.ToString()); });
        WriteToken(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(t, "SqlServerStandIn"); t.Write(new byte[] { 15, 0, 0, 0 }); });
        w.Write(Done(0xFD, 0, 0));
        return reply.ToArray();
    }

    /// <summary>RPC to sp_executesql: the statement, its declarations, then the named values.</summary>
    static byte[] ExecuteRpc(byte[] body)
    {
        try
        {
            int p = HeadersLength(body);
            int nameLength = BitConverter.ToUInt16(body, p);
            p += 2;
            bool executeSql = nameLength == 0xFFFF ? BitConverter.ToUInt16(body, p) == 10
                : Encoding.Unicode.GetString(body, p, nameLength * 2).EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase);
            p += (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            if (!executeSql)
                return Error("Only sp_executesql is supported", 0xFE);
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (p < body.Length && body[p] != 0x80 && body[p] != 0xFF)
            {
                string name = Encoding.Unicode.GetString(body, p + 1, body[p] * 2);
                p += 1 + body[p] * 2 + 1;
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(body, ref p)));
            }
            string sql = (string)parameters[0].Value;
            return Execute(sql, parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(0, parameters.Count - 2)), 0xFE);
        }
        catch (NotSupportedException ex)
        {
            return Error(ex.Message, 0xFE);
        }
    }

    /// <summary>
    /// Accepts only integer, bit, float and non-max (n)varchar parameters; any other type, such as
    /// datetime or decimal, becomes an error reply, where SQL Server accepts them.
    /// </summary>
    static object ReadValue(byte[] b, ref int p)
    {
        byte type = b[p++];
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
                {
                    int length = b[++p];
                    p++;
                    if (length == 0)
                        return null;
                    object value;
                    if (type == 0x68)
                        value = b[p] != 0;
                    else if (type == 0x6D)
                        value = length == 4 ? BitConverter.ToSingle(b, p) : BitConverter.ToDouble(b, p);
                    else
                        value = length == 1 ? b[p] : length == 2 ? BitConverter.ToInt16(b, p) : length == 4 ? BitConverter.ToInt32(b, p) : BitConverter.ToInt64(b, p);
                    p += length;
                    return value;
                }
            case 0xE7: // NVARCHAR
            case 0xA7: // VARCHAR
                {
                    if (BitConverter.ToUInt16(b, p) == 0xFFFF)
                        throw new NotSupportedException("(max) parameters are not supported");
                    p += 2 + Collation.Length;
                    int length = BitConverter.ToUInt16(b, p);
                    p += 2;
                    if (length == 0xFFFF)
                        return null;
                    string value = type == 0xE7 ? Encoding.Unicode.GetString(b, p, length) : Encoding.Latin1.GetString(b, p, length);
                    p += length;
                    return value;
                }
            default:
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not supported");
        }
    }

    static byte[] Execute(string sql, List<KeyValuePair<string, object>> parameters, byte doneToken)
    {
        MemoryStream reply = new MemoryStream();
        BinaryWriter w = new BinaryWriter(reply);
        lock (DbLock)
        {
            try
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (KeyValuePair<string, object> parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        long count = 0;
                        // Only the reader's first result set is sent as rows; SQL Server sends a
                        // result set for each row-returning statement in a batch.
                        if (reader.FieldCount > 0)
                        {
                            w.Write((byte)0x81);
                            w.Write((ushort)reader.FieldCount);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                w.Write(0u);
                                w.Write((ushort)0x0001);
                                w.Write((byte)0xE7);
                                w.Write((ushort)8000);
                                w.Write(Collation);
                                BVarChar(w, reader.GetName(i));
                            }
                            while (reader.Read())
                            {
                                count++;
                                w.Write((byte)0xD1);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    if (reader.IsDBNull(i))
                                    {
                                        w.Write((ushort)0xFFFF);
                                        continue;
                                    }
                                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                    w.Write((ushort)text.Length);
                                    w.Write(text);
                                }
                            }
                        }
                        else
                            count = Math.Max(0, reader.RecordsAffected);
                        w.Write(Done(doneToken, 0x10, count));
                    }
                }
            }
            catch (SqliteException ex)
            {
                return Error(ex.Message, doneToken);
            }
        }
        return reply.ToArray();
    }

    static byte[] Error(string message, byte doneToken)
    {
        MemoryStream reply = new MemoryStream();
        BinaryWriter w = new BinaryWriter(reply);
        WriteToken(w, 0xAA, t =>
        {
            // Every error carries number 50000, state 1 and severity 16 with SQLite's own message,
            // rather than SQL Server's own error numbers.
            t.Write(50000);
            t.Write((byte)1);
            t.Write((byte)16);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(t, "SqlServerStandIn");
            BVarChar(t, "");
            t.Write(1);
        });
        w.Write(Done(doneToken, 0x02, 0));
        return reply.ToArray();
    }

    static byte[] Done(byte token, ushort status, long count)
    {
        MemoryStream done = new MemoryStream();
        BinaryWriter w = new BinaryWriter(done);
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
        return done.ToArray();
    }

    static void WriteToken(BinaryWriter w, byte token, Action<BinaryWriter> content)
    {
        MemoryStream data = new MemoryStream();
        content(new BinaryWriter(data));
        w.Write(token);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    /// <summary>Length of the ALL_HEADERS block that starts batches and RPC requests.</summary>
    static int HeadersLength(byte[] body)
    {
        return BitConverter.ToInt32(body, 0);
    }
}
