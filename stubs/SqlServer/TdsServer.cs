// Stand-in for SQL Server: no SQL Server can be had here, so this small server speaks TDS 7.4 on
// 127.0.0.1 to System.Data.SqlClient and hands each statement to SQLite (Mono.Data.Sqlite).
using System;
using System.Collections.Generic;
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
    public class TdsServer : IDisposable
    {
        // LCID 0x0409, SQL_Latin1_General_CP1_CI_AS (sort id 52, code page 1252).
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly SqliteConnection db;
        readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;

        public TdsServer(string dbFile)
        {
            SqlFunctions.Register();
            db = new SqliteConnection("Data Source=" + dbFile);
            db.Open();
        }

        // Runs a T-SQL script: batches split on lines that are just GO; CREATE PROCEDURE batches are stored.
        public void RunScript(string sqlText)
        {
            foreach (string batch in Regex.Split(sqlText, @"^\s*go\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Match m = Regex.Match(batch, @"^(\s|--[^\n]*\n|/\*.*?\*/)*create\s+proc(edure)?\s+([\w\.\[\]]+)(.*?)\bas\b(.*)$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                lock (db)
                {
                    if (m.Success)
                    {
                        string body = m.Groups[5].Value;
                        Match b = Regex.Match(body, @"^\s*begin\b(.*)\bend\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        // Only the body is stored; the declared parameter list, with its types and
                        // defaults, is dropped, so defaults are not applied as SQL Server would
                        // apply them.
                        procedures[ProcName(m.Groups[3].Value)] = b.Success ? b.Groups[1].Value : body;
                        continue;
                    }
                    try
                    {
                        Sql.Run(db, batch, new List<KeyValuePair<string, object>>(), new List<Result>());
                    }
                    catch (Exception e)
                    {
                        throw new Exception(e.Message + "\nin batch:\n" + batch.Trim(), e);
                    }
                }
            }
        }

        public void Start(int port = 1433)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            TcpListener l = listener;
            new Thread(() => Accept(l)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }
            lock (clients)
            {
                foreach (TcpClient c in clients)
                    c.Close();
                clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
            lock (db)
                db.Dispose();
        }

        void Accept(TcpListener l)
        {
            try
            {
                while (true)
                {
                    TcpClient client = l.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                int type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    byte[] reply;
                    try
                    {
                        reply = Handle(type, message);
                    }
                    catch (Exception e)
                    {
                        reply = Reply(w => { Error(w, e.Message); Done(w, 0xFD, 0x02, 0, 0); });
                    }
                    WritePackets(stream, reply);
                }
            }
            catch (Exception)
            {
                // client gone
            }
            finally
            {
                lock (clients)
                    clients.Remove(client);
                client.Close();
            }
        }

        byte[] Handle(int type, byte[] message)
        {
            switch (type)
            {
                case 0x12:
                    return PreLogin();
                case 0x10:
                    return Login(message);
                case 0x01:
                    int start = BitConverter.ToInt32(message, 0);
                    return Execute(Encoding.Unicode.GetString(message, start, message.Length - start), new List<KeyValuePair<string, object>>(), false);
                case 0x03:
                    return Rpc(message);
                case 0x06:
                    return Reply(w => Done(w, 0xFD, 0x20, 0, 0));
            }
            // Any other request type gets an error reply, unlike SQL Server, which also accepts
            // bulk load and transaction manager requests.
            throw new NotSupportedException("Request type 0x" + type.ToString("X2") + " is not supported.");
        }

        static byte[] PreLogin()
        {
            // VERSION, ENCRYPTION = 2 (not supported), INSTOPT, THREADID, MARS = 0; option ids are 0..4.
            byte[][] data = { new byte[] { 15, 0, 7, 208, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                ms.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length }, 0, 5);
                offset += data[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] d in data)
                ms.Write(d, 0, d.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// The login is accepted without checking user name or password, unlike SQL Server, which
        /// authenticates it; only the database name is read and echoed back.
        /// </summary>
        static byte[] Login(byte[] message)
        {
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            string program = "pelreRex SQL stand-in";
            return Reply(w =>
            {
                w.Write((byte)0xAD);
                w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar(w, program);
                w.Write(new byte[] { 15, 0, 7, 208 });
                EnvChange(w, 1, database == "" ? "master" : database, "master");
                w.Write((byte)0xE3);
                w.Write((ushort)8);
                w.Write((byte)7);
                w.Write((byte)5);
                w.Write(Collation);
                w.Write((byte)0);
                EnvChange(w, 4, "4096", "4096");
                Done(w, 0xFD, 0, 0, 0);
            });
        }

        byte[] Rpc(byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = r.ReadUInt32();
            int nameLength = r.ReadUInt16();
            string proc = null;
            if (nameLength == 0xFFFF)
            {
                int id = r.ReadUInt16();
                // Of the numbered system procedures only id 10 is accepted, unlike SQL Server,
                // which accepts the others too.
                if (id != 10)
                    throw new NotSupportedException("Procedure id " + id + " is not supported.");
            }
            else
                proc = Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            if (proc == null)
                return Execute((string)values[0].Value, values.Skip(2).ToList(), true);
            string body;
            bool found;
            lock (db)
                found = procedures.TryGetValue(ProcName(proc), out body);
            if (!found)
                return Reply(w => { Error(w, "Could not find stored procedure '" + proc + "'."); Done(w, 0xFE, 0x02, 0, 0); });
            return Execute(body, values, true);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                    {
                        r.ReadByte();
                        int length = r.ReadByte();
                        if (length == 0)
                            return DBNull.Value;
                        if (type == 0x6D)
                            return length == 4 ? r.ReadSingle() : r.ReadDouble();
                        if (type == 0x68)
                            return (long)r.ReadByte();
                        return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : r.ReadInt64();
                    }
                case 0x6A:
                case 0x6C:
                    {
                        r.ReadBytes(2);
                        byte scale = r.ReadByte();
                        int length = r.ReadByte();
                        if (length == 0)
                            return DBNull.Value;
                        bool negative = r.ReadByte() == 0;
                        byte[] m = new byte[16];
                        Array.Copy(r.ReadBytes(length - 1), m, length - 1);
                        decimal d = new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), negative, scale);
                        if (scale == 0)
                            return (long)d;
                        // Decimals with a scale become double and those without become long, so
                        // exact values can lose digits, unlike SQL Server, which keeps them
                        // decimal.
                        return (double)d;
                    }
                case 0xE7:
                case 0xA7:
                case 0xEF:
                    {
                        int max = r.ReadUInt16();
                        r.ReadBytes(5);
                        byte[] data;
                        if (max == 0xFFFF)
                        {
                            if (r.ReadUInt64() == ulong.MaxValue)
                                return DBNull.Value;
                            MemoryStream ms = new MemoryStream();
                            int chunk;
                            while ((chunk = r.ReadInt32()) > 0)
                                ms.Write(r.ReadBytes(chunk), 0, chunk);
                            data = ms.ToArray();
                        }
                        else
                        {
                            int length = r.ReadUInt16();
                            if (length == 0xFFFF)
                                return DBNull.Value;
                            data = r.ReadBytes(length);
                        }
                        return type == 0xA7 ? Encoding.GetEncoding(1252).GetString(data) : Encoding.Unicode.GetString(data);
                    }
            }
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }

        // Runs the statements and answers: per statement COLMETADATA + ROWs + DONE (DONEINPROC in an RPC),
        // an ERROR token on the first failure.
        byte[] Execute(string sql, List<KeyValuePair<string, object>> parameters, bool rpc)
        {
            List<Result> results = new List<Result>();
            string error = null;
            try
            {
                // All clients share the one SQLite connection under this lock, so their statements
                // run one at a time and are not isolated sessions as in SQL Server.
                lock (db)
                    Sql.Run(db, sql, parameters, results);
            }
            catch (Exception e)
            {
                // SQLite messages read "SQLite error\n<reason>": keep the reason.
                error = e.Message.Substring(e.Message.IndexOf('\n') + 1);
            }
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            long lastDone = -1;
            foreach (Result result in results)
            {
                if (result.Names != null)
                    WriteRows(w, result);
                w.Flush();
                lastDone = ms.Position;
                Done(w, (byte)(rpc ? 0xFF : 0xFD), result.Count < 0 ? 0x01 : 0x11, result.IsSelect ? 0xC1 : 0, result.Count);
            }
            if (error != null)
            {
                Error(w, error);
                Done(w, (byte)(rpc ? 0xFE : 0xFD), 0x02, 0, 0);
            }
            else if (rpc)
            {
                // The return status is always 0, unlike SQL Server, which returns the procedure's
                // RETURN value.
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, 0, 0, 0);
            }
            else if (lastDone < 0)
                Done(w, 0xFD, 0, 0, 0);
            w.Flush();
            byte[] reply = ms.ToArray();
            if (error == null && !rpc && lastDone >= 0)
                reply[lastDone + 1] &= 0xFE;
            return reply;
        }

        static void WriteRows(BinaryWriter w, Result result)
        {
            // Column kinds from the values: 1 INT, 2 BIGINT, 3 BIT, 0 NVARCHAR(MAX).
            int n = result.Names.Length;
            int[] kind = new int[n];
            for (int i = 0; i < n; i++)
            {
                bool bit = result.Types[i].Equals("bit", StringComparison.OrdinalIgnoreCase), integer = true, big = false, any = false;
                foreach (object[] row in result.Rows)
                {
                    object v = row[i];
                    if (v is DBNull)
                        continue;
                    any = true;
                    if (v is bool)
                        bit = true;
                    else if (v is long || v is int || v is short || v is byte)
                        big |= Convert.ToInt64(v) < int.MinValue || Convert.ToInt64(v) > int.MaxValue;
                    else
                        integer = false;
                }
                // Declared types other than bit are not sent: dates, decimals and floats all
                // travel as NVARCHAR(MAX) text, and a column holding only NULLs is text too,
                // unlike SQL Server, which sends each column's own type.
                kind[i] = bit ? 3 : integer && any ? (big ? 2 : 1) : 0;
            }
            w.Write((byte)0x81);
            w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                if (kind[i] == 0)
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)0xFFFF);
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)(kind[i] == 3 ? 0x68 : 0x26));
                    w.Write((byte)(kind[i] == 3 ? 1 : kind[i] == 2 ? 8 : 4));
                }
                BVarChar(w, result.Names[i]);
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                {
                    object v = row[i];
                    if (kind[i] == 0)
                    {
                        if (v is DBNull)
                        {
                            w.Write(ulong.MaxValue);
                            continue;
                        }
                        byte[] b = Encoding.Unicode.GetBytes(Sql.Text(v));
                        w.Write((ulong)b.Length);
                        if (b.Length > 0)
                        {
                            w.Write(b.Length);
                            w.Write(b);
                        }
                        w.Write(0);
                    }
                    else if (v is DBNull)
                        w.Write((byte)0);
                    else if (kind[i] == 3)
                    {
                        w.Write((byte)1);
                        w.Write((byte)(Sql.ToBool(v) ? 1 : 0));
                    }
                    else if (kind[i] == 2)
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToInt64(v));
                    }
                    else
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(v));
                    }
                }
            }
        }

        static void Done(BinaryWriter w, byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count < 0 ? 0 : count);
        }

        static void Error(BinaryWriter w, string message)
        {
            if (message.Length > 4000)
                message = message.Substring(0, 4000);
            string server = "SqlServer";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            // Every error carries number 50000, state 1 and severity 16, unlike SQL Server, which
            // reports each failure's own number.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, server);
            BVarChar(w, "");
            w.Write(1);
        }

        static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
            w.Write(type);
            BVarChar(w, newValue);
            BVarChar(w, oldValue);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static byte[] Reply(Action<BinaryWriter> write)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            write(w);
            w.Flush();
            return ms.ToArray();
        }

        static string ProcName(string name)
        {
            return name.Split('.').Last().Trim('[', ']');
        }

        // Reads packets (8-byte header, big-endian length) until the one marked end of message.
        static byte[] ReadMessage(Stream s, out int type)
        {
            MemoryStream ms = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFull(s, header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(s, body, body.Length))
                    return null;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return ms.ToArray();
            }
        }

        static bool ReadFull(Stream s, byte[] buffer, int count)
        {
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(buffer, got, count - got)) <= 0)
                    return false;
            return true;
        }

        // Replies go out as tabular-result packets of at most 4096 bytes.
        static void WritePackets(Stream s, byte[] data)
        {
            int position = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(4096 - 8, data.Length - position);
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(position + n == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Array.Copy(data, position, packet, 8, n);
                s.Write(packet, 0, packet.Length);
                position += n;
            } while (position < data.Length);
        }
    }
}
