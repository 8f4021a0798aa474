// The stand-in for SQL Server over PostgreSQL: one client connection (TDS packets, PRELOGIN, LOGIN7, requests) and the reply tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace SqlServer
{
    internal sealed class TdsConnection
    {
        const byte PRELOGIN = 0x12, LOGIN7 = 0x10, SQLBATCH = 0x01, RPC = 0x03, ATTENTION = 0x06, TRANSACTION = 0x0E, REPLY = 0x04;
        const byte STATUS_EOM = 0x01, STATUS_RESET = 0x08, STATUS_RESET_SKIPTRAN = 0x10;

        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly string _postgres;
        readonly int _spid;
        int _packetSize = 4096;
        byte _packetId;
        Session _session;

        public TdsConnection(TcpClient client, string postgres, int spid)
        {
            _client = client;
            _stream = client.GetStream();
            _postgres = postgres;
            _spid = spid;
        }

        void Log(string s) => Program.Log(_spid, s);

        public void Run()
        {
            try
            {
                while (true)
                {
                    var (type, status, data) = ReadMessage();
                    if (data == null) break;
                    var w = new TdsWriter();
                    if (type == PRELOGIN) PreLogin(data, w);
                    else if (type == LOGIN7) { if (!Login(data, w)) { Send(w); break; } }
                    else if (_session == null) { Log($"message type {type} before login"); break; }
                    else if (type == ATTENTION) { Log("attention"); Tokens.Done(w, Tokens.DONE, Tokens.DONE_ATTN, 0, null); }
                    else
                    {
                        if ((status & STATUS_RESET) != 0 && (status & STATUS_RESET_SKIPTRAN) == 0) _session.ResetConnection(w);
                        var r = new TdsReader(data);
                        SkipAllHeaders(r);
                        switch (type)
                        {
                            case SQLBATCH: _session.SqlBatch(r.Unicode(r.Remaining / 2), w); break;
                            case RPC: _session.Rpc(r, w); break;
                            case TRANSACTION: _session.TransactionRequest(r, w); break;
                            default: Log($"message type {type} not supported"); return;
                        }
                    }
                    Send(w);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                string at = e.StackTrace?.Split('\n')[0].Trim() ?? "";
                Log($"connection failed: {e.GetType().Name}: {e.Message} {at}");
            }
            finally
            {
                _session?.Dispose();
                _client.Dispose();
                Log("closed");
            }
        }

        // ---------------------------------------------------------------- packets

        (byte type, byte status, byte[] data) ReadMessage()
        {
            var data = new MemoryStream();
            var header = new byte[8];
            byte type = 0, status = 0;
            bool first = true;
            while (true)
            {
                if (!ReadExactly(header, 8)) return (0, 0, null);
                if (first) { type = header[0]; status = header[1]; first = false; }
                int length = header[2] << 8 | header[3];
                if (length < 8) throw new IOException("bad packet length");
                var body = new byte[length - 8];
                if (!ReadExactly(body, body.Length)) return (0, 0, null);
                data.Write(body, 0, body.Length);
                if ((header[1] & STATUS_EOM) != 0) break;
            }
            return (type, status, data.ToArray());
        }

        bool ReadExactly(byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = _stream.Read(buf, got, count - got);
                if (n == 0) return false;
                got += n;
            }
            return true;
        }

        void Send(TdsWriter w)
        {
            var data = w.Stream.ToArray();
            int max = _packetSize - 8;
            int pos = 0;
            var packet = new byte[_packetSize];
            do
            {
                int n = Math.Min(max, data.Length - pos);
                bool last = pos + n >= data.Length;
                packet[0] = REPLY;
                packet[1] = last ? STATUS_EOM : (byte)0;
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[4] = (byte)(_spid >> 8);
                packet[5] = (byte)_spid;
                packet[6] = ++_packetId;
                packet[7] = 0;
                Buffer.BlockCopy(data, pos, packet, 8, n);
                _stream.Write(packet, 0, n + 8);
                pos += n;
            } while (pos < data.Length);
            _stream.Flush();
        }

        /// <summary>ALL_HEADERS (TDS 7.2+) is skipped: the session itself knows whether it has a transaction.</summary>
        static void SkipAllHeaders(TdsReader r)
        {
            if (r.Remaining < 4) return;
            int start = r.Pos;
            int total = r.Int();
            if (total < 4 || total > r.Remaining + 4) { r.Pos = start; return; }
            r.Pos = start + total;
        }

        // ---------------------------------------------------------------- PRELOGIN

        void PreLogin(byte[] data, TdsWriter w)
        {
            // The client's options are not needed: the reply is the same for every client.
            var options = new List<(byte token, byte[] value)>
            {
                (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), // VERSION 15.0.2000
                (0x01, new byte[] { 0x02 }),                     // ENCRYPTION: ENCRYPT_NOT_SUP
                (0x02, new byte[] { 0x00 }),                     // INSTOPT: instance matches
                (0x03, new byte[0]),                             // THREADID
                (0x04, new byte[] { 0x00 }),                     // MARS off
            };
            int offset = options.Count * 5 + 1;
            foreach (var (token, value) in options)
            {
                w.Byte(token);
                w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
                w.Byte((byte)(value.Length >> 8)); w.Byte((byte)value.Length);
                offset += value.Length;
            }
            w.Byte(0xFF);
            foreach (var (_, value) in options) w.Bytes(value);
        }

        // ---------------------------------------------------------------- LOGIN7

        bool Login(byte[] data, TdsWriter w)
        {
            var r = new TdsReader(data);
            r.Pos = 8;
            int packetSize = r.Int();
            string Field(int at, bool password = false)
            {
                int ib = data[at] | data[at + 1] << 8, cch = data[at + 2] | data[at + 3] << 8;
                if (cch == 0 || ib + cch * 2 > data.Length) return "";
                var bytes = new byte[cch * 2];
                Buffer.BlockCopy(data, ib, bytes, 0, bytes.Length);
                if (password)
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        int b = bytes[i] ^ 0xA5;
                        bytes[i] = (byte)((b >> 4) | (b << 4));
                    }
                return Encoding.Unicode.GetString(bytes);
            }
            string user = Field(40), password = Field(44, true), database = Field(68);
            Log($"login user={user} database={database} packetsize={packetSize}");
            if (packetSize >= 512 && packetSize <= 32767) _packetSize = packetSize;
            else if (packetSize > 32767) _packetSize = 32767;

            var csb = new NpgsqlConnectionStringBuilder(_postgres) { Username = user, Password = password };
            if (database.Length > 0) csb.Database = database;
            var pg = new NpgsqlConnection(csb.ConnectionString);
            try
            {
                pg.Open();
            }
            catch (Exception e)
            {
                pg.Dispose();
                Log("login failed: " + (e is PostgresException pe ? pe.MessageText : e.Message));
                Tokens.Error(w, 18456, 1, 14, $"Login failed for user '{user}'.", "", 1);
                Tokens.Done(w, Tokens.DONE, Tokens.DONE_ERROR, 0, null);
                return false;
            }
            _session = new Session(pg, _spid);

            Tokens.EnvChange(w, 1, pg.Database, "master");
            Tokens.EnvChangeBytes(w, 7, TdsType.DefaultCollation, new byte[0]);
            Tokens.EnvChange(w, 4, _packetSize.ToString(), "4096");
            Tokens.LoginAck(w);
            Tokens.Done(w, Tokens.DONE, 0, 0, null);
            return true;
        }
    }

    /// <summary>Writers for the reply tokens.</summary>
    internal static class Tokens
    {
        public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        public const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
        public const ushort CMD_SELECT = 0xC1, CMD_INSERT = 0xC3;

        public static void Done(TdsWriter w, byte token, ushort status, ushort curCmd, long? count)
        {
            if (count != null) status |= DONE_COUNT;
            w.Byte(token);
            w.LastDone = w.Length;
            w.UShort(status);
            w.UShort(curCmd);
            w.Long(count ?? 0);
        }

        static void PatchLastDone(TdsWriter w, bool more)
        {
            if (w.LastDone < 0) return;
            long pos = w.LastDone, end = w.Stream.Position;
            w.Stream.Position = pos;
            int lo = w.Stream.ReadByte();
            lo = more ? lo | DONE_MORE : lo & ~DONE_MORE;
            w.Stream.Position = pos;
            w.Stream.WriteByte((byte)lo);
            w.Stream.Position = end;
        }

        /// <summary>The last DONE written ends the reply.</summary>
        public static void MakeLastFinal(TdsWriter w) => PatchLastDone(w, false);

        /// <summary>The last DONE written is followed by more (batched RPCs).</summary>
        public static void SetMoreOnLast(TdsWriter w) => PatchLastDone(w, true);

        public static void Error(TdsWriter w, int number, byte state, byte cls, string message, string proc, int line)
        {
            var t = new TdsWriter();
            t.Int(number);
            t.Byte(state);
            t.Byte(cls);
            t.UsVarChar(message);
            // Every error names the server as the fixed text SQLSTANDIN, whereas SQL Server puts
            // its own server name in this field of the ERROR token.
            t.BVarChar("SQLSTANDIN");
            t.BVarChar(proc);
            t.Int(line);
            w.Byte(0xAA);
            w.UShort((int)t.Length);
            w.Bytes(t.Stream.ToArray());
        }

        public static void EnvChange(TdsWriter w, byte type, string newValue, string oldValue)
        {
            var t = new TdsWriter();
            t.Byte(type);
            t.BVarChar(newValue);
            t.BVarChar(oldValue);
            w.Byte(0xE3);
            w.UShort((int)t.Length);
            w.Bytes(t.Stream.ToArray());
        }

        public static void EnvChangeBytes(TdsWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Byte(0xE3);
            w.UShort(3 + newValue.Length + oldValue.Length);
            w.Byte(type);
            w.Byte((byte)newValue.Length); w.Bytes(newValue);
            w.Byte((byte)oldValue.Length); w.Bytes(oldValue);
        }

        /// <summary>ENVCHANGE 8 (begin), 9 (commit), 10 (rollback) with 8-byte transaction descriptors (0 = none).</summary>
        public static void EnvTransaction(TdsWriter w, byte type, long newDescriptor, long oldDescriptor)
        {
            EnvChangeBytes(w, type,
                newDescriptor != 0 ? BitConverter.GetBytes(newDescriptor) : new byte[0],
                oldDescriptor != 0 ? BitConverter.GetBytes(oldDescriptor) : new byte[0]);
        }

        public static void LoginAck(TdsWriter w)
        {
            var t = new TdsWriter();
            t.Byte(1);                                  // SQL_TSQL
            t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            t.BVarChar("Microsoft SQL Server");
            // The version sent is always 15.0.2000, the same as the PRELOGIN VERSION option,
            // whereas SQL Server reports its own build here.
            t.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Byte(0xAD);
            w.UShort((int)t.Length);
            w.Bytes(t.Stream.ToArray());
        }

        public static void ReturnStatus(TdsWriter w, int value)
        {
            w.Byte(0x79);
            w.Int(value);
        }

        public static void ReturnValue(TdsWriter w, int ordinal, string name, TdsType type, object value)
        {
            w.Byte(0xAC);
            w.UShort(ordinal);
            w.BVarChar(name);
            w.Byte(0x01);      // output parameter
            w.Int(0);          // user type
            w.UShort(0x0001);  // nullable
            type.Write(w);
            type.WriteValue(w, value);
        }

        // ---------------------------------------------------------------- result sets

        /// <summary>COLMETADATA and ROWs, with the types SQL Server would give and the names in the case the SQL wrote them.</summary>
        public static void ResultSet(TdsWriter w, ResultSet rs, Dictionary<string, string> localNames)
        {
            int n = rs.Names.Length;
            var types = new TdsType[n];
            var convert = new Func<object, object>[n];
            for (int i = 0; i < n; i++) (types[i], convert[i]) = ColumnType(rs.FieldTypes[i], rs.Rows.Select(row => row[i]));

            w.Byte(0x81);
            w.UShort(n);
            for (int i = 0; i < n; i++)
            {
                w.Int(0);          // user type
                // Every column is flagged nullable, whereas SQL Server reports whether each column
                // can actually hold NULL.
                w.UShort(0x0001);  // nullable
                types[i].Write(w);
                w.BVarChar(Names.Map(rs.Names[i], localNames));
            }
            foreach (var row in rs.Rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < n; i++)
                {
                    var v = row[i];
                    types[i].WriteValue(w, v is DBNull ? v : convert[i](v));
                }
            }
        }

        static object Same(object v) => v;

        static object LocalDateTime(object v) => v switch
        {
            DateTime dt when dt.Kind == DateTimeKind.Utc => dt.ToLocalTime(),
            DateTimeOffset dto => dto.LocalDateTime,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            _ => v,
        };

        static object AsText(object v) => v switch
        {
            null => DBNull.Value,
            string s => s,
            Array a => string.Join(",", a.Cast<object>()),
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        static (TdsType, Func<object, object>) ColumnType(Type t, IEnumerable<object> values)
        {
            if (t == typeof(int)) return (TdsType.Int(4), Same);
            if (t == typeof(short)) return (TdsType.Int(2), Same);
            if (t == typeof(byte)) return (TdsType.Int(1), Same);
            if (t == typeof(long))
            {
                // A long column is sent as a 4-byte INT when every value in this result fits in 32
                // bits and as BIGINT otherwise, so values 1 and 2 give INT while a value of
                // 3000000000 gives BIGINT. SQL Server types a column by its declaration, not by
                // the rows returned.
                bool fits = values.All(v => v is DBNull || ((long)v >= int.MinValue && (long)v <= int.MaxValue));
                return (TdsType.Int(fits ? 4 : 8), Same);
            }
            if (t == typeof(bool)) return (TdsType.Bit(), Same);
            if (t == typeof(double)) return (TdsType.Float(8), Same);
            if (t == typeof(float)) return (TdsType.Float(4), Same);
            if (t == typeof(decimal))
            {
                int scale = 0, intDigits = 1;
                foreach (var v in values)
                {
                    if (v is DBNull) continue;
                    var d = (decimal)v;
                    scale = Math.Max(scale, (decimal.GetBits(d)[3] >> 16) & 0xFF);
                    intDigits = Math.Max(intDigits, Math.Truncate(Math.Abs(d)).ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
                }
                // The client turns DECIMAL into System.Decimal, which holds 28 digits.
                scale = Math.Max(0, Math.Min(scale, 28 - intDigits));
                // Precision is always 38, and scale is the largest scale found among this result's
                // values, capped so that integer digits plus scale stay within 28. For example,
                // 12.5 and 3.125 give scale 3, while 12345678901234567890.123456789 has 20 integer
                // digits and gets scale 8. SQL Server gives the column's declared precision and
                // scale.
                return (TdsType.Decimal(38, (byte)scale), Same);
            }
            // Timestamp, timestamptz and date values all go out as DATETIME, with UTC values
            // shifted to local time, whereas SQL Server keeps a distinct type for each of DATE,
            // DATETIME2 and DATETIMEOFFSET.
            if (t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(DateOnly)) return (TdsType.DateTime(), LocalDateTime);
            if (t == typeof(Guid)) return (TdsType.Guid(), Same);
            if (t == typeof(byte[])) return (TdsType.VarBinaryMax(), Same);
            if (t == typeof(TimeSpan)) return (new TdsType { Type = TdsType.TIMEN, Scale = 7 }, Same);
            return (TdsType.NVarCharMax(), AsText);
        }
    }
}
