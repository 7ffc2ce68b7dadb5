// Stand-in for SQL Server (see README): the TDS 7.4 side. Answers PRELOGIN without encryption,
// checks LOGIN7 against the account given on the command line, and hands SQL batches, RPC
// requests (sp_executesql and stored procedures by name) and transaction-manager requests to the
// T-SQL runner, writing its result sets, row counts and errors back as TDS tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    public class ColumnInfo
    {
        public string Name;
        public string Type; // bigint int smallint tinyint bit datetime decimal float nvarchar
        public byte Precision, Scale;
    }

    public class ResultSet
    {
        public List<ColumnInfo> Columns = new List<ColumnInfo>();
        public List<object[]> Rows = new List<object[]>();
    }

    public class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    /// <summary>What a statement sends back: a result set, or a row count for DML.</summary>
    public class StatementResult
    {
        public ResultSet Result;
        public long? Count;
    }

    public class TdsSession
    {
        private readonly Stream _stream;
        private readonly Server _server;
        private TSqlRunner _runner;
        private long _transactionId;
        private byte _packetId;

        public TdsSession(Stream stream, Server server)
        {
            _stream = stream;
            _server = server;
        }

        public void Run()
        {
            while (true)
            {
                var (type, body) = readMessage();
                if (body == null) break;
                var w = new TokenWriter();
                try
                {
                    switch (type)
                    {
                        case 0x12: preLogin(); continue;
                        case 0x10: login(body, w); break;
                        case 0x01: batch(body, w); break;
                        case 0x03: rpc(body, w); break;
                        case 0x0E: transaction(body, w); break;
                        case 0x06: w.Done(0x20, 0, null); break;
                        default: w.Error(new SqlError(102, "Unsupported request type " + type)); w.Done(0x02, 0, null); break;
                    }
                }
                catch (SqlError e)
                {
                    w.Error(e);
                    w.Done(0x02, 0, null);
                }
                send(0x04, w.ToArray());
                if (type == 0x10 && _runner == null) break;
            }
            _runner?.Dispose();
        }

        private (byte, byte[]) readMessage()
        {
            var body = new MemoryStream();
            byte type = 0;
            while (true)
            {
                var header = readExact(8);
                if (header == null) return (0, null);
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var data = readExact(length - 8);
                if (data == null) return (0, null);
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) return (type, body.ToArray());
            }
        }

        private byte[] readExact(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        private void send(byte type, byte[] data)
        {
            const int max = 4096 - 8;
            int offset = 0;
            do
            {
                int size = Math.Min(max, data.Length - offset);
                bool last = offset + size >= data.Length;
                var packet = new byte[size + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = ++_packetId;
                Array.Copy(data, offset, packet, 8, size);
                _stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < data.Length);
            _stream.Flush();
        }

        private void preLogin()
        {
            // Options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then the data.
            var options = new (byte token, byte[] data)[]
            {
                (0, new byte[] { 16, 0, 0x10, 0x00, 0, 0 }),
                (1, new byte[] { 2 }),
                (2, new byte[] { 0 }),
                (3, new byte[4]),
                (4, new byte[] { 0 }),
            };
            var ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            foreach (var o in options)
            {
                ms.WriteByte(o.token);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte((byte)(o.data.Length >> 8)); ms.WriteByte((byte)o.data.Length);
                offset += o.data.Length;
            }
            ms.WriteByte(0xFF);
            foreach (var o in options) ms.Write(o.data, 0, o.data.Length);
            send(0x04, ms.ToArray());
        }

        private void login(byte[] b, TokenWriter w)
        {
            string field(int at, bool password = false)
            {
                int offset = BitConverter.ToUInt16(b, at), length = BitConverter.ToUInt16(b, at + 2) * 2;
                var bytes = b.Skip(offset).Take(length).ToArray();
                if (password)
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        int x = bytes[i] ^ 0xA5;
                        bytes[i] = (byte)(((x & 0x0F) << 4) | (x >> 4));
                    }
                return Encoding.Unicode.GetString(bytes);
            }
            string user = field(40), password = field(44, true), database = field(68);
            // An empty database name falls back to master here; SQL Server would open the login's
            // default database instead.
            if (string.IsNullOrEmpty(database)) database = "master";
            if (user != _server.User || password != _server.Password)
                throw new SqlError(18456, "Login failed for user '" + user + "'.");
            if (!_server.DatabaseExists(database))
                throw new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            _runner = new TSqlRunner(_server, database);
            w.EnvChange(1, Encoding.Unicode.GetBytes(database), Encoding.Unicode.GetBytes("master"), true);
            w.EnvChange(7, TokenWriter.Collation, new byte[0], false);
            // LOGINACK: interface, TDS 7.4, program name, server version
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            ack.WriteByte((byte)(name.Length / 2)); ack.Write(name, 0, name.Length);
            ack.Write(new byte[] { 16, 0, 0x10, 0x00 }, 0, 4);
            w.Token(0xAD, ack.ToArray());
            // The packet size is fixed at 4096, which is also the size send splits at; the size
            // the client asks for in LOGIN7 is never read here, whereas SQL Server takes that
            // request into account when it answers.
            w.EnvChange(4, Encoding.Unicode.GetBytes("4096"), Encoding.Unicode.GetBytes("4096"), true);
            w.Done(0, 0, null);
        }

        private static int skipHeaders(byte[] b)
        {
            return BitConverter.ToInt32(b, 0);
        }

        private void batch(byte[] b, TokenWriter w)
        {
            int start = skipHeaders(b);
            var sql = Encoding.Unicode.GetString(b, start, b.Length - start);
            write(w, sql, null, false);
        }

        private void write(TokenWriter w, string sql, Dictionary<string, object> parameters, bool proc)
        {
            var results = new List<StatementResult>();
            SqlError error = null;
            try { _runner.Execute(sql, parameters, results.Add); }
            catch (SqlError e) { error = e; }
            byte doneToken = proc ? (byte)0xFF : (byte)0xFD;
            foreach (var r in results)
            {
                if (r.Result != null)
                {
                    w.Result(r.Result);
                    w.Done(0x11, 0xC1, r.Result.Rows.Count, doneToken);
                }
                else if (r.Count.HasValue)
                    w.Done(0x11, 0xC5, r.Count.Value, doneToken);
            }
            if (error != null)
            {
                w.Error(error);
                if (proc) w.Done(0x02, 0, null, 0xFE);
                else w.Done(0x02, 0, null);
                return;
            }
            if (proc)
            {
                w.Token(0x79, BitConverter.GetBytes(0));
                w.Done(0, 0, null, 0xFE);
            }
            else w.Done(0, 0, null);
        }

        private void rpc(byte[] b, TokenWriter w)
        {
            var r = new Reader(b, skipHeaders(b));
            int nameLength = r.UShort();
            string name = null;
            int procId = 0;
            if (nameLength == 0xFFFF) procId = r.UShort();
            else name = r.Unicode(nameLength);
            r.UShort(); // option flags
            var values = new List<KeyValuePair<string, object>>();
            while (!r.End && r.Peek != 0x80 && r.Peek != 0xFF && r.Peek != 0xFE)
            {
                string pname = r.Unicode(r.Byte());
                r.Byte(); // status
                values.Add(new KeyValuePair<string, object>(pname, r.Value()));
            }
            // Of the numbered system procedures only 10 (sp_executesql) is run, and any other
            // number gives error 2812; SQL Server also accepts the other procedure IDs, such as
            // sp_prepare and sp_execute.
            if (procId == 10 || (name != null && name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)))
            {
                var sql = (string)values[0].Value;
                var parameters = values.Skip(2).ToDictionary(x => x.Key, x => x.Value);
                write(w, sql, parameters, true);
            }
            else if (name != null)
            {
                var body = _runner.ProcedureBody(name);
                write(w, body, values.ToDictionary(x => x.Key, x => x.Value), true);
            }
            else throw new SqlError(2812, "Could not find stored procedure " + procId + ".");
        }

        private void transaction(byte[] b, TokenWriter w)
        {
            var r = new Reader(b, skipHeaders(b));
            int request = r.UShort();
            var id = BitConverter.GetBytes(_transactionId);
            switch (request)
            {
                // Only begin, commit and rollback are handled, and the isolation level and name
                // that may follow a begin request are not read; other requests, such as saving a
                // transaction point, raise error 102 here, while SQL Server supports them.
                case 5:
                    _runner.Begin();
                    id = BitConverter.GetBytes(++_transactionId);
                    w.EnvChange(8, id, new byte[0], false);
                    break;
                case 7:
                    _runner.Commit();
                    w.EnvChange(9, new byte[0], id, false);
                    break;
                case 8:
                    _runner.Rollback();
                    w.EnvChange(10, new byte[0], id, false);
                    break;
                default:
                    throw new SqlError(102, "Unsupported transaction request " + request);
            }
            w.Done(0, 0, null);
        }
    }

    /// <summary>Reads RPC parameter values by their TYPE_INFO.</summary>
    public class Reader
    {
        private readonly byte[] _b;
        private int _p;
        public Reader(byte[] b, int p) { _b = b; _p = p; }
        public bool End => _p >= _b.Length;
        public byte Peek => _b[_p];
        public byte Byte() => _b[_p++];
        public int UShort() { int v = BitConverter.ToUInt16(_b, _p); _p += 2; return v; }
        public byte[] Bytes(int n) { var v = new byte[n]; Array.Copy(_b, _p, v, 0, n); _p += n; return v; }
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        public object Value()
        {
            byte type = Byte();
            // Only the int, bit, datetime, decimal and nvarchar parameter forms are read, and any
            // other type raises error 8016; SQL Server accepts every TDS parameter type.
            switch (type)
            {
                case 0x26: case 0x68: case 0x6F:
                    {
                        Byte();
                        int len = Byte();
                        if (len == 0) return null;
                        var v = Bytes(len);
                        switch (type)
                        {
                            case 0x26: return len == 2 ? BitConverter.ToInt16(v, 0) : len == 4 ? BitConverter.ToInt32(v, 0) : BitConverter.ToInt64(v, 0);
                            case 0x68: return (long)v[0];
                            default: return datetime(v);
                        }
                    }
                case 0x6C:
                    {
                        Byte(); Byte(); int scale = Byte();
                        int len = Byte();
                        if (len == 0) return null;
                        var v = Bytes(len);
                        var magnitude = new BigInteger(v.Skip(1).Concat(new byte[] { 0 }).ToArray());
                        var value = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                        // Decimal parameters are passed on as double, so digits beyond double
                        // precision are lost, whereas SQL Server keeps the exact decimal value.
                        return (double)(v[0] == 1 ? value : -value);
                    }
                case 0xE7:
                    {
                        UShort(); // max length
                        Bytes(5); // collation
                        int len = UShort();
                        if (len == 0xFFFF) return null;
                        return Encoding.Unicode.GetString(Bytes(len));
                    }
                default:
                    throw new SqlError(8016, "Unsupported parameter type 0x" + type.ToString("X2"));
            }
        }

        private static string datetime(byte[] v)
        {
            int days = BitConverter.ToInt32(v, 0);
            uint ticks = BitConverter.ToUInt32(v, 4);
            return text(new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3)));
        }

        public static string text(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.fff");
    }

    public class TokenWriter
    {
        // LCID 0x0409, SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream _ms = new MemoryStream();
        private readonly BinaryWriter _w;
        public TokenWriter() { _w = new BinaryWriter(_ms); }
        public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }

        public void Token(byte token, byte[] data)
        {
            _w.Write(token);
            if (token != 0x79) _w.Write((ushort)data.Length);
            _w.Write(data);
        }

        public void EnvChange(byte type, byte[] now, byte[] old, bool chars)
        {
            var ms = new MemoryStream();
            ms.WriteByte(type);
            ms.WriteByte((byte)(chars ? now.Length / 2 : now.Length)); ms.Write(now, 0, now.Length);
            ms.WriteByte((byte)(chars ? old.Length / 2 : old.Length)); ms.Write(old, 0, old.Length);
            Token(0xE3, ms.ToArray());
        }

        public void Done(ushort status, ushort command, long? count, byte token = 0xFD)
        {
            _w.Write(token);
            _w.Write(status);
            _w.Write(command);
            _w.Write(count ?? 0L);
        }

        public void Error(SqlError e)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(e.Number);
            w.Write((byte)1);
            w.Write((byte)(e.Number == 18456 || e.Number == 4060 ? 14 : 16));
            var msg = Encoding.Unicode.GetBytes(e.Message);
            w.Write((ushort)(msg.Length / 2)); w.Write(msg);
            var server = Encoding.Unicode.GetBytes("standin");
            w.Write((byte)(server.Length / 2)); w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            w.Flush();
            Token(0xAA, ms.ToArray());
        }

        public void Result(ResultSet set)
        {
            _w.Write((byte)0x81);
            _w.Write((ushort)set.Columns.Count);
            foreach (var c in set.Columns)
            {
                _w.Write(0); // user type
                _w.Write((ushort)0x0009); // nullable, updatable unknown
                switch (c.Type)
                {
                    case "bigint": _w.Write((byte)0x26); _w.Write((byte)8); break;
                    case "int": _w.Write((byte)0x26); _w.Write((byte)4); break;
                    case "smallint": _w.Write((byte)0x26); _w.Write((byte)2); break;
                    case "tinyint": _w.Write((byte)0x26); _w.Write((byte)1); break;
                    case "bit": _w.Write((byte)0x68); _w.Write((byte)1); break;
                    case "float": _w.Write((byte)0x6D); _w.Write((byte)8); break;
                    case "datetime": _w.Write((byte)0x6F); _w.Write((byte)8); break;
                    case "decimal": _w.Write((byte)0x6C); _w.Write((byte)17); _w.Write(c.Precision); _w.Write(c.Scale); break;
                    // Every column goes out flagged nullable, and any type not listed is described
                    // as nvarchar(max), whatever the statement declared; SQL Server reports each
                    // column's own type and nullability.
                    default: _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(Collation); break;
                }
                var name = Encoding.Unicode.GetBytes(c.Name ?? "");
                _w.Write((byte)(name.Length / 2)); _w.Write(name);
            }
            foreach (var row in set.Rows)
            {
                _w.Write((byte)0xD1);
                for (int i = 0; i < set.Columns.Count; i++)
                    value(set.Columns[i], row[i]);
            }
        }

        private void value(ColumnInfo c, object v)
        {
            if (c.Type == "nvarchar")
            {
                if (v == null) { _w.Write(ulong.MaxValue); return; }
                var bytes = Encoding.Unicode.GetBytes(v is byte[] blob ? Convert.ToBase64String(blob) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                _w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { _w.Write(bytes.Length); _w.Write(bytes); }
                _w.Write(0);
                return;
            }
            if (v == null) { _w.Write((byte)0); return; }
            switch (c.Type)
            {
                case "bigint": _w.Write((byte)8); _w.Write(Convert.ToInt64(v)); break;
                case "int": _w.Write((byte)4); _w.Write(Convert.ToInt32(v)); break;
                case "smallint": _w.Write((byte)2); _w.Write(Convert.ToInt16(v)); break;
                case "tinyint": _w.Write((byte)1); _w.Write(Convert.ToByte(v)); break;
                case "bit": _w.Write((byte)1); _w.Write((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); break;
                case "float": _w.Write((byte)8); _w.Write(Convert.ToDouble(v)); break;
                case "datetime":
                    {
                        var d = v is DateTime dt ? dt : DateTime.Parse(Convert.ToString(v), System.Globalization.CultureInfo.InvariantCulture);
                        var days = (d.Date - new DateTime(1900, 1, 1)).Days;
                        var ticks = (uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
                        _w.Write((byte)8); _w.Write(days); _w.Write(ticks);
                        break;
                    }
                case "decimal":
                    {
                        var d = Math.Round(Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture), c.Scale);
                        var magnitude = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, c.Scale));
                        var bytes = magnitude.ToByteArray();
                        _w.Write((byte)17);
                        _w.Write((byte)(d < 0 ? 0 : 1));
                        var sixteen = new byte[16];
                        Array.Copy(bytes, sixteen, Math.Min(bytes.Length, 16));
                        _w.Write(sixteen);
                        break;
                    }
            }
        }
    }
}
