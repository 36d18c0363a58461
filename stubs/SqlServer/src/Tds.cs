// Stand-in for Microsoft SQL Server: the TDS 7.4 messages (MS-TDS) that Mono's
// System.Data.SqlClient exchanges with it, read and written here.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>The SQL Server column types the stand-in sends.</summary>
    enum SqlType { TinyInt, SmallInt, Int, BigInt, Bit, Float, DateTime, NVarChar, VarBinary }

    class Column
    {
        public string Name;
        public SqlType Type;
    }

    /// <summary>An error SQL Server would answer with an ERROR token.</summary>
    class SqlError : Exception
    {
        public int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    static class Tds
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        static readonly Regex DateText = new Regex(@"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d:\d\d(\.\d+)?$");

        /// <summary>Reads one message (all its packets); null when the client has gone.</summary>
        public static byte[] Read(Stream s, out byte type)
        {
            MemoryStream msg = new MemoryStream();
            byte[] head = new byte[8];
            type = 0;
            while (true)
            {
                if (!Fill(s, head, 8)) return null;
                type = head[0];
                byte[] body = new byte[((head[2] << 8) | head[3]) - 8];
                if (!Fill(s, body, body.Length)) return null;
                msg.Write(body, 0, body.Length);
                if ((head[1] & 1) != 0) return msg.ToArray();
            }
        }

        static bool Fill(Stream s, byte[] b, int n)
        {
            for (int o = 0, k; o < n; o += k)
            {
                if ((k = s.Read(b, o, n - o)) <= 0) return false;
            }
            return true;
        }

        /// <summary>The column type of a T-SQL (or SQLite declared) type name.</summary>
        public static SqlType TypeOf(string name)
        {
            string n = name.ToLowerInvariant();
            if (n.StartsWith("bigint")) return SqlType.BigInt;
            if (n.StartsWith("tinyint")) return SqlType.TinyInt;
            if (n.StartsWith("smallint")) return SqlType.SmallInt;
            if (n.StartsWith("int")) return SqlType.Int;
            if (n.StartsWith("bit")) return SqlType.Bit;
            // Decimal, numeric and money names become Float here, so their values go out as 8-byte
            // floats, while SQL Server keeps such columns as exact decimal or money types.
            if (n.StartsWith("float") || n.StartsWith("real") || n.StartsWith("decimal") || n.StartsWith("numeric") || n.Contains("money")) return SqlType.Float;
            // Date, time, datetime2 and smalldatetime names all become DateTime here, while SQL
            // Server keeps them as separate types with their own ranges and precision.
            if (n.Contains("date") || n.StartsWith("time")) return SqlType.DateTime;
            if (n.Contains("binary") || n.StartsWith("image")) return SqlType.VarBinary;
            return SqlType.NVarChar;
        }

        /// <summary>The type of a result column without declared type, from its values.</summary>
        public static SqlType Guess(System.Collections.Generic.List<object[]> rows, int i)
        {
            SqlType t = SqlType.Int;
            bool text = false, dates = true;
            foreach (object[] row in rows)
            {
                object v = row[i];
                if (v == null || v is DBNull) continue;
                if (v is string)
                {
                    text = true;
                    dates &= DateText.IsMatch((string)v);
                }
                else if (v is byte[]) return SqlType.VarBinary;
                else if (v is double) t = SqlType.Float;
                else if (t == SqlType.Int && Convert.ToInt64(v) != (int)Convert.ToInt64(v)) t = SqlType.BigInt;
            }
            return text ? (dates ? SqlType.DateTime : SqlType.NVarChar) : t;
        }

        /// <summary>A value as the .NET form of type t (long, double, DateTime, string, byte[]); null for NULL.</summary>
        public static object To(SqlType t, object v)
        {
            if (v == null || v is DBNull) return null;
            try
            {
                switch (t)
                {
                    case SqlType.Float:
                        return Convert.ToDouble(v, Inv);
                    case SqlType.DateTime:
                        return v is DateTime ? v : DateTime.Parse(Convert.ToString(v, Inv), Inv);
                    case SqlType.VarBinary:
                        return v is byte[] ? v : Latin1.GetBytes(Convert.ToString(v, Inv));
                    case SqlType.NVarChar:
                        if (v is byte[]) return Latin1.GetString((byte[])v);
                        if (v is DateTime) return Text((DateTime)v);
                        return Convert.ToString(v, Inv);
                    default:
                        long l = v is string ? long.Parse(((string)v).Trim(), Inv) : Convert.ToInt64(v, Inv);
                        return t == SqlType.Bit ? (l != 0 ? 1L : 0L) : l;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new SqlError(245, string.Format("Conversion failed when converting the value '{0}' to data type {1}.", v, t));
            }
        }

        /// <summary>A value as SQLite keeps it: datetimes as sortable text.</summary>
        public static object Store(SqlType t, object v)
        {
            object x = To(t, v);
            return x is DateTime ? Text((DateTime)x) : x;
        }

        public static string Text(DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
        }

        /// <summary>Reads a parameter's TYPE_INFO and value (RPC request): long, int, short, double, string, byte[] or null; datetimes as stored text.</summary>
        public static object Param(TdsReader r, out SqlType type)
        {
            int tds = r.Byte();
            switch (tds)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    int max = r.Byte();
                    type = tds == 0x68 ? SqlType.Bit : tds == 0x6D ? SqlType.Float : tds == 0x6F ? SqlType.DateTime
                        : max == 1 ? SqlType.TinyInt : max == 2 ? SqlType.SmallInt : max == 4 ? SqlType.Int : SqlType.BigInt;
                    int n = r.Byte();
                    if (n == 0) return null;
                    byte[] b = r.Take(n);
                    if (tds == 0x6D) return n == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                    if (tds == 0x6F)
                    {
                        return Text(Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3)));
                    }
                    long l = 0;
                    for (int i = n - 1; i >= 0; i--) l = (l << 8) | b[i];
                    return n == 1 ? l : n == 2 ? (short)l : n == 4 ? (int)l : l;
                }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                {
                    // (n)(var)char and (var)binary; max types come as PLP
                    int max = r.UShort();
                    bool bin = tds == 0xA5 || tds == 0xAD;
                    if (!bin) r.Take(5);
                    type = bin ? SqlType.VarBinary : SqlType.NVarChar;
                    int n = max == 0xFFFF ? 0 : r.UShort();
                    byte[] b = max == 0xFFFF ? r.Plp() : n == 0xFFFF ? null : r.Take(n);
                    if (b == null || bin) return b;
                    return tds == 0xE7 || tds == 0xEF ? Encoding.Unicode.GetString(b) : Latin1.GetString(b);
                }
                default:
                    // Any other parameter type is refused here, whereas SQL Server also takes
                    // decimal, uniqueidentifier, date and other TDS types in an RPC request.
                    throw new SqlError(8016, string.Format("The stand-in takes no parameter of TDS type 0x{0:X2}.", tds));
            }
        }
    }

    class TdsReader
    {
        readonly byte[] _b;
        public int P;

        /// <summary>Starts after ALL_HEADERS when a SQL batch or RPC request is read.</summary>
        public TdsReader(byte[] b, bool headers)
        {
            _b = b;
            P = headers ? BitConverter.ToInt32(b, 0) : 0;
        }

        public bool More { get { return P < _b.Length; } }
        public int Byte() { return _b[P++]; }
        public int UShort() { P += 2; return _b[P - 2] | (_b[P - 1] << 8); }
        public int Int() { P += 4; return BitConverter.ToInt32(_b, P - 4); }

        public byte[] Take(int n)
        {
            byte[] r = new byte[n];
            Array.Copy(_b, P, r, 0, n);
            P += n;
            return r;
        }

        public string Ucs2(int chars)
        {
            return Encoding.Unicode.GetString(Take(chars * 2));
        }

        /// <summary>A partially length-prefixed value (varchar(max) and the like).</summary>
        public byte[] Plp()
        {
            long total = BitConverter.ToInt64(_b, P);
            P += 8;
            if (total == -1) return null;
            MemoryStream m = new MemoryStream();
            for (int n = Int(); n > 0; n = Int())
            {
                m.Write(_b, P, n);
                P += n;
            }
            return m.ToArray();
        }
    }

    /// <summary>Collects the tokens of one answer and sends them as packets of type 0x04.</summary>
    class TdsWriter
    {
        /// <summary>
        /// Packets are cut at 4096 bytes whatever size the client asked for at login, while SQL
        /// Server uses the negotiated packet size.
        /// </summary>
        const int PacketSize = 4096;
        readonly MemoryStream _m = new MemoryStream();

        public void Byte(int b) { _m.WriteByte((byte)b); }
        public void Bytes(byte[] b) { _m.Write(b, 0, b.Length); }
        public void Short(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) { Short(v); Short(v >> 16); }
        public void Long(long v) { Int((int)v); Int((int)(v >> 32)); }
        public void BStr(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsStr(string s) { Short(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() { return _m.ToArray(); }

        /// <summary>Writes a token whose body starts with its 2-byte length.</summary>
        public void Sized(int token, TdsWriter body)
        {
            byte[] b = body.ToArray();
            Byte(token);
            Short(b.Length);
            Bytes(b);
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            TdsWriter b = new TdsWriter();
            b.Byte(type);
            b.BStr(newValue);
            b.BStr(oldValue);
            Sized(0xE3, b);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(int token, int status, int curCmd, long count)
        {
            Byte(token);
            Short(status);
            Short(curCmd);
            Long(count);
        }

        public void Error(int number, string message)
        {
            TdsWriter b = new TdsWriter();
            b.Int(number);
            b.Byte(1);
            b.Byte(16);
            b.UsStr(message);
            b.BStr("SqlServerStandIn");
            b.BStr("");
            b.Int(1);
            Sized(0xAA, b);
        }

        public void ColMetadata(System.Collections.Generic.List<Column> cols)
        {
            Byte(0x81);
            Short(cols.Count);
            foreach (Column c in cols)
            {
                Int(0);
                // Every column is marked nullable with user type 0, and TypeInfo declares strings
                // as nvarchar(max) and binaries as varbinary(max) whatever their length, unlike
                // SQL Server, which describes each column as defined.
                Short(1);
                TypeInfo(c);
                BStr(c.Name ?? "");
            }
        }

        public void TypeInfo(Column c)
        {
            switch (c.Type)
            {
                case SqlType.Bit: Byte(0x68); Byte(1); break;
                case SqlType.Float: Byte(0x6D); Byte(8); break;
                case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                case SqlType.NVarChar: Byte(0xE7); Short(0xFFFF); Bytes(Tds.Collation); break;    // nvarchar(max)
                case SqlType.VarBinary: Byte(0xA5); Short(0xFFFF); break;                           // varbinary(max)
                default: Byte(0x26); Byte(SizeOf(c.Type)); break;
            }
        }

        static int SizeOf(SqlType t)
        {
            return t == SqlType.TinyInt ? 1 : t == SqlType.SmallInt ? 2 : t == SqlType.Int ? 4 : 8;
        }

        /// <summary>Writes a value already converted by Tds.To for the column's type.</summary>
        public void Value(Column c, object v)
        {
            switch (c.Type)
            {
                case SqlType.NVarChar:
                case SqlType.VarBinary:
                    // PLP: total length (-1 NULL), one chunk, terminator
                    byte[] b = v == null ? null : v is string ? Encoding.Unicode.GetBytes((string)v) : (byte[])v;
                    Long(b == null ? -1 : b.Length);
                    if (b == null) break;
                    if (b.Length > 0)
                    {
                        Int(b.Length);
                        Bytes(b);
                    }
                    Int(0);
                    break;
                case SqlType.DateTime:
                    if (v == null) { Byte(0); break; }
                    DateTime d = (DateTime)v;
                    Byte(8);
                    Int((d.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Min(25919999, Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                    break;
                case SqlType.Float:
                    if (v == null) { Byte(0); break; }
                    Byte(8);
                    Long(BitConverter.DoubleToInt64Bits((double)v));
                    break;
                default:
                    if (v == null) { Byte(0); break; }
                    int n = c.Type == SqlType.Bit ? 1 : SizeOf(c.Type);
                    Byte(n);
                    for (int i = 0; i < n; i++) Byte((int)((long)v >> (8 * i)));
                    break;
            }
        }

        public void Send(Stream s)
        {
            byte[] all = ToArray();
            int id = 1;
            for (int o = 0; o < all.Length || o == 0; o += PacketSize - 8, id++)
            {
                int n = Math.Min(PacketSize - 8, all.Length - o);
                byte[] p = new byte[n + 8];
                p[0] = 0x04;
                p[1] = (byte)(o + n >= all.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8);
                p[3] = (byte)(n + 8);
                // The SPID bytes stay zero here, while SQL Server puts the session's ID into the
                // header of every packet it sends.
                p[6] = (byte)id;
                Array.Copy(all, o, p, 8, n);
                s.Write(p, 0, p.Length);
                if (o + n >= all.Length) break;
            }
        }
    }
}
