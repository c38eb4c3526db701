// Stands in for the production SQL Server: one TDS connection, served by one PostgreSQL session
// (temporary tables and transactions are per session, as on SQL Server).
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

sealed class Session
{
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;

    static long _txCounter;
    readonly TcpClient _client;
    readonly Stream _stream;
    readonly Catalog _catalog;
    readonly string _pgConn;
    readonly TdsWriter _w = new();
    NpgsqlConnection? _pg;
    uint _tdsVersion = 0x74000004;
    bool _inTx;
    long _txDescriptor;
    bool _usedTemp;
    volatile NpgsqlCommand? _current;
    volatile bool _attention;
    (ushort Status, ushort Cmd, long Count, byte Token)? _pendingDone;

    public Session(TcpClient client, Catalog catalog, string pgConn)
    {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
        _catalog = catalog;
        _pgConn = pgConn;
    }

    public void Run()
    {
        var queue = new BlockingCollection<TdsMessage>();
        var reader = new TdsReader(_stream);
        var readThread = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var m = reader.Read();
                    if (m == null) break;
                    if (m.Type == PacketType.Attention)
                    {
                        _attention = true;
                        try { _current?.Cancel(); } catch { }
                    }
                    queue.Add(m);
                }
            }
            catch { }
            queue.CompleteAdding();
        }) { IsBackground = true };
        readThread.Start();
        try
        {
            foreach (var m in queue.GetConsumingEnumerable())
            {
                if (m.ResetConnection) ResetConnection();
                switch (m.Type)
                {
                    case PacketType.PreLogin: PreLogin(); break;
                    case PacketType.Login7: Login(m.Data); break;
                    case PacketType.SqlBatch: Batch(m.Data); break;
                    case PacketType.Rpc: Rpc(m.Data); break;
                    case PacketType.TransactionManager: TransactionManager(m.Data); break;
                    case PacketType.Attention:
                        _pendingDone = null;
                        _w.Done(TokDone, DoneAttn, 0, 0);
                        _w.Flush(_stream);
                        _attention = false;
                        break;
                    default:
                        _w.Error(50000, $"Unsupported TDS message type {m.Type}");
                        _w.Done(TokDone, DoneError, 0, 0);
                        _w.Flush(_stream);
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine("session: " + e); }
        finally
        {
            try { _pg?.Dispose(); } catch { }
            _client.Close();
        }
    }

    /// <summary>
    /// The ENCRYPTION option is answered as not supported, so unlike SQL Server no TLS is ever
    /// negotiated, and everything, the login included, travels unencrypted.
    /// </summary>
    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
        var opts = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }),
            (1, new byte[] { 2 }),
            (2, new byte[] { 0 }),
            (3, BitConverter.GetBytes(Environment.CurrentManagedThreadId)),
            (4, new byte[] { 0 }),
        };
        int offset = opts.Length * 5 + 1;
        foreach (var o in opts)
        {
            _w.U8(o.Token);
            _w.U8((byte)(offset >> 8)); _w.U8((byte)offset);
            _w.U8((byte)(o.Data.Length >> 8)); _w.U8((byte)o.Data.Length);
            offset += o.Data.Length;
        }
        _w.U8(0xFF);
        foreach (var o in opts) _w.Bytes(o.Data);
        _w.Flush(_stream);
    }

    void Login(byte[] d)
    {
        var c = new ByteCursor(d);
        uint clientVersion = BitConverter.ToUInt32(d, 4);
        int packetSize = BitConverter.ToInt32(d, 8);
        _tdsVersion = clientVersion >= 0x74000004 ? 0x74000004u : clientVersion >= 0x730B0003 ? 0x730B0003u : clientVersion >= 0x730A0003 ? 0x730A0003u : 0x72090002u;
        int dbOff = BitConverter.ToUInt16(d, 68), dbLen = BitConverter.ToUInt16(d, 70);
        // Unlike SQL Server, the requested database is only echoed back in the ENVCHANGE. Every
        // session opens the same PostgreSQL connection string. An empty name reports the fixed
        // default rather than the login's default database.
        string database = dbLen > 0 ? Encoding.Unicode.GetString(d, dbOff, dbLen * 2) : "norvoro";
        // The Login7 user name and password are never read, so any credentials are accepted. Login
        // fails only when the PostgreSQL connection cannot be opened.
        try
        {
            _pg = new NpgsqlConnection(_pgConn);
            _pg.Open();
        }
        catch (Exception e)
        {
            _w.Error(18456, "Login failed: " + e.Message, 14);
            _w.Done(TokDone, DoneError, 0, 0);
            _w.Flush(_stream);
            return;
        }
        if (packetSize < 512 || packetSize > 32767) packetSize = 4096;

        _w.EnvChange(1, TdsWriter.BVarCharBytes(database), TdsWriter.BVarCharBytes("master"));
        _w.EnvChange(7, TdsWriter.BVarByte(TdsWriter.Collation), new byte[] { 0 });
        _w.EnvChange(2, TdsWriter.BVarCharBytes("us_english"), new byte[] { 0 });
        var prog = "Microsoft SQL Server";
        _w.U8(0xAD);
        _w.U16(1 + 4 + 1 + prog.Length * 2 + 4);
        _w.U8(1);
        _w.U8((byte)(_tdsVersion >> 24)); _w.U8((byte)(_tdsVersion >> 16)); _w.U8((byte)(_tdsVersion >> 8)); _w.U8((byte)_tdsVersion);
        _w.BVarChar(prog);
        _w.U8(16); _w.U8(0); _w.U8(0x03); _w.U8(0xE8);
        _w.EnvChange(4, TdsWriter.BVarCharBytes(packetSize.ToString()), TdsWriter.BVarCharBytes("4096"));
        _w.Done(TokDone, 0, 0, 0);
        _w.Flush(_stream);
        _w.PacketSize = packetSize;
    }

    /// <summary>
    /// Unlike sp_reset_connection, a reset only rolls back an open transaction and drops temporary
    /// tables. Nothing else of the PostgreSQL session is reset.
    /// </summary>
    void ResetConnection()
    {
        if (_pg == null) return;
        try
        {
            if (_inTx)
            {
                Exec("ROLLBACK");
                _inTx = false;
            }
            if (_usedTemp)
            {
                Exec("DISCARD TEMP");
                _usedTemp = false;
            }
        }
        catch (Exception e) { Console.Error.WriteLine("reset: " + e.Message); }
    }

    void Exec(string sql)
    {
        using var cmd = new NpgsqlCommand(sql, _pg);
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- requests

    void Batch(byte[] d)
    {
        var c = new ByteCursor(d);
        if (_tdsVersion >= 0x72000000) c.SkipAllHeaders();
        string text = Encoding.Unicode.GetString(d, c.Pos, d.Length - c.Pos);
        RunRequest(() =>
        {
            var stmts = Translator.Translate(text, _catalog, null);
            RunStatements(stmts, false);
        }, false);
        FinishRequest(TokDone);
    }

    void Rpc(byte[] d)
    {
        var c = new ByteCursor(d);
        if (_tdsVersion >= 0x72000000) c.SkipAllHeaders();
        ushort nameLen = c.U16();
        string procName;
        if (nameLen == 0xFFFF)
        {
            ushort id = c.U16();
            // Of the numbered system procedures only 10, sp_executesql, is recognized. Any other
            // id, such as those of sp_prepare or sp_prepexec, becomes a name that RunProcedure
            // cannot find.
            procName = id == 10 ? "sp_executesql" : "#proc" + id;
        }
        else procName = c.Utf16(nameLen);
        c.U16();
        var parameters = new List<(string Name, TypeInfo Type, object? Value)>();
        while (!c.End)
        {
            byte peek = c.B[c.Pos];
            if (peek == 0x80 || peek == 0xFF) break;
            string pname = c.BVarChar();
            c.U8();
            var ti = TypeInfo.Read(c);
            var value = ti.ReadValue(c);
            parameters.Add((pname, ti, value));
        }
        RunRequest(() => RunProcedure(procName, parameters), true);
        if (_pendingDone is { } p) { _w.Done(TokDoneInProc, (ushort)(p.Status | DoneMore), p.Cmd, p.Count); _pendingDone = null; }
        // The RETURNSTATUS token always carries 0, and no RETURNVALUE tokens are written. So
        // unlike SQL Server, a procedure's RETURN value and OUTPUT parameters never reach the
        // client.
        _w.U8(0x79); _w.I32(0);
        _pendingDone = (_lastFailed ? DoneError : (ushort)0, (ushort)0, 0L, TokDoneProc);
        FinishRequest(TokDoneProc);
    }

    bool _lastFailed;

    /// <summary>Runs one request's work, turning failures into ERROR tokens and keeping an open transaction usable.</summary>
    void RunRequest(Action work, bool inProc)
    {
        _lastFailed = false;
        _inProc = inProc;
        // With a transaction open, a failed request is undone back to the savepoint and the
        // transaction stays open. SQL Server instead rolls back the whole transaction on errors
        // such as a deadlock (1205), and on any run-time error under XACT_ABORT ON.
        bool savepoint = _inTx;
        try
        {
            if (_pg == null) throw new InvalidOperationException("not logged in");
            if (savepoint) Exec("SAVEPOINT tds_request");
            work();
            if (savepoint && _inTx) Exec("RELEASE SAVEPOINT tds_request");
        }
        catch (Exception e)
        {
            _lastFailed = true;
            if (savepoint && _inTx)
            {
                try { Exec("ROLLBACK TO SAVEPOINT tds_request"); Exec("RELEASE SAVEPOINT tds_request"); }
                catch (Exception e2) { Console.Error.WriteLine("rollback to savepoint: " + e2.Message); }
            }
            if (_attention) return;
            WriteError(e);
        }
    }

    bool _inProc;

    void WriteError(Exception e)
    {
        FlushPendingDone();
        int number = 50000;
        string message = e.Message;
        if (e is PostgresException pe)
        {
            // Only the deadlock, lock time-out and unique-violation states get SQL Server's
            // numbers. Every other PostgreSQL error, and any exception other than
            // TranslateException, reports 50000 where SQL Server would give a specific number.
            number = pe.SqlState switch { "40P01" => 1205, "55P03" => 1222, "23505" => 2627, _ => 50000 };
            message = pe.MessageText + (pe.Detail != null ? " (" + pe.Detail + ")" : "");
            if (number == 1205) message = "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction. (" + pe.MessageText + ")";
            if (number == 1222) message = "Lock request time out period exceeded. (" + pe.MessageText + ")";
        }
        else if (e is TranslateException) number = 102;
        Console.Error.WriteLine($"error {number}: {message}");
        _w.Error(number, message);
        _pendingDone = (DoneError, 0, 0, _inProc ? TokDoneInProc : TokDone);
    }

    void FlushPendingDone()
    {
        if (_pendingDone is { } p)
        {
            _w.Done(p.Token, (ushort)(p.Status | DoneMore), p.Cmd, p.Count);
            _pendingDone = null;
        }
    }

    void FinishRequest(byte token)
    {
        if (_pendingDone is { } p) _w.Done(p.Token, p.Status, p.Cmd, p.Count);
        else _w.Done(token, 0, 0, 0);
        _pendingDone = null;
        _w.Flush(_stream);
    }

    void TransactionManager(byte[] d)
    {
        var c = new ByteCursor(d);
        c.SkipAllHeaders();
        ushort type = c.U16();
        try
        {
            switch (type)
            {
                case 5:
                    {
                        byte iso = c.U8();
                        // PostgreSQL runs READ UNCOMMITTED as READ COMMITTED, so the dirty reads
                        // SQL Server allows never occur. Snapshot (5) becomes REPEATABLE READ,
                        // which PostgreSQL implements as a snapshot.
                        string level = iso switch { 1 => "READ UNCOMMITTED", 3 => "REPEATABLE READ", 4 => "SERIALIZABLE", 5 => "REPEATABLE READ", _ => "READ COMMITTED" };
                        Exec("BEGIN ISOLATION LEVEL " + level);
                        _inTx = true;
                        _txDescriptor = Interlocked.Increment(ref _txCounter);
                        _w.EnvChange(8, TdsWriter.BVarByte(BitConverter.GetBytes(_txDescriptor)), new byte[] { 0 });
                        break;
                    }
                case 7:
                case 8:
                    {
                        if (_inTx) Exec(type == 7 ? "COMMIT" : "ROLLBACK");
                        _inTx = false;
                        _w.EnvChange((byte)(type == 7 ? 9 : 10), new byte[] { 0 }, TdsWriter.BVarByte(BitConverter.GetBytes(_txDescriptor)));
                        break;
                    }
                case 9:
                    {
                        string name = c.BVarChar();
                        Exec("SAVEPOINT " + Translator.QuoteIdent(name));
                        break;
                    }
                default:
                    throw new NotSupportedException("transaction manager request " + type);
            }
        }
        catch (Exception e)
        {
            if (type == 7 || type == 8) { _inTx = false; try { Exec("ROLLBACK"); } catch { } }
            _inProc = false;
            WriteError(e);
        }
        FinishRequest(TokDone);
    }

    // ---------------------------------------------------------------- execution

    void RunProcedure(string procName, List<(string Name, TypeInfo Type, object? Value)> parameters)
    {
        string key = Translator.NormalizeProcName(procName);
        if (key == "sp_executesql")
        {
            string sql = parameters.Count > 0 ? parameters[0].Value as string ?? "" : "";
            var vars = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < parameters.Count; i++) vars[parameters[i].Name] = parameters[i].Value;
            _inProc = false;
            RunStatements(Translator.Translate(sql, _catalog, vars), false);
            return;
        }
        if (!_catalog.Procedures.TryGetValue(key, out var proc))
            throw new TranslateException($"Could not find stored procedure '{procName}'.");
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var tempTables = new List<string>();
        foreach (var p in parameters)
        {
            if (p.Type.Type == 0xF3)
            {
                var pdef = proc.Parameters.FirstOrDefault(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                string typeName = pdef.Type ?? p.Type.TvpTypeName ?? "";
                string table = Translator.QuoteIdent(p.Name.ToLowerInvariant());
                var rows = (List<object?[]>)p.Value!;
                LoadTvp(table, typeName, p.Type, rows);
                tempTables.Add(table);
                values[p.Name] = new TableRef(table);
            }
            else values[p.Name] = p.Value;
        }
        try
        {
            RunStatements(Translator.Translate(proc.Body, _catalog, values), true);
        }
        finally
        {
            foreach (var t in tempTables)
            {
                try { Exec("DROP TABLE IF EXISTS " + t); } catch { }
            }
        }
    }

    bool _pendingDoneFromThis;

    void LoadTvp(string table, string typeName, TypeInfo ti, List<object?[]> rows)
    {
        _catalog.TableTypes.TryGetValue(Translator.NormalizeProcName(typeName), out var cols);
        int n = ti.TvpColumns!.Count;
        var names = new List<string>();
        var defs = new List<string>();
        for (int i = 0; i < n; i++)
        {
            string name = cols != null && i < cols.Count ? cols[i].Name : (ti.TvpColumns[i].Name.Length > 0 ? ti.TvpColumns[i].Name : "c" + i);
            string type = cols != null && i < cols.Count ? cols[i].PgType : "text";
            names.Add(Translator.QuoteIdent(name.ToLowerInvariant()));
            defs.Add(Translator.QuoteIdent(name.ToLowerInvariant()) + " " + type);
        }
        Exec($"DROP TABLE IF EXISTS {table}; CREATE TEMP TABLE {table} ({string.Join(", ", defs)})");
        _usedTemp = true;
        if (rows.Count == 0) return;
        using var imp = _pg!.BeginTextImport($"COPY {table} ({string.Join(", ", names)}) FROM STDIN");
        foreach (var r in rows)
        {
            imp.Write(string.Join("\t", r.Select(CopyText)) + "\n");
        }
    }

    static string CopyText(object? v)
    {
        if (v == null) return "\\N";
        string s = v switch
        {
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff"),
            bool b => b ? "1" : "0",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => v.ToString() ?? ""
        };
        return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
    }

    void RunStatements(List<Stmt> stmts, bool inProc)
    {
        _inProc = inProc;
        foreach (var s in stmts)
        {
            if (_attention) return;
            RunStatement(s, inProc);
        }
    }

    void RunStatement(Stmt s, bool inProc)
    {
        if (s.IfObject != null || s.IfSql != null)
        {
            bool cond;
            if (s.IfObject != null)
            {
                using var cmd = new NpgsqlCommand("SELECT to_regclass(@n) IS NOT NULL", _pg);
                cmd.Parameters.AddWithValue("n", s.IfObject);
                bool exists = (bool)cmd.ExecuteScalar()!;
                cond = s.IfObjectWantNull ? !exists : exists;
            }
            else
            {
                using var cmd = new NpgsqlCommand(s.IfSql, _pg);
                cond = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            if (cond && s.Inner != null) foreach (var x in s.Inner) RunStatement(x, inProc);
            return;
        }
        if (s.Sql == null) return;
        if (s.UsesTemp) _usedTemp = true;
        if (s.Discard)
        {
            using var dc = new NpgsqlCommand(s.Sql, _pg);
            dc.CommandTimeout = 0;
            _current = dc;
            try { dc.ExecuteNonQuery(); } finally { _current = null; }
            FlushPendingDone();
            _pendingDone = ((ushort)0, (ushort)0, 0L, inProc ? TokDoneInProc : TokDone);
            return;
        }
        using (var cmd = new NpgsqlCommand(s.Sql, _pg))
        {
            cmd.CommandTimeout = 0;
            _current = cmd;
            try
            {
                using var r = cmd.ExecuteReader();
                do
                {
                    if (r.FieldCount > 0)
                    {
                        var rs = ReadResult(r, s.Names);
                        FlushPendingDone();
                        WriteResult(rs);
                        _pendingDone = (DoneCount, 0xC1, rs.Rows.Count, inProc ? TokDoneInProc : TokDone);
                        _pendingDoneFromThis = true;
                    }
                } while (r.NextResult());
                bool hadResult = false;
                r.Close();
                if (_pendingDoneFromThis) hadResult = true;
                _pendingDoneFromThis = false;
                if (!hadResult)
                {
                    FlushPendingDone();
                    long count = r.RecordsAffected;
                    _pendingDone = s.CurCmd != 0 && count >= 0
                        ? (DoneCount, s.CurCmd, count, inProc ? TokDoneInProc : TokDone)
                        : ((ushort)0, (ushort)0, 0L, inProc ? TokDoneInProc : TokDone);
                }
            }
            finally { _current = null; }
        }
    }

    // ---------------------------------------------------------------- results

    enum Kind { Int, BigInt, Bit, Float, Decimal, Date, DateTime, Text }

    sealed class Column
    {
        public string Name = "";
        public Kind Kind;
        public byte Precision = 38, Scale;
        public bool Max;
    }

    sealed class Result
    {
        public List<Column> Columns = new();
        public List<object?[]> Rows = new();
    }

    Result ReadResult(NpgsqlDataReader r, IReadOnlyDictionary<string, string> names)
    {
        var res = new Result();
        int n = r.FieldCount;
        int?[] typmodScale = new int?[n];
        for (int i = 0; i < n; i++)
        {
            var col = new Column();
            string pgName = r.GetName(i);
            col.Name = pgName == "?column?" ? "" : names.TryGetValue(pgName, out var orig) ? orig : _catalog.Spelling(pgName);
            var ft = r.GetFieldType(i);
            string dtn = r.GetDataTypeName(i);
            // Both smallint and boolean columns are sent as bit, so a smallint 5 reaches the
            // client as 1, where SQL Server would send a smallint.
            if (ft == typeof(short) || ft == typeof(bool)) col.Kind = Kind.Bit;
            else if (ft == typeof(int)) col.Kind = Kind.Int;
            else if (ft == typeof(long)) col.Kind = Kind.BigInt;
            else if (ft == typeof(double) || ft == typeof(float)) col.Kind = Kind.Float;
            else if (ft == typeof(decimal))
            {
                col.Kind = Kind.Decimal;
                var m = System.Text.RegularExpressions.Regex.Match(dtn, @"\((\d+),\s*(\d+)\)");
                if (m.Success) typmodScale[i] = int.Parse(m.Groups[2].Value);
            }
            else if (ft == typeof(DateTime) || ft == typeof(DateOnly)) col.Kind = dtn.StartsWith("date") && (_tdsVersion >= 0x730A0003) ? Kind.Date : Kind.DateTime;
            else col.Kind = Kind.Text;
            res.Columns.Add(col);
        }
        while (r.Read())
        {
            var row = new object?[n];
            for (int i = 0; i < n; i++)
            {
                if (r.IsDBNull(i)) continue;
                object v;
                try { v = r.GetValue(i); }
                catch (InvalidCastException) { v = (decimal)Math.Round(r.GetFieldValue<double>(i), 10); }
                catch (OverflowException) { v = (decimal)Math.Round(r.GetFieldValue<double>(i), 10); }
                if (v is DateOnly d0) v = d0.ToDateTime(TimeOnly.MinValue);
                row[i] = v;
            }
            res.Rows.Add(row);
        }
        for (int i = 0; i < n; i++)
        {
            var col = res.Columns[i];
            if (col.Kind == Kind.Decimal)
            {
                int scale = typmodScale[i] ?? 0;
                if (typmodScale[i] == null)
                    foreach (var row in res.Rows)
                        if (row[i] is decimal dv) scale = Math.Max(scale, (decimal.GetBits(dv)[3] >> 16) & 0xFF);
                // Precision always stays 38, unlike SQL Server, which reports the declared
                // precision. Scale is the declared one, or, with no declaration, the largest among
                // the returned values, capped at 28.
                col.Scale = (byte)Math.Min(scale, 28);
            }
            else if (col.Kind == Kind.Text)
            {
                foreach (var row in res.Rows)
                {
                    if (row[i] == null) continue;
                    var s = row[i] is string str ? str : Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    row[i] = s;
                    // Every other PostgreSQL type, such as uuid or bytea, is sent as nvarchar:
                    // 4000 characters, or max when any value is longer. SQL Server would send
                    // uniqueidentifier or varbinary for those.
                    if (s.Length > 4000) col.Max = true;
                }
            }
        }
        return res;
    }

    void WriteResult(Result rs)
    {
        _w.U8(0x81);
        _w.U16(rs.Columns.Count);
        foreach (var c in rs.Columns)
        {
            _w.U32(0);
            _w.U16(0x0009);
            switch (c.Kind)
            {
                case Kind.Int: _w.U8(0x26); _w.U8(4); break;
                case Kind.BigInt: _w.U8(0x26); _w.U8(8); break;
                case Kind.Bit: _w.U8(0x68); _w.U8(1); break;
                case Kind.Float: _w.U8(0x6D); _w.U8(8); break;
                case Kind.Decimal: _w.U8(0x6A); _w.U8(17); _w.U8(c.Precision); _w.U8(c.Scale); break;
                case Kind.Date: _w.U8(0x28); break;
                case Kind.DateTime: _w.U8(0x6F); _w.U8(8); break;
                case Kind.Text: _w.U8(0xE7); _w.U16(c.Max ? 0xFFFF : 8000); _w.Bytes(TdsWriter.Collation); break;
            }
            _w.BVarChar(c.Name.Length > 128 ? c.Name.Substring(0, 128) : c.Name);
        }
        foreach (var row in rs.Rows)
        {
            _w.U8(0xD1);
            for (int i = 0; i < rs.Columns.Count; i++) WriteValue(rs.Columns[i], row[i]);
        }
    }

    void WriteValue(Column c, object? v)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        switch (c.Kind)
        {
            case Kind.Int:
                if (v == null) { _w.U8(0); return; }
                _w.U8(4); _w.I32(Convert.ToInt32(v, inv)); return;
            case Kind.BigInt:
                if (v == null) { _w.U8(0); return; }
                _w.U8(8); _w.I64(Convert.ToInt64(v, inv)); return;
            case Kind.Bit:
                if (v == null) { _w.U8(0); return; }
                _w.U8(1); _w.U8((byte)(v is bool b ? (b ? 1 : 0) : Convert.ToInt32(v, inv) != 0 ? 1 : 0)); return;
            case Kind.Float:
                if (v == null) { _w.U8(0); return; }
                _w.U8(8); _w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v, inv))); return;
            case Kind.Decimal:
                {
                    if (v == null) { _w.U8(0); return; }
                    decimal d = Convert.ToDecimal(v, inv);
                    var bits = decimal.GetBits(d);
                    int sc = (bits[3] >> 16) & 0xFF;
                    var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                    if (sc < c.Scale) mag *= BigInteger.Pow(10, c.Scale - sc);
                    else if (sc > c.Scale)
                    {
                        var div = BigInteger.Pow(10, sc - c.Scale);
                        var q = BigInteger.DivRem(mag, div, out var rem);
                        if (rem * 2 >= div) q += 1;
                        mag = q;
                    }
                    var mb = mag.ToByteArray();
                    var buf = new byte[16];
                    Array.Copy(mb, buf, Math.Min(16, mb.Length));
                    _w.U8(17); _w.U8((byte)(d < 0 ? 0 : 1)); _w.Bytes(buf);
                    return;
                }
            case Kind.Date:
                {
                    if (v == null) { _w.U8(0); return; }
                    int days = (int)(((DateTime)v).Date - DateTime.MinValue).TotalDays;
                    _w.U8(3); _w.U8((byte)days); _w.U8((byte)(days >> 8)); _w.U8((byte)(days >> 16));
                    return;
                }
            case Kind.DateTime:
                {
                    if (v == null) { _w.U8(0); return; }
                    var dt = (DateTime)v;
                    int days = (int)(dt.Date - new DateTime(1900, 1, 1)).TotalDays;
                    long t = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / 10_000_000);
                    if (t >= 300L * 86400) { days++; t -= 300L * 86400; }
                    _w.U8(8); _w.I32(days); _w.U32((uint)t);
                    return;
                }
            default:
                {
                    string? s = (string?)v;
                    if (!c.Max)
                    {
                        if (s == null) { _w.U16(0xFFFF); return; }
                        _w.U16(s.Length * 2); _w.Bytes(Encoding.Unicode.GetBytes(s));
                        return;
                    }
                    if (s == null) { _w.I64(-1); return; }
                    var bytes = Encoding.Unicode.GetBytes(s);
                    _w.I64(bytes.Length);
                    if (bytes.Length > 0) { _w.U32((uint)bytes.Length); _w.Bytes(bytes); }
                    _w.U32(0);
                    return;
                }
        }
    }
}

sealed record TableRef(string Name);
