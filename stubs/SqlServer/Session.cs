// The stand-in for SQL Server over PostgreSQL: one client session, running its requests on one Npgsql connection.
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer
{
    /// <summary>An RPC parameter as the client sent it.</summary>
    internal sealed class RpcParam
    {
        public string Name;      // "@Name" as sent (may be empty)
        public bool ByRef;       // Output or InputOutput
        public TdsType Type;
        public object Value;
    }

    /// <summary>A buffered result set.</summary>
    internal sealed class ResultSet
    {
        public string[] Names;
        public Type[] FieldTypes;
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>An error to send as an ERROR token.</summary>
    internal sealed class TdsError : Exception
    {
        public int Number;
        public byte Class;
        public TdsError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
    }

    internal sealed class Session : IDisposable
    {
        readonly NpgsqlConnection _pg;
        readonly int _spid;
        NpgsqlTransaction _tx;
        long _txDescriptor;
        static long _nextDescriptor;

        public Session(NpgsqlConnection pg, int spid) { _pg = pg; _spid = spid; }

        public void Dispose()
        {
            try { _tx?.Rollback(); } catch { }
            _pg.Dispose();
        }

        void Log(string s) => Program.Log(_spid, s);

        // ---------------------------------------------------------------- transactions

        /// <summary>The client reused a pooled connection (reset bit): a transaction left open is rolled back.</summary>
        public void ResetConnection(TdsWriter w)
        {
            if (_tx == null) return;
            Log("reset: rolling back the open transaction");
            try { EndTransaction(w, commit: false); }
            catch (Exception e) { Log("reset: " + e.Message); }
        }

        /// <summary>TransactionManager request: begin, commit, rollback.</summary>
        public void TransactionRequest(TdsReader r, TdsWriter w)
        {
            int type = r.UShort();
            try
            {
                switch (type)
                {
                    case 5: // TM_BEGIN_XACT
                        r.Byte(); // isolation level: PostgreSQL's default (read committed) is used whatever is asked
                        Log("TM begin");
                        if (_tx != null) throw new TdsError(50000, "A transaction is already open on this session.");
                        BeginTransaction(w);
                        break;
                    case 7: // TM_COMMIT_XACT
                    case 8: // TM_ROLLBACK_XACT
                        {
                            string name = r.BVarChar();
                            bool beginNew = !r.AtEnd && (r.Byte() & 1) != 0;
                            Log(type == 7 ? "TM commit" : "TM rollback");
                            if (name.Length > 0) throw new TdsError(50000, "Savepoints are not supported.");
                            if (_tx == null) throw new TdsError(3902, type == 7
                                ? "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION."
                                : "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                            EndTransaction(w, commit: type == 7);
                            if (beginNew) BeginTransaction(w);
                            break;
                        }
                    default:
                        Log($"TM request {type} refused");
                        throw new TdsError(50000, $"Transaction manager request {type} is not supported (distributed transactions are not available).");
                }
                Tokens.Done(w, Tokens.DONE, 0, 0, null);
            }
            catch (Exception e)
            {
                WriteError(w, e, "");
                Tokens.Done(w, Tokens.DONE, Tokens.DONE_ERROR, 0, null);
            }
        }

        void BeginTransaction(TdsWriter w)
        {
            _tx = _pg.BeginTransaction();
            _txDescriptor = System.Threading.Interlocked.Increment(ref _nextDescriptor);
            Tokens.EnvTransaction(w, 8, _txDescriptor, 0);
        }

        void EndTransaction(TdsWriter w, bool commit)
        {
            var tx = _tx;
            _tx = null;
            bool committed = false;
            try
            {
                if (commit) { tx.Commit(); committed = true; }
                else tx.Rollback();
            }
            finally
            {
                // A failed COMMIT leaves the transaction rolled back.
                Tokens.EnvTransaction(w, committed ? (byte)9 : (byte)10, 0, _txDescriptor);
                tx.Dispose();
            }
        }

        /// <summary>
        /// Runs work as one statement. Inside a client transaction a savepoint around it gives SQL Server's
        /// statement-level rollback on error: the transaction stays usable.
        /// </summary>
        T Statement<T>(Func<T> work)
        {
            if (_tx == null) return work();
            Exec("SAVEPOINT tds_statement");
            try
            {
                var result = work();
                Exec("RELEASE SAVEPOINT tds_statement");
                return result;
            }
            catch
            {
                try { Exec("ROLLBACK TO SAVEPOINT tds_statement; RELEASE SAVEPOINT tds_statement"); } catch { }
                throw;
            }
        }

        void Exec(string sql)
        {
            using var cmd = new NpgsqlCommand(sql, _pg);
            cmd.ExecuteNonQuery();
        }

        // ---------------------------------------------------------------- SQL batch

        public void SqlBatch(string text, TdsWriter w)
        {
            Log("batch: " + Program.Short(text));
            var sets = new List<ResultSet>();
            long? affected = null;
            Exception error = null;
            try
            {
                string sql = TSql.Rewrite(text);
                // The whole batch runs as one command under one savepoint. Inside a transaction,
                // an error in any statement also undoes the batch's earlier statements and skips
                // the rest. SQL Server rolls back only the failing statement for most errors and
                // goes on with the batch.
                Statement(() => { affected = Run(sql, null, sets); return 0; });
            }
            catch (Exception e) { error = e; }
            try { SendSets(w, sets, text, Tokens.DONE); }
            catch (Exception e) { error ??= e; }
            // SQL Server ends each statement with its own DONE token and row count. Here a batch
            // sends one DONE per result set, then at most one final DONE, whose count is the total
            // for all DML in the batch.
            if (error != null)
            {
                WriteError(w, error, "");
                Tokens.Done(w, Tokens.DONE, Tokens.DONE_ERROR, 0, null);
            }
            else if (affected != null || sets.Count == 0)
                Tokens.Done(w, Tokens.DONE, 0, affected != null ? Tokens.CMD_INSERT : (ushort)0, affected);
            else
                Tokens.MakeLastFinal(w);
        }

        /// <summary>Runs SQL (one or more statements), buffering every result set; returns the rows affected by DML, if any ran.</summary>
        long? Run(string sql, List<NpgsqlParameter> parameters, List<ResultSet> sets)
        {
            if (string.IsNullOrWhiteSpace(sql)) return null;
            using var cmd = new NpgsqlCommand(sql, _pg);
            if (parameters != null) cmd.Parameters.AddRange(parameters.ToArray());
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0) sets.Add(Buffer(reader));
            } while (reader.NextResult());
            // -1 when no INSERT/UPDATE/DELETE ran, else their total.
            long? affected = reader.RecordsAffected >= 0 ? reader.RecordsAffected : null;
            return affected;
        }

        static ResultSet Buffer(NpgsqlDataReader reader)
        {
            int n = reader.FieldCount;
            var rs = new ResultSet { Names = new string[n], FieldTypes = new Type[n] };
            for (int i = 0; i < n; i++)
            {
                rs.Names[i] = reader.GetName(i);
                string pgType = reader.GetDataTypeName(i);
                rs.FieldTypes[i] = pgType == "refcursor" ? typeof(Refcursor) : pgType == "interval" ? typeof(string) : reader.GetFieldType(i);
            }
            while (reader.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++) row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i) ?? DBNull.Value;
                rs.Rows.Add(row);
            }
            return rs;
        }

        /// <summary>Marks refcursor columns.</summary>
        sealed class Refcursor { }

        /// <summary>Sends result sets, each followed by a DONE-kind token with DONE_MORE and its row count.</summary>
        static void SendSets(TdsWriter w, List<ResultSet> sets, string statementText, byte doneToken)
        {
            if (sets.Count == 0) return;
            var local = Names.FromText(statementText);
            foreach (var rs in sets)
            {
                // Each set is put together apart first, so a failure leaves the reply well-formed.
                var one = new TdsWriter();
                Tokens.ResultSet(one, rs, local);
                one.Stream.Position = 0;
                one.Stream.CopyTo(w.Stream);
                Tokens.Done(w, doneToken, Tokens.DONE_MORE, Tokens.CMD_SELECT, rs.Rows.Count);
            }
        }

        // ---------------------------------------------------------------- RPC

        public void Rpc(TdsReader r, TdsWriter w)
        {
            while (!r.AtEnd)
            {
                string procName;
                int nameLen = r.UShort();
                // Of the procedure ids SQL Server accepts in place of a name, only 10
                // (sp_executesql) runs here. Others, such as those for sp_prepare and sp_execute,
                // get error 2812.
                if (nameLen == 0xFFFF) { int id = r.UShort(); procName = id == 10 ? "sp_executesql" : "#" + id; }
                else procName = r.Unicode(nameLen);
                r.UShort(); // option flags
                var ps = new List<RpcParam>();
                while (!r.AtEnd)
                {
                    byte next = r.Byte();
                    if (next == 0xFF || next == 0x80) break; // another RPC follows in the same batch
                    r.Pos--;
                    var p = new RpcParam { Name = r.BVarChar() };
                    byte status = r.Byte();
                    p.ByRef = (status & 1) != 0;
                    p.Type = TdsType.Read(r);
                    p.Value = p.Type.ReadValue(r);
                    ps.Add(p);
                }
                bool last = r.AtEnd;
                try
                {
                    if (procName == "sp_executesql") ExecuteSql(ps, w);
                    else if (procName.StartsWith("#")) throw new TdsError(2812, $"Could not find stored procedure '{procName}'.");
                    else CallProcedure(StripName(procName), ps, w);
                }
                catch (Exception e)
                {
                    WriteError(w, e, procName);
                    Tokens.Done(w, Tokens.DONEPROC, Tokens.DONE_ERROR, 0, null);
                }
                if (!last) Tokens.SetMoreOnLast(w);
            }
        }

        static string StripName(string name)
        {
            var parts = name.Split('.');
            // Only the last part of a multi-part name is kept, and FindFunction matches it
            // case-insensitively across all non-system schemas, preferring public. SQL Server
            // resolves the schema and database parts, so dbo.X and other.X reach different
            // procedures there but the same function here.
            return parts[^1].Trim().Trim('[', ']', '"');
        }

        void ExecuteSql(List<RpcParam> ps, TdsWriter w)
        {
            if (ps.Count == 0 || !(ps[0].Value is string text)) throw new TdsError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
            // The second sp_executesql parameter, the parameter definition list, is skipped and
            // never parsed. Values bind by name, with types taken from their TDS types, while SQL
            // Server declares the parameters from that list.
            var values = ps.Skip(2).ToList();
            Log("sp_executesql: " + Program.Short(text) + Describe(values));
            var pgParams = values.Select(p => PgParam(p.Name.TrimStart('@'), p.Value, p.Type)).ToList();
            var sets = new List<ResultSet>();
            long? affected = null;
            try
            {
                string sql = TSql.Rewrite(text);
                Statement(() => { affected = Run(sql, pgParams, sets); return 0; });
            }
            catch
            {
                SendSets(w, sets, text, Tokens.DONEINPROC);
                throw;
            }
            SendSets(w, sets, text, Tokens.DONEINPROC);
            if (affected != null) Tokens.Done(w, Tokens.DONEINPROC, Tokens.DONE_MORE, Tokens.CMD_INSERT, affected);
            Tokens.ReturnStatus(w, 0);
            // An output parameter of sp_executesql comes back with the value the client sent,
            // while SQL Server returns the value the statement assigned to it.
            for (int i = 0; i < ps.Count; i++)
                if (ps[i].ByRef) Tokens.ReturnValue(w, i, ps[i].Name, ps[i].Type, ps[i].Value);
            Tokens.Done(w, Tokens.DONEPROC, 0, 0, null);
        }

        static string Describe(List<RpcParam> ps) =>
            ps.Count == 0 ? "" : " [" + string.Join(", ", ps.Select(p => p.Name + (p.ByRef ? " out" : "") + "=" + Program.Short(p.Value is DBNull ? "null" : p.Value is byte[] b ? $"<{b.Length} bytes>" : Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture), 40))) + "]";

        /// <summary>An Npgsql parameter for a TDS value: strings go untyped so PostgreSQL infers their type as for a literal.</summary>
        static NpgsqlParameter PgParam(string name, object value, TdsType t)
        {
            NpgsqlDbType type;
            switch (t.Type)
            {
                case TdsType.INTN:
                    type = t.MaxLen <= 2 ? NpgsqlDbType.Smallint : t.MaxLen == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Bigint;
                    if (value is byte b) value = (short)b;
                    break;
                case TdsType.BITN: type = NpgsqlDbType.Boolean; break;
                case TdsType.DECIMALN: case TdsType.NUMERICN: case TdsType.MONEYN: type = NpgsqlDbType.Numeric; break;
                case TdsType.FLTN: type = t.MaxLen == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double; break;
                case TdsType.DATETIMN: case TdsType.DATETIME2N: type = NpgsqlDbType.Timestamp; break;
                case TdsType.DATEN: type = NpgsqlDbType.Date; break;
                case TdsType.TIMEN: type = NpgsqlDbType.Time; break;
                case TdsType.DATETIMEOFFSETN:
                    type = NpgsqlDbType.TimestampTz;
                    if (value is DateTimeOffset dto) value = dto.UtcDateTime;
                    break;
                case TdsType.GUID: type = NpgsqlDbType.Uuid; break;
                case TdsType.BIGVARBIN: case TdsType.BIGBINARY: case TdsType.IMAGE: type = NpgsqlDbType.Bytea; break;
                default: type = NpgsqlDbType.Unknown; break;
            }
            return new NpgsqlParameter(name, type) { Value = value ?? DBNull.Value };
        }

        // ---------------------------------------------------------------- procedures

        sealed class Arg
        {
            public string Name;   // as in proargnames (e.g. _userid)
            public char Mode;     // i, o, b, v, t
            public string Type;   // format_type
            public bool IsInput => Mode == 'i' || Mode == 'b' || Mode == 'v';
            public bool IsOutput => Mode == 'o' || Mode == 'b' || Mode == 't';
        }

        sealed class Function
        {
            public string Schema, Name, ReturnType;
            public bool ReturnsSet;
            public int Defaults;
            public List<Arg> Args = new List<Arg>();
        }

        Function FindFunction(string name)
        {
            const string sql = @"SELECT n.nspname, p.proname, p.proretset, p.prorettype::regtype::text, p.pronargdefaults,
  coalesce(p.proargnames, '{}'::text[]), coalesce(p.proargmodes::text[], '{}'::text[]),
  array(SELECT format_type(t, NULL) FROM unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY AS u(t, i) ORDER BY i)
FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
WHERE lower(p.proname) = lower(@name) AND p.prokind = 'f' AND n.nspname NOT IN ('pg_catalog', 'information_schema')
ORDER BY (n.nspname = 'public') DESC, p.oid";
            var found = new List<Function>();
            {
                using var cmd = new NpgsqlCommand(sql, _pg);
                cmd.Parameters.AddWithValue("name", name);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var f = new Function { Schema = rd.GetString(0), Name = rd.GetString(1), ReturnsSet = rd.GetBoolean(2), ReturnType = rd.GetString(3), Defaults = rd.GetInt16(4) };
                    var names = (string[])rd.GetValue(5);
                    var modes = (string[])rd.GetValue(6);
                    var types = (string[])rd.GetValue(7);
                    for (int i = 0; i < types.Length; i++)
                        f.Args.Add(new Arg { Name = i < names.Length ? names[i] : "", Mode = i < modes.Length ? modes[i][0] : 'i', Type = types[i] });
                    found.Add(f);
                }
            }
            if (found.Count == 0) return null;
            return found[0];
        }

        static string Quote(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

        void CallProcedure(string name, List<RpcParam> ps, TdsWriter w)
        {
            Log("proc " + name + Describe(ps));
            var fn = FindFunction(name) ?? throw new TdsError(2812, $"Could not find stored procedure '{name}'.");

            // Match the caller's @Name to the function's _Name.
            var inputs = fn.Args.Where(a => a.IsInput).ToList();
            var passed = new List<(Arg arg, RpcParam p)>();
            var matched = new Dictionary<RpcParam, Arg>();
            int positional = 0;
            foreach (var p in ps)
            {
                Arg arg;
                if (p.Name.Length == 0)
                {
                    if (positional >= inputs.Count) throw new TdsError(8144, $"Procedure or function {name} has too many arguments specified.");
                    arg = inputs[positional++];
                }
                else
                {
                    string want = "_" + p.Name.TrimStart('@');
                    arg = fn.Args.FirstOrDefault(a => a.Mode != 't' && string.Equals(a.Name, want, StringComparison.OrdinalIgnoreCase))
                        ?? throw new TdsError(8145, $"{p.Name} is not a parameter for procedure {name}.");
                }
                matched[p] = arg;
                if (arg.IsInput) passed.Add((arg, p));
            }
            int required = inputs.Count - fn.Defaults;
            for (int i = 0; i < required; i++)
                if (!passed.Any(x => x.arg == inputs[i]))
                    throw new TdsError(201, $"Procedure or function '{name}' expects parameter '@{Names.Map(inputs[i].Name, null).TrimStart('_')}', which was not supplied.");

            var pgParams = new List<NpgsqlParameter>();
            var argText = new List<string>();
            for (int i = 0; i < passed.Count; i++)
            {
                pgParams.Add(PgParam("p" + i, passed[i].p.Value, passed[i].p.Type));
                argText.Add($"{Quote(passed[i].arg.Name)} => @p{i}::{passed[i].arg.Type}");
            }
            string call = $"{Quote(fn.Schema)}.{Quote(fn.Name)}({string.Join(", ", argText)})";

            var sets = new List<ResultSet>();
            object[] outRow = null;
            string[] outNames = null;
            long? count = null;
            bool hasCursor = fn.ReturnType == "refcursor" || fn.Args.Any(a => a.IsOutput && a.Type == "refcursor");
            bool ownTx = _tx == null && hasCursor;
            NpgsqlTransaction tx = ownTx ? _pg.BeginTransaction() : null;
            try
            {
                Statement(() =>
                {
                    if (fn.ReturnType == "void" && !fn.ReturnsSet)
                    {
                        using var cmd = new NpgsqlCommand("SELECT " + call, _pg);
                        cmd.Parameters.AddRange(pgParams.ToArray());
                        cmd.ExecuteNonQuery();
                        return 0;
                    }
                    var rows = new List<ResultSet>();
                    Run("SELECT * FROM " + call, pgParams, rows);
                    var rs = rows[0];
                    if (fn.ReturnsSet) { sets.Add(rs); count = rs.Rows.Count; return 0; }
                    outRow = rs.Rows.Count > 0 ? rs.Rows[0] : new object[rs.Names.Length];
                    outNames = rs.Names;
                    bool hasOutParams = fn.Args.Any(a => a.IsOutput);
                    var plain = new List<int>();
                    for (int i = 0; i < rs.Names.Length; i++)
                    {
                        if (rs.FieldTypes[i] == typeof(Refcursor))
                        {
                            if (outRow[i] is string cursor)
                                Run($"FETCH ALL FROM {Quote(cursor)}; CLOSE {Quote(cursor)}", null, sets);
                        }
                        else if (!hasOutParams) plain.Add(i);
                    }
                    if (plain.Count > 0)
                    {
                        // A function with a plain return value and no OUT parameters: its row is the result set.
                        var one = new ResultSet { Names = plain.Select(i => rs.Names[i]).ToArray(), FieldTypes = plain.Select(i => rs.FieldTypes[i]).ToArray() };
                        if (rs.Rows.Count > 0) one.Rows.Add(plain.Select(i => outRow[i]).ToArray());
                        sets.Add(one);
                    }
                    return 0;
                });
                tx?.Commit();
            }
            catch
            {
                if (tx != null) try { tx.Rollback(); } catch { }
                SendSets(w, sets, "", Tokens.DONEINPROC);
                throw;
            }
            finally { tx?.Dispose(); }

            SendSets(w, sets, "", Tokens.DONEINPROC);
            // A successful call always reports return status 0, while SQL Server returns the value
            // a procedure gives with RETURN.
            Tokens.ReturnStatus(w, 0);
            for (int i = 0; i < ps.Count; i++)
            {
                var p = ps[i];
                if (!p.ByRef) continue;
                object value = p.Value;
                var arg = matched[p];
                if (arg.IsOutput && outNames != null)
                {
                    int col = Array.FindIndex(outNames, n => string.Equals(n, arg.Name, StringComparison.OrdinalIgnoreCase));
                    if (col >= 0) value = outRow[col];
                }
                Tokens.ReturnValue(w, i, p.Name, p.Type, value);
            }
            Tokens.Done(w, Tokens.DONEPROC, count != null ? Tokens.DONE_COUNT : (ushort)0, Tokens.CMD_SELECT, count);
        }

        // ---------------------------------------------------------------- errors

        void WriteError(TdsWriter w, Exception e, string proc)
        {
            // Any exception other than TdsError, PostgreSQL errors included, goes out as number
            // 50000 with severity 16, while SQL Server sends each error's own number and severity.
            int number = 50000;
            byte cls = 16;
            string message;
            switch (e)
            {
                case TdsError te: number = te.Number; cls = te.Class; message = te.Message; break;
                case PostgresException pe: message = pe.MessageText; break;
                default: message = e.Message; break;
            }
            string detail = e is PostgresException p2 ? $" [{p2.SqlState}{(p2.Where != null ? " " + Program.Short(p2.Where, 120) : "")}]" : "";
            Log($"ERROR {number}: {message}{detail}");
            Tokens.Error(w, number, 1, cls, message, proc, 1);
        }
    }
}
