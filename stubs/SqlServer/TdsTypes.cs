// The stand-in for SQL Server over PostgreSQL: TDS byte reading/writing and the data types (TYPE_INFO and values).
using System;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServer
{
    /// <summary>Reads a client message (the data of all its packets put together).</summary>
    internal sealed class TdsReader
    {
        readonly byte[] _buf;
        public int Pos;

        public TdsReader(byte[] buf, int pos = 0) { _buf = buf; Pos = pos; }

        public bool AtEnd => Pos >= _buf.Length;
        public int Remaining => _buf.Length - Pos;

        void Need(int n) { if (Pos + n > _buf.Length) throw new InvalidDataException("TDS message ends early"); }
        public byte Byte() { Need(1); return _buf[Pos++]; }
        public ushort UShort() { Need(2); var v = (ushort)(_buf[Pos] | _buf[Pos + 1] << 8); Pos += 2; return v; }
        public int Int() { Need(4); var v = BitConverter.ToInt32(_buf, Pos); Pos += 4; return v; }
        public uint UInt() => (uint)Int();
        public long Long() { Need(8); var v = BitConverter.ToInt64(_buf, Pos); Pos += 8; return v; }
        public ulong ULong() => (ulong)Long();
        public byte[] Bytes(int n) { Need(n); var b = new byte[n]; Buffer.BlockCopy(_buf, Pos, b, 0, n); Pos += n; return b; }
        public void Skip(int n) { Need(n); Pos += n; }
        public string Unicode(int chars) { Need(chars * 2); var s = Encoding.Unicode.GetString(_buf, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() => Unicode(Byte());
        public string UsVarChar() => Unicode(UShort());

        /// <summary>A PLP value: total length, chunks, terminator. Null when the length says so.</summary>
        public byte[] Plp()
        {
            ulong total = ULong();
            if (total == 0xFFFFFFFFFFFFFFFF) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = Int();
                if (chunk == 0) break;
                Need(chunk);
                ms.Write(_buf, Pos, chunk);
                Pos += chunk;
            }
            return ms.ToArray();
        }
    }

    /// <summary>Builds a reply's token stream (little-endian).</summary>
    internal sealed class TdsWriter
    {
        public readonly MemoryStream Stream = new MemoryStream();
        /// <summary>Where the status of the last DONE token written is (-1: none).</summary>
        public long LastDone = -1;

        public long Length => Stream.Length;
        public void Byte(byte b) => Stream.WriteByte(b);
        public void UShort(int v) { Stream.WriteByte((byte)v); Stream.WriteByte((byte)(v >> 8)); }
        public void Int(int v) { Span<byte> b = stackalloc byte[4]; BitConverter.TryWriteBytes(b, v); Stream.Write(b); }
        public void Long(long v) { Span<byte> b = stackalloc byte[8]; BitConverter.TryWriteBytes(b, v); Stream.Write(b); }
        public void Bytes(byte[] b) => Stream.Write(b, 0, b.Length);
        public void Unicode(string s) => Bytes(Encoding.Unicode.GetBytes(s));
        public void BVarChar(string s) { s ??= ""; if (s.Length > 255) s = s.Substring(0, 255); Byte((byte)s.Length); Unicode(s); }
        public void UsVarChar(string s) { s ??= ""; if (s.Length > 65535) s = s.Substring(0, 65535); UShort(s.Length); Unicode(s); }

        public void Plp(byte[] data)
        {
            if (data == null) { Long(-1); return; }
            Long(data.Length);
            if (data.Length > 0) { Int(data.Length); Bytes(data); }
            Int(0);
        }
    }

    /// <summary>A TDS data type as TYPE_INFO describes it; reads and writes values of that type.</summary>
    internal sealed class TdsType
    {
        public const byte GUID = 0x24, INTN = 0x26, DATEN = 0x28, TIMEN = 0x29, DATETIME2N = 0x2A, DATETIMEOFFSETN = 0x2B,
            BITN = 0x68, DECIMALN = 0x6A, NUMERICN = 0x6C, FLTN = 0x6D, MONEYN = 0x6E, DATETIMN = 0x6F,
            BIGVARBIN = 0xA5, BIGVARCHR = 0xA7, BIGBINARY = 0xAD, BIGCHAR = 0xAF, NVARCHAR = 0xE7, NCHAR = 0xEF,
            IMAGE = 0x22, TEXT = 0x23, NTEXT = 0x63;

        /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
        public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public byte Type;
        public int MaxLen;
        public byte Precision, Scale;
        public byte[] Collation;

        public bool IsPlp => MaxLen == 0xFFFF && (Type == NVARCHAR || Type == BIGVARCHR || Type == BIGVARBIN);
        bool IsUShortLen => Type == NVARCHAR || Type == NCHAR || Type == BIGVARCHR || Type == BIGCHAR || Type == BIGVARBIN || Type == BIGBINARY;
        bool IsLongLen => Type == TEXT || Type == NTEXT || Type == IMAGE;
        bool HasCollation => Type == NVARCHAR || Type == NCHAR || Type == BIGVARCHR || Type == BIGCHAR || Type == TEXT || Type == NTEXT;
        public bool IsString => HasCollation;

        public static TdsType Int(int len) => new TdsType { Type = INTN, MaxLen = len };
        public static TdsType Bit() => new TdsType { Type = BITN, MaxLen = 1 };
        public static TdsType Float(int len) => new TdsType { Type = FLTN, MaxLen = len };
        public static TdsType Decimal(byte precision, byte scale) => new TdsType { Type = DECIMALN, MaxLen = 17, Precision = precision, Scale = scale };
        public static TdsType DateTime() => new TdsType { Type = DATETIMN, MaxLen = 8 };
        public static TdsType Guid() => new TdsType { Type = GUID, MaxLen = 16 };
        public static TdsType NVarCharMax() => new TdsType { Type = NVARCHAR, MaxLen = 0xFFFF, Collation = DefaultCollation };
        public static TdsType VarBinaryMax() => new TdsType { Type = BIGVARBIN, MaxLen = 0xFFFF };

        public override string ToString() => $"0x{Type:X2}({MaxLen},{Precision},{Scale})";

        public static TdsType Read(TdsReader r)
        {
            var t = new TdsType { Type = r.Byte() };
            switch (t.Type)
            {
                case GUID: case INTN: case BITN: case FLTN: case MONEYN: case DATETIMN:
                    t.MaxLen = r.Byte(); break;
                case DECIMALN: case NUMERICN:
                    t.MaxLen = r.Byte(); t.Precision = r.Byte(); t.Scale = r.Byte(); break;
                case DATEN:
                    break;
                case TIMEN: case DATETIME2N: case DATETIMEOFFSETN:
                    t.Scale = r.Byte(); break;
                case BIGVARBIN: case BIGBINARY: case BIGVARCHR: case BIGCHAR: case NVARCHAR: case NCHAR:
                    t.MaxLen = r.UShort();
                    if (t.HasCollation) t.Collation = r.Bytes(5);
                    break;
                case TEXT: case NTEXT: case IMAGE:
                    t.MaxLen = r.Int();
                    if (t.HasCollation) t.Collation = r.Bytes(5);
                    break;
                default:
                    // Any other TYPE_INFO, such as xml, sql_variant or a table-valued parameter,
                    // ends the message with InvalidDataException here. SQL Server accepts those
                    // parameter types.
                    throw new InvalidDataException($"parameter type 0x{t.Type:X2} is not supported");
            }
            return t;
        }

        public void Write(TdsWriter w)
        {
            w.Byte(Type);
            switch (Type)
            {
                case GUID: case INTN: case BITN: case FLTN: case MONEYN: case DATETIMN:
                    w.Byte((byte)MaxLen); break;
                case DECIMALN: case NUMERICN:
                    w.Byte((byte)MaxLen); w.Byte(Precision); w.Byte(Scale); break;
                case DATEN:
                    break;
                case TIMEN: case DATETIME2N: case DATETIMEOFFSETN:
                    w.Byte(Scale); break;
                case TEXT: case NTEXT: case IMAGE:
                    w.Int(MaxLen); if (HasCollation) w.Bytes(Collation ?? DefaultCollation); break;
                default:
                    w.UShort(MaxLen); if (HasCollation) w.Bytes(Collation ?? DefaultCollation); break;
            }
        }

        static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1), Epoch1 = new DateTime(1, 1, 1);

        static Encoding Ansi => Encoding.Latin1;
        /// <summary>
        /// Non-Unicode text is always decoded and encoded as Latin1 here, whatever the Collation
        /// bytes say. SQL Server takes the code page from the collation.
        /// </summary>
        Encoding TextEncoding => Type == NVARCHAR || Type == NCHAR || Type == NTEXT ? Encoding.Unicode : Ansi;

        /// <summary>Reads a value of this type (a parameter value); DBNull for null.</summary>
        public object ReadValue(TdsReader r)
        {
            if (IsPlp)
            {
                var data = r.Plp();
                if (data == null) return DBNull.Value;
                return Type == BIGVARBIN ? data : TextEncoding.GetString(data);
            }
            if (IsUShortLen || IsLongLen)
            {
                int len = IsLongLen ? r.Int() : r.UShort();
                if ((IsLongLen && len == -1) || (!IsLongLen && len == 0xFFFF)) return DBNull.Value;
                var data = r.Bytes(len);
                return Type == BIGVARBIN || Type == BIGBINARY || Type == IMAGE ? data : TextEncoding.GetString(data);
            }
            int n = r.Byte();
            if (n == 0) return DBNull.Value;
            var b = r.Bytes(n);
            switch (Type)
            {
                case INTN:
                    return n switch { 1 => (object)b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
                case BITN: return b[0] != 0;
                case FLTN: return n == 4 ? BitConverter.ToSingle(b) : (object)BitConverter.ToDouble(b);
                case MONEYN:
                    return n == 4 ? BitConverter.ToInt32(b) / 10000m
                        : ((long)BitConverter.ToInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m;
                case DATETIMN:
                    if (n == 4) return Epoch1900.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return Epoch1900.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case GUID: return new Guid(b);
                case DECIMALN: case NUMERICN:
                    {
                        var mag = new BigInteger(b.AsSpan(1), isUnsigned: true);
                        if (b[0] == 0) mag = -mag;
                        return (decimal)mag / Pow10(Scale);
                    }
                case DATEN: return Epoch1.AddDays(Int24(b, 0));
                case TIMEN: return new TimeSpan(TimeTicks(b, 0, n));
                case DATETIME2N:
                    return Epoch1.AddDays(Int24(b, n - 3)).AddTicks(TimeTicks(b, 0, n - 3));
                case DATETIMEOFFSETN:
                    {
                        var utc = Epoch1.AddDays(Int24(b, n - 5)).AddTicks(TimeTicks(b, 0, n - 5));
                        var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(b, n - 2));
                        return new DateTimeOffset(utc, TimeSpan.Zero).ToOffset(offset);
                    }
            }
            throw new InvalidDataException($"parameter type 0x{Type:X2} is not supported");
        }

        static int Int24(byte[] b, int at) => b[at] | b[at + 1] << 8 | b[at + 2] << 16;

        long TimeTicks(byte[] b, int at, int len)
        {
            long units = 0;
            for (int i = len - 1; i >= 0; i--) units = units << 8 | b[at + i];
            for (int s = Scale; s < 7; s++) units *= 10;
            return units;
        }

        static decimal Pow10(int n) { decimal d = 1; for (int i = 0; i < n; i++) d *= 10; return d; }

        /// <summary>Writes a value of this type (ROW or RETURNVALUE); null or DBNull gives a TDS null.</summary>
        public void WriteValue(TdsWriter w, object v)
        {
            if (v == null || v is DBNull)
            {
                if (IsPlp) w.Long(-1);
                else if (IsLongLen) w.Int(-1);
                else if (IsUShortLen) w.UShort(0xFFFF);
                else w.Byte(0);
                return;
            }
            if (IsUShortLen || IsLongLen)
            {
                byte[] data;
                if (Type == BIGVARBIN || Type == BIGBINARY || Type == IMAGE)
                    data = v as byte[] ?? (v is Guid g ? g.ToByteArray() : Encoding.UTF8.GetBytes(Text(v)));
                else
                    data = TextEncoding.GetBytes(Text(v));
                if (IsPlp) { w.Plp(data); return; }
                if (!IsLongLen && data.Length > MaxLen) Array.Resize(ref data, MaxLen);
                if (IsLongLen) w.Int(data.Length); else w.UShort(data.Length);
                w.Bytes(data);
                return;
            }
            switch (Type)
            {
                case INTN:
                    {
                        long l = Convert.ToInt64(v is string s ? decimal.Parse(s, System.Globalization.CultureInfo.InvariantCulture) : v is bool bo ? (bo ? 1 : 0) : v);
                        w.Byte((byte)MaxLen);
                        if (MaxLen == 1) w.Byte((byte)l);
                        else if (MaxLen == 2) w.UShort((ushort)(short)l);
                        else if (MaxLen == 4) w.Int((int)l);
                        else w.Long(l);
                        return;
                    }
                case BITN:
                    w.Byte(1); w.Byte(ToBool(v) ? (byte)1 : (byte)0); return;
                case FLTN:
                    {
                        double d = Convert.ToDouble(v is bool bo ? (bo ? 1 : 0) : v, System.Globalization.CultureInfo.InvariantCulture);
                        w.Byte((byte)MaxLen);
                        if (MaxLen == 4) w.Int(BitConverter.SingleToInt32Bits((float)d)); else w.Long(BitConverter.DoubleToInt64Bits(d));
                        return;
                    }
                case MONEYN:
                    {
                        long units = (long)Math.Round(ToDecimal(v) * 10000m);
                        w.Byte((byte)MaxLen);
                        if (MaxLen == 4) w.Int((int)units); else { w.Int((int)(units >> 32)); w.Int((int)units); }
                        return;
                    }
                case DATETIMN:
                    {
                        var dt = ToDateTime(v);
                        w.Byte((byte)MaxLen);
                        if (MaxLen == 4)
                        {
                            var m = (int)Math.Round((dt - Epoch1900).TotalMinutes);
                            w.UShort(m / 1440); w.UShort(m % 1440);
                        }
                        else
                        {
                            int days = (dt.Date - Epoch1900).Days;
                            long t300 = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                            if (t300 >= 300L * 86400) { days++; t300 = 0; }
                            w.Int(days); w.Int((int)t300);
                        }
                        return;
                    }
                case GUID:
                    w.Byte(16); w.Bytes(v is Guid g2 ? g2.ToByteArray() : System.Guid.Parse(Text(v)).ToByteArray()); return;
                case DECIMALN: case NUMERICN:
                    {
                        var big = ScaledInteger(ToDecimal(v), Scale);
                        // Every decimal value goes out as 17 bytes, a sign byte plus a 16-byte
                        // magnitude, whatever the precision. SQL Server sends 5, 9, 13 or 17 bytes
                        // according to the precision.
                        w.Byte(17);
                        w.Byte(big.Sign < 0 ? (byte)0 : (byte)1);
                        var mag = BigInteger.Abs(big).ToByteArray(isUnsigned: true);
                        var bytes = new byte[16];
                        Array.Copy(mag, bytes, Math.Min(16, mag.Length));
                        w.Bytes(bytes);
                        return;
                    }
                case DATEN:
                    {
                        int days = (ToDateTime(v).Date - Epoch1).Days;
                        w.Byte(3); w.Byte((byte)days); w.Byte((byte)(days >> 8)); w.Byte((byte)(days >> 16));
                        return;
                    }
                case TIMEN: case DATETIME2N: case DATETIMEOFFSETN:
                    {
                        int tlen = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
                        DateTime dt; short offset = 0;
                        if (Type == TIMEN) dt = Epoch1 + (v is TimeSpan ts ? ts : ToDateTime(v).TimeOfDay);
                        else if (v is DateTimeOffset dto) { dt = dto.UtcDateTime; offset = (short)dto.Offset.TotalMinutes; }
                        else dt = ToDateTime(v);
                        long units = dt.TimeOfDay.Ticks;
                        for (int s = Scale; s < 7; s++) units /= 10;
                        int total = tlen + (Type == TIMEN ? 0 : 3) + (Type == DATETIMEOFFSETN ? 2 : 0);
                        w.Byte((byte)total);
                        for (int i = 0; i < tlen; i++) w.Byte((byte)(units >> (8 * i)));
                        if (Type != TIMEN)
                        {
                            int days = (dt.Date - Epoch1).Days;
                            w.Byte((byte)days); w.Byte((byte)(days >> 8)); w.Byte((byte)(days >> 16));
                        }
                        if (Type == DATETIMEOFFSETN) w.UShort(offset);
                        return;
                    }
            }
            throw new InvalidDataException($"type 0x{Type:X2} cannot be written");
        }

        /// <summary>The decimal as an integer scaled by 10^scale (rounded).</summary>
        public static BigInteger ScaledInteger(decimal d, int scale)
        {
            if (scale < 28) d = Math.Round(d, scale, MidpointRounding.AwayFromZero);
            int[] bits = decimal.GetBits(d);
            int valueScale = (bits[3] >> 16) & 0xFF;
            var mag = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
            if (valueScale < scale) mag *= BigInteger.Pow(10, scale - valueScale);
            else if (valueScale > scale) mag /= BigInteger.Pow(10, valueScale - scale);
            return bits[3] < 0 ? -mag : mag;
        }

        static string Text(object v) => v switch
        {
            string s => s,
            bool b => b ? "1" : "0",
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        static bool ToBool(object v) => v switch
        {
            bool b => b,
            string s => s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase),
            _ => Convert.ToDecimal(v) != 0,
        };

        static decimal ToDecimal(object v) => v switch
        {
            bool b => b ? 1 : 0,
            string s => decimal.Parse(s, System.Globalization.CultureInfo.InvariantCulture),
            _ => Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture),
        };

        static DateTime ToDateTime(object v) => v switch
        {
            DateTime dt => dt,
            DateTimeOffset dto => dto.LocalDateTime,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            string s => System.DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture),
            _ => Convert.ToDateTime(v, System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}
