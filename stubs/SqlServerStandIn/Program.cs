// Stands in for the production SQL Server: a TDS 7.4 server (no TLS) on 127.0.0.1 that runs the T-SQL
// NorvoRo sends on PostgreSQL 15, one PostgreSQL session per TDS connection.
// Usage: SqlServerStandIn --port 14330 --pg "<Npgsql connection string>" --schema file.sql [--schema ...]
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        int port = 14330;
        string? pg = null;
        var schemas = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--pg": pg = args[i + 1]; break;
                case "--schema": schemas.Add(args[i + 1]); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        if (pg == null) { Console.Error.WriteLine("--pg is required"); return 2; }
        pg = new NpgsqlConnectionStringBuilder(pg) { Pooling = false }.ConnectionString;

        var catalog = new Catalog();
        using (var conn = new NpgsqlConnection(pg))
        {
            conn.Open();
            Setup(conn);
            foreach (var file in schemas) LoadSchema(conn, catalog, file);
        }

        // Only the loopback address is bound, so unlike SQL Server no other machine can connect,
        // and the default port is 14330 rather than SQL Server's 1433.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SqlServerStandIn listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var session = new Session(client, catalog, pg);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }

    /// <summary>Helpers in PostgreSQL that make T-SQL's operators and functions work: '+' on strings,
    /// comparisons of character values with numbers, IDENT_CURRENT, ROUND on float.</summary>
    static void Setup(NpgsqlConnection conn)
    {
        var sql = new System.Text.StringBuilder();
        sql.Append(@"
CREATE OR REPLACE FUNCTION ident_current(t text) RETURNS numeric LANGUAGE plpgsql AS $f$
DECLARE seq text; v numeric;
BEGIN
  SELECT pg_get_serial_sequence(a.attrelid::regclass::text, a.attname) INTO seq
    FROM pg_attribute a WHERE a.attrelid = to_regclass(lower(t)) AND a.attidentity <> '' LIMIT 1;
  IF seq IS NULL THEN RETURN NULL; END IF;
  EXECUTE 'SELECT last_value FROM ' || seq INTO v;
  RETURN v;
END $f$;
CREATE OR REPLACE FUNCTION round(double precision, integer) RETURNS double precision LANGUAGE sql IMMUTABLE AS 'SELECT round($1::numeric, $2)::double precision';
DO $d$ BEGIN
IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
  CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
END IF;
END $d$;
");
        var ops = new[] { ("=", "eq"), ("<>", "ne"), ("<", "lt"), (">", "gt"), ("<=", "le"), (">=", "ge") };
        foreach (var num in new[] { "integer", "bigint", "numeric" })
        {
            foreach (var (op, nm) in ops)
            {
                string f1 = $"tds_{nm}_text_{num}", f2 = $"tds_{nm}_{num}_text";
                // A string compared with a number is cast to numeric here, so '1.5' = 1 simply
                // gives false, whereas SQL Server converts the string to the int's type and fails
                // with a conversion error.
                sql.Append($@"
CREATE OR REPLACE FUNCTION {f1}(text, {num}) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT CAST($1 AS numeric) {op} $2';
CREATE OR REPLACE FUNCTION {f2}({num}, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 {op} CAST($2 AS numeric)';
DO $d$ BEGIN
IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '{op}' AND oprleft = 'text'::regtype AND oprright = '{num}'::regtype) THEN
  CREATE OPERATOR {op} (LEFTARG = text, RIGHTARG = {num}, FUNCTION = {f1});
END IF;
IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '{op}' AND oprleft = '{num}'::regtype AND oprright = 'text'::regtype) THEN
  CREATE OPERATOR {op} (LEFTARG = {num}, RIGHTARG = text, FUNCTION = {f2});
END IF;
END $d$;");
            }
        }
        using var cmd = new NpgsqlCommand(sql.ToString(), conn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Registers the file's table types and procedures, and creates its tables when the
    /// first table it creates does not exist yet.</summary>
    static void LoadSchema(NpgsqlConnection conn, Catalog catalog, string file)
    {
        string text = File.ReadAllText(file);
        var batches = Regex.Split(text, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var stmts = new List<Stmt>();
        string? firstTable = null;
        foreach (var b in batches)
        {
            var toks = Translator.Tokenize(b);
            foreach (var st in Translator.SplitStatements(toks))
                if (firstTable == null && st.Count > 2 && st[0].Is("CREATE") && st[1].Is("TABLE"))
                    firstTable = st[2].T;
            stmts.AddRange(Translator.Translate(toks, catalog, null));
        }
        bool missing = true;
        if (firstTable != null)
        {
            using var chk = new NpgsqlCommand("SELECT to_regclass(@n) IS NULL", conn);
            chk.Parameters.AddWithValue("n", firstTable.ToLowerInvariant());
            missing = (bool)chk.ExecuteScalar()!;
        }
        else missing = false;
        Console.WriteLine($"schema {file}: {catalog.Procedures.Count} procedures, {catalog.TableTypes.Count} table types known; tables {(missing ? "created" : "already there")}");
        if (!missing) return;
        using var tx = conn.BeginTransaction();
        foreach (var s in stmts)
        {
            if (s.Sql == null) continue;
            using var cmd = new NpgsqlCommand(s.Sql, conn, tx);
            try { cmd.ExecuteNonQuery(); }
            catch (PostgresException e) { throw new Exception($"{file}: {e.MessageText} in: {s.Sql}", e); }
        }
        tx.Commit();
    }
}
