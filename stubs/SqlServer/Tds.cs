// Stand-in for Microsoft SQL Server: the TDS 7.4 endpoint that System.Data.SqlClient talks to
// (PRELOGIN without encryption, LOGIN7, SQL batches, RPC, attention), each statement run by Engine on SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// Server accepts TCP connections on a background thread and starts a Session for each one on
    /// its own background thread. A Session reads whole TDS messages, dispatches on the packet type
    /// and answers with tokens built by Writer, which Send splits into 4096-byte packets. Reader
    /// decodes the values of RPC parameters. The Engine opened at login holds the connection's
    /// state and is disposed when the connection ends.
    /// </summary>
    public class Server
    {
        private readonly TcpListener listener;
        public readonly string DataFolder;
        public readonly string SchemaFile;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        // port 0 takes a free one
        public Server(int port, string dataFolder, string schemaFile)
        {
            DataFolder = dataFolder;
            SchemaFile = schemaFile;
            Directory.CreateDirectory(dataFolder);
            Functions.Register();
            // Binds to the loopback address, so clients on other machines cannot connect, unlike a
            // SQL Server instance configured for network access.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch { return; }
                    Thread s = new Thread(() => new Session(this, client).Run());
                    s.IsBackground = true;
                    s.Start();
                }
            });
            t.IsBackground = true;
            t.Start();
        }
    }

    // One client connection.
    internal class Session
    {
        private const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        private readonly Server server;
        private readonly TcpClient client;
        private readonly NetworkStream net;
        private Engine engine;

        public Session(Server server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            net = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte status;
                byte type;
                byte[] msg;
                while ((msg = ReadMessage(out type, out status)) != null)
                {
                    if ((status & 0x08) != 0 && engine != null) engine.Reset();
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(msg); break;
                        case 0x01: Batch(msg); break;
                        case 0x03: Rpc(msg); break;
                        case 0x06: Send(Done(DoneAttn, 0)); break;
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (engine != null) engine.Dispose();
                client.Close();
            }
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream ms = new MemoryStream();
            type = 0;
            status = 0;
            while (true)
            {
                byte[] head = ReadExactly(8);
                if (head == null) return null;
                type = head[0];
                status |= head[1];
                int len = (head[2] << 8) | head[3];
                byte[] body = ReadExactly(len - 8);
                if (body == null) return null;
                ms.Write(body, 0, body.Length);
                if ((head[1] & 0x01) != 0) return ms.ToArray();
            }
        }

        private byte[] ReadExactly(int n)
        {
            byte[] buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = net.Read(buf, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return buf;
        }

        private void Send(byte[] payload)
        {
            // The packet size is fixed at 4096 bytes and any size the client asks for in LOGIN7 is
            // ignored, whereas SQL Server negotiates it; the SPID bytes of the header stay zero
            // where SQL Server puts the session id.
            const int size = 4096;
            int at = 0;
            byte id = 1;
            do
            {
                int chunk = Math.Min(size - 8, payload.Length - at);
                bool last = at + chunk >= payload.Length;
                byte[] pkt = new byte[chunk + 8];
                pkt[0] = 0x04;
                pkt[1] = (byte)(last ? 1 : 0);
                pkt[2] = (byte)((chunk + 8) >> 8);
                pkt[3] = (byte)(chunk + 8);
                pkt[6] = id++;
                Buffer.BlockCopy(payload, at, pkt, 8, chunk);
                net.Write(pkt, 0, pkt.Length);
                at += chunk;
            } while (at < payload.Length);
        }

        private void PreLogin()
        {
            // VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, THREADID, MARS off
            byte[][] data = { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 0 }, new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                ms.WriteByte((byte)i);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte(0); ms.WriteByte((byte)data[i].Length);
                offset += data[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] d in data) ms.Write(d, 0, d.Length);
            Send(ms.ToArray());
        }

        private static string LoginString(byte[] msg, int at)
        {
            int off = BitConverter.ToUInt16(msg, at), len = BitConverter.ToUInt16(msg, at + 2);
            return Encoding.Unicode.GetString(msg, off, len * 2);
        }

        private void Login(byte[] msg)
        {
            // Only the database name is read from LOGIN7, and user name and password are ignored,
            // so a login succeeds whenever Engine opens. SQL Server checks the credentials and
            // rejects bad ones with error 18456.
            string database = LoginString(msg, 68);
            if (database.Length == 0) database = "master";
            Writer w = new Writer();
            try
            {
                engine = new Engine(server, database);
            }
            catch (Exception e)
            {
                w.Error(18456, "Login failed: " + e.Message, 14);
                w.Raw(Done(DoneError, 0));
                Send(w.ToArray());
                return;
            }
            w.EnvChange(1, database, "master");
            // The collation is fixed for every database, while SQL Server sends the collation of
            // the database being used.
            w.EnvChangeBytes(7, Writer.Collation);
            w.EnvChange(2, "us_english", "");
            w.EnvChange(4, "4096", "4096");
            // LOGINACK: SQL interface, TDS 7.4, program name, version 12.0.2000
            Writer ack = new Writer();
            ack.Byte(1);
            ack.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Raw(new byte[] { 12, 0, 0x07, 0xD0 });
            byte[] a = ack.ToArray();
            w.Byte(0xAD); w.UShort(a.Length); w.Raw(a);
            w.Raw(Done(0, 0));
            Send(w.ToArray());
        }

        private static byte[] Done(int status, long rows, byte token = 0xFD)
        {
            Writer w = new Writer();
            // CurCmd is 0xC1 in every DONE, DONEPROC and DONEINPROC token, whereas SQL Server
            // reports the kind of statement that finished.
            w.Byte(token); w.UShort(status); w.UShort(0xC1); w.Long(rows);
            return w.ToArray();
        }

        private static int SkipHeaders(byte[] msg)
        {
            return msg.Length >= 4 ? (int)BitConverter.ToUInt32(msg, 0) : 0;
        }

        private void Batch(byte[] msg)
        {
            int at = SkipHeaders(msg);
            string sql = Encoding.Unicode.GetString(msg, at, msg.Length - at);
            Writer w = new Writer();
            Run(w, () => engine.ExecuteBatch(sql, new Dictionary<string, object>()), false);
            Send(w.ToArray());
        }

        private void Rpc(byte[] msg)
        {
            int at = SkipHeaders(msg);
            int nameLen = BitConverter.ToUInt16(msg, at); at += 2;
            string proc;
            if (nameLen == 0xFFFF)
            {
                int id = BitConverter.ToUInt16(msg, at); at += 2;
                // Only procedure id 10 is mapped; the other predefined ids that SQL Server
                // understands become names such as "#11" here.
                proc = id == 10 ? "sp_executesql" : "#" + id;
            }
            else
            {
                proc = Encoding.Unicode.GetString(msg, at, nameLen * 2); at += nameLen * 2;
            }
            at += 2; // option flags
            List<KeyValuePair<string, object>> args = new List<KeyValuePair<string, object>>();
            while (at < msg.Length && msg[at] != 0xFF && msg[at] != 0x80)
            {
                int n = msg[at++];
                string name = Encoding.Unicode.GetString(msg, at, n * 2); at += n * 2;
                at++; // status flags
                object value = Reader.ReadParam(msg, ref at);
                args.Add(new KeyValuePair<string, object>(name, value));
            }
            Writer w = new Writer();
            Run(w, () =>
            {
                if (proc == "sp_executesql")
                {
                    Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 2; i < args.Count; i++) vars[args[i].Key] = args[i].Value;
                    return engine.ExecuteBatch(Convert.ToString(args[0].Value), vars, true);
                }
                return engine.ExecuteProcedure(proc, args);
            }, true);
            Send(w.ToArray());
        }

        // Results of a batch or a procedure: result sets and counts, then the closing DONE or DONEPROC.
        private void Run(Writer w, Func<Engine.Outcome> work, bool proc)
        {
            Engine.Outcome outcome;
            try
            {
                outcome = work();
            }
            catch (Exception e)
            {
                Engine.SqlError se = e as Engine.SqlError;
                w.Error(se != null ? se.Number : 50000, e.Message, 16);
                w.Raw(Done(DoneError, 0, proc ? (byte)0xFE : (byte)0xFD));
                return;
            }
            List<Engine.Result> results = outcome.Results;
            for (int i = 0; i < results.Count; i++)
            {
                Engine.Result r = results[i];
                if (r.Columns != null) w.ResultSet(r);
                bool last = i == results.Count - 1;
                if (proc) w.Raw(Done(DoneMore | (r.Count >= 0 ? DoneCount : 0), Math.Max(r.Count, 0), 0xFF));
                else w.Raw(Done((last ? 0 : DoneMore) | (r.Count >= 0 ? DoneCount : 0), Math.Max(r.Count, 0)));
            }
            if (proc)
            {
                w.Byte(0x79); w.Int(outcome.ReturnStatus);
                w.Raw(Done(0, 0, 0xFE));
            }
            else if (results.Count == 0) w.Raw(Done(0, 0));
        }
    }

    // Values of RPC parameters.
    internal static class Reader
    {
        public static object ReadParam(byte[] m, ref int at)
        {
            byte type = m[at++];
            switch (type)
            {
                case 0x1F: return DBNull.Value;
                case 0x30: return (int)m[at++];
                case 0x32: return m[at++] != 0;
                case 0x34: at += 2; return (int)BitConverter.ToInt16(m, at - 2);
                case 0x38: at += 4; return BitConverter.ToInt32(m, at - 4);
                case 0x7F: at += 8; return BitConverter.ToInt64(m, at - 8);
                case 0x3E: at += 8; return BitConverter.ToDouble(m, at - 8);
                case 0x3B: at += 4; return (double)BitConverter.ToSingle(m, at - 4);
                case 0x3D: at += 8; return DateTimeValue(m, at - 8);
                case 0x3C: at += 8; return Money(m, at - 8);
            }
            if (type == 0x26 || type == 0x68 || type == 0x6D || type == 0x6E || type == 0x6F || type == 0x24)
            {
                at++; // max length
                int len = m[at++];
                if (len == 0) return DBNull.Value;
                at += len;
                int s = at - len;
                switch (type)
                {
                    case 0x26: return len == 1 ? m[s] : len == 2 ? BitConverter.ToInt16(m, s) : len == 4 ? BitConverter.ToInt32(m, s) : (object)BitConverter.ToInt64(m, s);
                    case 0x68: return m[s] != 0;
                    case 0x6D: return len == 4 ? BitConverter.ToSingle(m, s) : BitConverter.ToDouble(m, s);
                    case 0x6E: return len == 4 ? BitConverter.ToInt32(m, s) / 10000m : Money(m, s);
                    case 0x6F: return len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, s)).AddMinutes(BitConverter.ToUInt16(m, s + 2)) : DateTimeValue(m, s);
                    default: byte[] g = new byte[16]; Buffer.BlockCopy(m, s, g, 0, 16); return new Guid(g).ToString();
                }
            }
            if (type == 0x6A || type == 0x6C)
            {
                at++;
                at++; // precision
                int scale = m[at++];
                int len = m[at++];
                if (len == 0) return DBNull.Value;
                bool positive = m[at] == 1;
                int[] bits = new int[4];
                for (int i = 0; i < (len - 1) / 4; i++) bits[i] = BitConverter.ToInt32(m, at + 1 + i * 4);
                at += len;
                return new decimal(bits[0], bits[1], bits[2], !positive, (byte)scale);
            }
            if (type == 0x28 || type == 0x29 || type == 0x2A || type == 0x2B)
            {
                int scale = type == 0x28 ? 0 : m[at++];
                int len = m[at++];
                if (len == 0) return DBNull.Value;
                int s = at;
                at += len;
                long ticks = 0;
                int tlen = type == 0x28 ? 0 : len - 3 - (type == 0x2B ? 2 : 0);
                for (int i = tlen - 1; i >= 0; i--) ticks = (ticks << 8) | m[s + i];
                for (int i = scale; i < 7; i++) ticks *= 10;
                int days = m[s + tlen] | (m[s + tlen + 1] << 8) | (m[s + tlen + 2] << 16);
                if (type == 0x29) return new TimeSpan(ticks).ToString();
                return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
            }
            bool unicode = type == 0xE7 || type == 0xEF || type == 0x63;
            bool text = unicode || type == 0xA7 || type == 0xAF || type == 0x23;
            byte[] data;
            if (type == 0x23 || type == 0x63 || type == 0x22)
            {
                at += 4;
                if (text) at += 5;
                int len = BitConverter.ToInt32(m, at); at += 4;
                if (len < 0) return DBNull.Value;
                data = new byte[len];
                Buffer.BlockCopy(m, at, data, 0, len); at += len;
            }
            else
            {
                int max = BitConverter.ToUInt16(m, at); at += 2;
                if (text) at += 5;
                if (max == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(m, at); at += 8;
                    if (total == ulong.MaxValue) return DBNull.Value;
                    MemoryStream ms = new MemoryStream();
                    int chunk;
                    while ((chunk = BitConverter.ToInt32(m, at)) != 0)
                    {
                        ms.Write(m, at + 4, chunk);
                        at += 4 + chunk;
                    }
                    at += 4;
                    data = ms.ToArray();
                }
                else
                {
                    int len = BitConverter.ToUInt16(m, at); at += 2;
                    if (len == 0xFFFF) return DBNull.Value;
                    data = new byte[len];
                    Buffer.BlockCopy(m, at, data, 0, len); at += len;
                }
            }
            if (!text) return data;
            return unicode ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(1252).GetString(data);
        }

        private static DateTime DateTimeValue(byte[] m, int s)
        {
            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, s)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, s + 4) * 10 / 3.0));
        }

        private static decimal Money(byte[] m, int s)
        {
            long v = ((long)BitConverter.ToInt32(m, s) << 32) | BitConverter.ToUInt32(m, s + 4);
            return v / 10000m;
        }
    }

    // Tokens of the server's replies.
    internal class Writer
    {
        private readonly MemoryStream ms = new MemoryStream();
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public byte[] ToArray() { return ms.ToArray(); }
        public void Byte(int b) { ms.WriteByte((byte)b); }
        public void Raw(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Raw(BitConverter.GetBytes((ushort)v)); }
        public void Int(int v) { Raw(BitConverter.GetBytes(v)); }
        public void Long(long v) { Raw(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { Byte(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void USVarChar(string s) { UShort(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(int type, string now, string old)
        {
            Writer w = new Writer();
            w.Byte(type); w.BVarChar(now); w.BVarChar(old);
            byte[] b = w.ToArray();
            Byte(0xE3); UShort(b.Length); Raw(b);
        }

        public void EnvChangeBytes(int type, byte[] now)
        {
            Byte(0xE3); UShort(3 + now.Length); Byte(type); Byte(now.Length); Raw(now); Byte(0);
        }

        public void Error(int number, string text, int cls)
        {
            if (text.Length > 2000) text = text.Substring(0, 2000);
            Writer w = new Writer();
            // State and line number are fixed at 1 and the server name at "SqlServer", while SQL
            // Server reports its own instance name and the line of the failing statement within
            // the batch.
            w.Int(number); w.Byte(1); w.Byte(cls); w.USVarChar(text); w.BVarChar("SqlServer"); w.BVarChar(""); w.Int(1);
            byte[] b = w.ToArray();
            Byte(0xAA); UShort(b.Length); Raw(b);
        }

        public void ResultSet(Engine.Result r)
        {
            Byte(0x81); UShort(r.Columns.Count);
            foreach (Engine.Column c in r.Columns)
            {
                // Every column is sent with user type 0 and the same flags, so all are marked
                // nullable whatever the schema says, unlike SQL Server, which reports each
                // column's nullability.
                Int(0); UShort(0x0009);
                Byte(c.Tds);
                switch (c.Tds)
                {
                    case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: Byte(c.Size); break;
                    // Decimal columns report precision 38 and a 17-byte length whatever their
                    // declaration, whereas SQL Server sends the declared precision and the
                    // matching length.
                    case 0x6A: Byte(17); Byte(38); Byte(c.Scale); break;
                    case 0xE7: UShort(c.Size); Raw(Collation); break;
                    case 0xA5: UShort(c.Size); break;
                }
                BVarChar(c.Name);
            }
            foreach (object[] row in r.Rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++) Value(r.Columns[i], row[i]);
            }
        }

        private void Value(Engine.Column c, object v)
        {
            bool plp = c.Size == 0xFFFF && (c.Tds == 0xE7 || c.Tds == 0xA5);
            if (v == null || v is DBNull)
            {
                if (plp) Long(-1);
                else if (c.Tds == 0xE7 || c.Tds == 0xA5) UShort(0xFFFF);
                else Byte(0);
                return;
            }
            switch (c.Tds)
            {
                case 0x26:
                    Byte(c.Size);
                    long n = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    if (c.Size == 8) Long(n); else if (c.Size == 2) UShort((int)n); else if (c.Size == 1) Byte((int)n); else Int((int)n);
                    return;
                case 0x68: Byte(1); Byte(Convert.ToBoolean(v) ? 1 : 0); return;
                case 0x6D: Byte(8); Raw(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); return;
                case 0x6E:
                    long money = (long)decimal.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture) * 10000m);
                    Byte(8); Int((int)(money >> 32)); Int((int)money);
                    return;
                case 0x6F:
                    DateTime d = (DateTime)v;
                    Byte(8);
                    Int((d.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    return;
                case 0x6A:
                    decimal dec = decimal.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), c.Scale);
                    int[] bits = decimal.GetBits(dec);
                    decimal scaled = Math.Abs(dec);
                    for (int i = (bits[3] >> 16) & 0xFF; i < c.Scale; i++) scaled *= 10;
                    bits = decimal.GetBits(decimal.Truncate(scaled));
                    Byte(17); Byte(dec < 0 ? 0 : 1); Int(bits[0]); Int(bits[1]); Int(bits[2]); Int(0);
                    return;
            }
            byte[] data = c.Tds == 0xA5 ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
            if (plp)
            {
                Long(data.Length);
                if (data.Length > 0) { Int(data.Length); Raw(data); }
                Int(0);
            }
            else
            {
                UShort(data.Length); Raw(data);
            }
        }
    }
}
