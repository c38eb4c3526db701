// Stands in for the production SQL Server: rewrites the T-SQL that NorvoRo sends (and the schema DDL)
// into PostgreSQL statements. It covers the constructs the program uses, no more.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

enum TK { Word, QIdent, Str, Num, Op, Raw }

sealed class Tok
{
    public TK K;
    public string T;
    public Tok(TK k, string t) { K = k; T = t; }
    public bool Is(string word) => K == TK.Word && string.Equals(T, word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => K == TK.Op && T == op;
    public override string ToString() => T;
}

sealed class TranslateException : Exception
{
    public TranslateException(string m) : base(m) { }
}

/// <summary>One statement ready to run on PostgreSQL.</summary>
sealed class Stmt
{
    public string? Sql;
    public ushort CurCmd;
    public bool UsesTemp;
    public bool Discard;
    public string? IfObject;
    public bool IfObjectWantNull;
    public string? IfSql;
    public List<Stmt>? Inner;
    public IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>();
}

sealed class Proc
{
    public List<(string Name, string? Type)> Parameters = new();
    public List<Tok> Body = new();
}

/// <summary>What the schema files declared: spellings of names, table types, procedures.</summary>
sealed class Catalog
{
    public readonly ConcurrentDictionary<string, string> Spellings = new();
    public readonly ConcurrentDictionary<string, Proc> Procedures = new();
    public readonly ConcurrentDictionary<string, List<(string Name, string PgType)>> TableTypes = new();
    public string Spelling(string lower) => Spellings.TryGetValue(lower, out var s) ? s : lower;
}

static class Translator
{
    static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
    { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "IF", "EXEC", "EXECUTE", "DECLARE", "TRUNCATE", "ALTER", "SET", "WITH", "BEGIN", "COMMIT", "ROLLBACK", "MERGE", "RETURN", "PRINT" };

    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "BY", "HAVING", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON",
        "AND", "OR", "NOT", "AS", "UNION", "ALL", "EXCEPT", "INTERSECT", "INTO", "VALUES", "SET", "WHEN", "THEN", "ELSE", "END", "CASE",
        "OFFSET", "FETCH", "FOR", "WITH", "IS", "NULL", "IN", "EXISTS", "LIKE", "BETWEEN", "DISTINCT", "TOP", "OPTION", "APPLY", "USING", "LIMIT"
    };

    // ---------------------------------------------------------------- tokens

    public static List<Tok> Tokenize(string s)
    {
        var r = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? n : e + 2;
                continue;
            }
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                var sb = new StringBuilder("'");
                i++;
                while (i < n)
                {
                    if (s[i] == '\'')
                    {
                        if (i + 1 < n && s[i + 1] == '\'') { sb.Append("''"); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(s[i++]);
                }
                sb.Append('\'');
                r.Add(new Tok(TK.Str, sb.ToString()));
                continue;
            }
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                i++;
                while (i < n)
                {
                    if (s[i] == close)
                    {
                        if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(s[i++]);
                }
                r.Add(new Tok(TK.QIdent, sb.ToString()));
                continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                int st = i;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '@' || s[i] == '$')) i++;
                r.Add(new Tok(TK.Word, s.Substring(st, i - st)));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                int st = i;
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+'))
                {
                    i += 2;
                    while (i < n && char.IsDigit(s[i])) i++;
                }
                r.Add(new Tok(TK.Num, s.Substring(st, i - st)));
                continue;
            }
            if (i + 1 < n)
            {
                string two = s.Substring(i, 2);
                if (two is "<>" or "!=" or ">=" or "<=" or "::" or "||" or "!<" or "!>")
                {
                    r.Add(new Tok(TK.Op, two));
                    i += 2;
                    continue;
                }
            }
            r.Add(new Tok(TK.Op, c.ToString()));
            i++;
        }
        return r;
    }

    public static string QuoteIdent(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    static string Emit(List<Tok> toks)
    {
        var sb = new StringBuilder();
        Tok? prev = null;
        foreach (var t in toks)
        {
            string text = t.K switch
            {
                TK.QIdent => QuoteIdent(t.T.ToLowerInvariant()),
                TK.Word when t.T.StartsWith("#") => QuoteIdent(t.T.ToLowerInvariant()),
                _ => t.T
            };
            if (prev != null && !(t.IsOp(".") || prev.IsOp(".") || t.IsOp(",") || t.IsOp(")") || prev.IsOp("(") || t.IsOp("::") || prev.IsOp("::"))) sb.Append(' ');
            sb.Append(text);
            prev = t;
        }
        return sb.ToString();
    }

    public static string NormalizeProcName(string name)
    {
        var parts = name.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).ToList();
        return parts[^1].ToLowerInvariant();
    }

    static int Close(List<Tok> t, int open)
    {
        int d = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].IsOp("(")) d++;
            else if (t[i].IsOp(")")) { d--; if (d == 0) return i; }
        }
        throw new TranslateException("Incorrect syntax: unbalanced parentheses.");
    }

    static List<List<Tok>> SplitTop(List<Tok> t, int from, int to, string op = ",")
    {
        var r = new List<List<Tok>>();
        var cur = new List<Tok>();
        int d = 0;
        for (int i = from; i < to; i++)
        {
            if (t[i].IsOp("(")) d++;
            else if (t[i].IsOp(")")) d--;
            if (d == 0 && t[i].IsOp(op)) { r.Add(cur); cur = new List<Tok>(); continue; }
            cur.Add(t[i]);
        }
        r.Add(cur);
        return r;
    }

    // ---------------------------------------------------------------- statements

    /// <summary>Splits a batch into statements: at ';' and where a new statement keyword starts.</summary>
    public static List<List<Tok>> SplitStatements(List<Tok> t)
    {
        var r = new List<List<Tok>>();
        var cur = new List<Tok>();
        int d = 0;
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (cur.Count > 0 && (cur[0].Is("CREATE")) && cur.Count >= 2 && (cur[1].Is("PROCEDURE") || cur[1].Is("PROC")))
            {
                cur.Add(k);
                continue;
            }
            if (k.IsOp("(")) d++;
            else if (k.IsOp(")")) d--;
            if (d == 0 && k.IsOp(";"))
            {
                if (cur.Count > 0) r.Add(cur);
                cur = new List<Tok>();
                continue;
            }
            if (d == 0 && cur.Count > 0 && k.K == TK.Word && StatementStarts.Contains(k.T) && StartsNew(cur, k, t, i))
            {
                r.Add(cur);
                cur = new List<Tok>();
            }
            cur.Add(k);
        }
        if (cur.Count > 0) r.Add(cur);
        // IF <condition> <statement>: the statement belongs to the IF
        var merged = new List<List<Tok>>();
        for (int i = 0; i < r.Count; i++)
        {
            if (r[i][0].Is("IF") && i + 1 < r.Count)
            {
                var s = new List<Tok>(r[i]);
                if (r[i + 1][0].Is("BEGIN") && !(r[i + 1].Count > 1 && (r[i + 1][1].Is("TRAN") || r[i + 1][1].Is("TRANSACTION"))))
                {
                    int j = i + 1;
                    int depth = 0;
                    for (; j < r.Count; j++)
                    {
                        foreach (var tok in r[j]) { if (tok.Is("BEGIN") || tok.Is("CASE")) depth++; else if (tok.Is("END")) depth--; }
                        s.AddRange(r[j]);
                        s.Add(new Tok(TK.Op, ";"));
                        if (depth <= 0) break;
                    }
                    merged.Add(s);
                    i = j;
                }
                else
                {
                    s.AddRange(r[i + 1]);
                    merged.Add(s);
                    i++;
                }
            }
            else merged.Add(r[i]);
        }
        return merged;
    }

    static bool StartsNew(List<Tok> cur, Tok k, List<Tok> all, int i)
    {
        var first = cur[0];
        var prev = cur[^1];
        if (first.Is("IF"))
        {
            // the condition ends where a statement starts, except inside EXISTS(...) which is parenthesised
            return true;
        }
        if (k.Is("SELECT"))
        {
            if (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")) return false;
            if (first.Is("INSERT") && !cur.Any(x => x.Is("SELECT") || x.Is("VALUES"))) return false;
            if (first.Is("WITH") && prev.IsOp(")")) return false;
            if (first.Is("DECLARE") || first.Is("CREATE") && cur.Any(x => x.Is("VIEW"))) return prev.IsOp(";");
            return true;
        }
        if (k.Is("SET")) return !(first.Is("UPDATE") || first.Is("MERGE")) && !prev.Is("UPDATE");
        if (k.Is("UPDATE") || k.Is("DELETE")) return !(prev.Is("ON") || first.Is("MERGE") || prev.Is("THEN") || prev.Is("FOR"));
        if (k.Is("WITH")) return false;
        if (k.Is("INSERT")) return !(first.Is("MERGE") || prev.Is("THEN"));
        if (k.Is("EXEC") || k.Is("EXECUTE")) return !(first.Is("INSERT") && prev.IsOp(")"));
        return true;
    }

    public static List<Stmt> Translate(string tsql, Catalog cat, IDictionary<string, object?>? vars) =>
        Translate(Tokenize(tsql), cat, vars);

    public static List<Stmt> Translate(List<Tok> toks, Catalog cat, IDictionary<string, object?>? vars)
    {
        var names = CollectNames(toks);
        var res = new List<Stmt>();
        foreach (var st in SplitStatements(toks))
        {
            var s = TranslateStatement(st, cat, vars, names);
            if (s != null) res.Add(s);
        }
        return res;
    }

    static Dictionary<string, string> CollectNames(List<Tok> toks)
    {
        var names = new Dictionary<string, string>();
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            if (t.K != TK.Word && t.K != TK.QIdent) continue;
            if (t.K == TK.Word && (t.T.StartsWith("@") || t.T.StartsWith("#"))) continue;
            string lower = t.T.ToLowerInvariant();
            bool alias = i > 0 && toks[i - 1].Is("AS");
            if (alias || !names.ContainsKey(lower)) names[lower] = t.T;
        }
        return names;
    }

    static Stmt? TranslateStatement(List<Tok> st, Catalog cat, IDictionary<string, object?>? vars, Dictionary<string, string> names)
    {
        // dbo. prefixes and table hints
        var t = new List<Tok>();
        for (int i = 0; i < st.Count; i++)
        {
            if ((st[i].Is("dbo") || st[i].K == TK.QIdent && st[i].T.Equals("dbo", StringComparison.OrdinalIgnoreCase)) && i + 1 < st.Count && st[i + 1].IsOp(".")) { i++; continue; }
            if (st[i].Is("WITH") && i + 2 < st.Count && st[i + 1].IsOp("(") && (st[i + 2].Is("NOLOCK") || st[i + 2].Is("ROWLOCK") || st[i + 2].Is("UPDLOCK") || st[i + 2].Is("HOLDLOCK") || st[i + 2].Is("READPAST") || st[i + 2].Is("TABLOCK") || st[i + 2].Is("TABLOCKX") || st[i + 2].Is("XLOCK")))
            {
                i = Close(st, i + 1);
                continue;
            }
            t.Add(st[i]);
        }
        if (t.Count == 0) return null;
        var s = new Stmt { Names = names };
        var first = t[0];

        if (first.Is("IF")) return TranslateIf(t, cat, vars, names);
        if (first.Is("BEGIN") && t.Count > 1 && (t[1].Is("TRAN") || t[1].Is("TRANSACTION"))) { s.Sql = "BEGIN"; return s; }
        if (first.Is("COMMIT")) { s.Sql = "COMMIT"; return s; }
        if (first.Is("ROLLBACK")) { s.Sql = "ROLLBACK"; return s; }
        if (first.Is("BEGIN") || first.Is("END")) return null;
        // PRINT sends no message here, and RETURN does not end the batch, so the statements after
        // it still run. SQL Server sends PRINT text as an info message and stops the batch at
        // RETURN.
        if (first.Is("PRINT") || first.Is("RETURN")) return null;
        if (first.Is("SET"))
        {
            if (t.Count >= 3 && t[1].Is("LOCK_TIMEOUT")) { s.Sql = "SET lock_timeout = " + Math.Max(0, int.Parse(t[^1].T == "-" ? "0" : t[^1].T.TrimStart('-'))); if (t.Any(x => x.IsOp("-"))) s.Sql = "SET lock_timeout = 0"; return s; }
            // Every SET option other than LOCK_TIMEOUT, such as NOCOUNT or XACT_ABORT, yields no
            // statement and has no effect. SQL Server applies these options to the session.
            return null;
        }
        if (first.Is("EXEC") || first.Is("EXECUTE"))
        {
            string proc = t.Count > 1 ? t[1].T : "";
            if (proc.Equals("sp_getapplock", StringComparison.OrdinalIgnoreCase))
            {
                string res = ExecArg(t, "@Resource") ?? "''";
                string? timeout = ExecArg(t, "@LockTimeout");
                // The lock is taken with pg_advisory_xact_lock, so it lasts until the PostgreSQL
                // transaction ends. @LockMode and @LockOwner are never read. SQL Server honours
                // both, and a session-owned applock there outlives the transaction.
                s.Sql = (timeout != null && !timeout.StartsWith("-") ? $"SET LOCAL lock_timeout = {timeout}; " : "") + $"SELECT pg_advisory_xact_lock(hashtext({res}))";
                s.Discard = true;
                return s;
            }
            // sp_releaseapplock does nothing here, and the advisory lock stays until the
            // transaction commits or rolls back. SQL Server frees the applock at once.
            if (proc.Equals("sp_releaseapplock", StringComparison.OrdinalIgnoreCase)) return null;
            throw new TranslateException("EXEC of " + proc + " is not supported by the stand-in.");
        }
        if (first.Is("CREATE"))
        {
            int k = 1;
            if (t.Count > k && t[k].Is("UNIQUE")) k++;
            if (t.Count > k && (t[k].Is("CLUSTERED") || t[k].Is("NONCLUSTERED"))) k++;
            if (t.Count > k && t[k].Is("INDEX"))
            {
                int on = t.FindIndex(x => x.Is("ON"));
                var idx = new List<Tok> { new(TK.Raw, "CREATE") };
                if (t[1].Is("UNIQUE")) idx.Add(new Tok(TK.Raw, "UNIQUE"));
                idx.Add(new Tok(TK.Raw, "INDEX"));
                // Copying starts at ON, so the index name is dropped along with any WITH options,
                // and PostgreSQL picks a name itself. SQL Server keeps the name given in the
                // statement.
                idx.AddRange(t.Skip(on).TakeWhile(x => !x.Is("WITH")));
                s.UsesTemp = idx.Any(x => x.K == TK.Word && x.T.StartsWith("#"));
                s.Sql = Emit(idx);
                return s;
            }
            if (t[1].Is("TABLE")) return CreateTable(t, cat, s);
            if (t[1].Is("TYPE")) { RegisterType(t, cat); return null; }
            if (t[1].Is("PROCEDURE") || t[1].Is("PROC")) { RegisterProc(t, cat); return null; }
        }
        if (first.Is("DROP") && t.Count > 2 && t[1].Is("TABLE"))
        {
            s.UsesTemp = t[2].T.StartsWith("#");
            // IF EXISTS is always added, so dropping a table that does not exist succeeds here. A
            // plain DROP TABLE in SQL Server fails in that case.
            s.Sql = "DROP TABLE IF EXISTS " + Emit(t.Skip(2).ToList());
            return s;
        }
        if (first.Is("ALTER")) { s.Sql = Emit(Expr(t, vars, s)); return s; }

        // DML
        if (first.Is("INSERT")) s.CurCmd = 0xC3;
        else if (first.Is("UPDATE")) s.CurCmd = 0xC5;
        else if (first.Is("DELETE")) s.CurCmd = 0xC4;
        else if (first.Is("SELECT") || first.Is("WITH")) s.CurCmd = 0xC1;
        else if (first.Is("TRUNCATE")) s.CurCmd = 0;
        else throw new TranslateException($"Incorrect syntax near '{first.T}' (not supported by the stand-in).");

        if (first.Is("INSERT") && t.Count > 1 && !t[1].Is("INTO")) t.Insert(1, new Tok(TK.Raw, "INTO"));
        if (first.Is("DELETE") && t.Count > 1 && !t[1].Is("FROM")) t = DeleteFrom(t);
        t = Expr(t, vars, s);
        t = Top(t);
        if (first.Is("UPDATE")) t = UpdateFrom(t);
        if (first.Is("SELECT"))
        {
            int d = 0;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) d++;
                else if (t[i].IsOp(")")) d--;
                else if (d == 0 && t[i].Is("INTO") && i + 1 < t.Count && t[i + 1].K == TK.Word && t[i + 1].T.StartsWith("#"))
                {
                    t.Insert(i + 1, new Tok(TK.Raw, "TEMP TABLE"));
                    s.CurCmd = 0xC3;
                    break;
                }
            }
        }
        s.Sql = Emit(t);
        return s;
    }

    static string? ExecArg(List<Tok> t, string name)
    {
        for (int i = 0; i + 2 < t.Count; i++)
            if (t[i].Is(name) && t[i + 1].IsOp("="))
                return t[i + 2].IsOp("-") && i + 3 < t.Count ? "-" + t[i + 3].T : t[i + 2].T;
        return null;
    }

    static Stmt? TranslateIf(List<Tok> t, Catalog cat, IDictionary<string, object?>? vars, Dictionary<string, string> names)
    {
        // condition runs to the first statement keyword at depth 0
        int d = 0, end = t.Count;
        for (int i = 1; i < t.Count; i++)
        {
            if (t[i].IsOp("(")) d++;
            else if (t[i].IsOp(")")) d--;
            else if (d == 0 && t[i].K == TK.Word && StatementStarts.Contains(t[i].T) && !t[i].Is("SET")) { end = i; break; }
        }
        var cond = t.GetRange(1, end - 1);
        var body = t.GetRange(end, t.Count - end);
        if (body.Count > 0 && body[0].Is("BEGIN"))
        {
            body.RemoveAt(0);
            while (body.Count > 0 && body[^1].IsOp(";")) body.RemoveAt(body.Count - 1);
            if (body.Count > 0 && body[^1].Is("END")) body.RemoveAt(body.Count - 1);
        }
        var s = new Stmt { Names = names, Inner = new List<Stmt>() };
        foreach (var st in SplitStatements(body))
        {
            var x = TranslateStatement(st, cat, vars, names);
            if (x != null) s.Inner.Add(x);
        }
        // OBJECT_ID('name'[, 'U']) IS [NOT] NULL
        if (cond.Count >= 6 && cond[0].Is("OBJECT_ID") && cond[1].IsOp("(") && cond[2].K == TK.Str)
        {
            int c = Close(cond, 1);
            if (c + 2 < cond.Count + 1 && cond[c + 1].Is("IS"))
            {
                string name = cond[2].T.Trim('\'');
                if (name.StartsWith("tempdb..", StringComparison.OrdinalIgnoreCase)) name = name.Substring(8);
                if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) name = name.Substring(4);
                name = name.Trim('[', ']');
                s.IfObject = name.StartsWith("#") ? QuoteIdent(name.ToLowerInvariant()) : name.ToLowerInvariant();
                s.IfObjectWantNull = !cond[c + 2].Is("NOT");
                if (s.Inner.Any(x => x.UsesTemp)) s.UsesTemp = true;
                return s;
            }
        }
        var tmp = new Stmt();
        s.IfSql = "SELECT CASE WHEN " + Emit(Expr(cond, vars, tmp)) + " THEN 1 ELSE 0 END";
        return s;
    }

    // ---------------------------------------------------------------- DDL

    public static string MapType(List<Tok> type, bool inDdl)
    {
        if (type.Count == 0) return "text";
        string name = type[0].T.ToUpperInvariant();
        string args = type.Count > 1 ? Emit(type.Skip(1).ToList()) : "";
        bool max = type.Any(x => x.Is("MAX"));
        switch (name)
        {
            case "NVARCHAR": case "VARCHAR": case "SYSNAME":
                return max ? "text" : args.Length > 0 ? "varchar" + args : inDdl ? "varchar(1)" : "varchar";
            case "NCHAR": case "CHAR":
                return args.Length > 0 ? "char" + args : inDdl ? "char(1)" : "varchar";
            case "NTEXT": case "TEXT": case "XML": return "text";
            // timestamp(3) keeps any millisecond. SQL Server's datetime rounds to steps of 1/300
            // second, so a stored time can differ in its last digit.
            case "DATETIME": return "timestamp(3)";
            case "SMALLDATETIME": return "timestamp(0)";
            case "DATETIME2": return "timestamp" + args;
            case "DATE": return "date";
            case "TIME": return "time";
            // BIT becomes smallint, so a bit column here stores 2 as is, where SQL Server stores
            // 1.
            case "BIT": return "smallint";
            // TINYINT and SMALLINT both widen to integer, so a tinyint here accepts 300 or -1,
            // which SQL Server rejects.
            case "INT": case "INTEGER": case "SMALLINT": case "TINYINT": return "integer";
            case "BIGINT": return "bigint";
            case "DECIMAL": case "NUMERIC": return "numeric" + (args.Length > 0 ? args : "(18,0)");
            case "MONEY": return "numeric(19,4)";
            case "FLOAT": return "double precision";
            case "REAL": return "real";
            case "UNIQUEIDENTIFIER": return "uuid";
            case "VARBINARY": case "BINARY": case "IMAGE": return "bytea";
            default: throw new TranslateException("Type " + name + " is not supported by the stand-in.");
        }
    }

    static List<(string Name, string PgType, List<Tok> More)> ColumnDefs(List<Tok> t, int open, out List<List<Tok>> constraints)
    {
        int close = Close(t, open);
        var cols = new List<(string, string, List<Tok>)>();
        constraints = new List<List<Tok>>();
        foreach (var def in SplitTop(t, open + 1, close))
        {
            if (def.Count == 0) continue;
            if (def[0].Is("CONSTRAINT") || def[0].Is("PRIMARY") || def[0].Is("UNIQUE") || def[0].Is("INDEX") || def[0].Is("FOREIGN") || def[0].Is("CHECK"))
            {
                constraints.Add(def.Where(x => !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED")).ToList());
                continue;
            }
            var type = new List<Tok> { def[1] };
            int j = 2;
            if (def.Count > 2 && def[2].IsOp("("))
            {
                int c = Close(def, 2);
                type.AddRange(def.GetRange(2, c - 1));
                j = c + 1;
            }
            cols.Add((def[0].T, MapType(type, true), def.Skip(j).ToList()));
        }
        return cols;
    }

    static Stmt CreateTable(List<Tok> t, Catalog cat, Stmt s)
    {
        var nameTok = t[2];
        bool temp = nameTok.T.StartsWith("#");
        s.UsesTemp = temp;
        foreach (var x in t) if (x.K == TK.Word || x.K == TK.QIdent) cat.Spellings.TryAdd(x.T.ToLowerInvariant(), x.T);
        int open = t.FindIndex(x => x.IsOp("("));
        var cols = ColumnDefs(t, open, out var constraints);
        var parts = new List<string>();
        foreach (var c in cols)
        {
            var rest = new List<Tok>();
            for (int i = 0; i < c.More.Count; i++)
            {
                var x = c.More[i];
                if (x.Is("IDENTITY"))
                {
                    // The seed and increment inside IDENTITY(...) are skipped, so numbering always
                    // starts at 1 and steps by 1. Because the column is GENERATED BY DEFAULT, an
                    // INSERT may also give it an explicit value. SQL Server refuses that unless
                    // IDENTITY_INSERT is on.
                    rest.Add(new Tok(TK.Raw, "GENERATED BY DEFAULT AS IDENTITY"));
                    if (i + 1 < c.More.Count && c.More[i + 1].IsOp("(")) i = Close(c.More, i + 1);
                    continue;
                }
                if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED")) continue;
                rest.Add(x);
            }
            var tmp = new Stmt();
            parts.Add(QuoteIdent(c.Name.ToLowerInvariant()) + " " + c.PgType + (rest.Count > 0 ? " " + Emit(Expr(rest, null, tmp)) : ""));
        }
        foreach (var c in constraints) parts.Add(Emit(c));
        s.Sql = (temp ? "CREATE TEMP TABLE " : "CREATE TABLE ") + Emit(new List<Tok> { nameTok }) + " (" + string.Join(", ", parts) + ")";
        return s;
    }

    static void RegisterType(List<Tok> t, Catalog cat)
    {
        string name = t[2].T.ToLowerInvariant();
        int open = t.FindIndex(x => x.IsOp("("));
        var cols = ColumnDefs(t, open, out _);
        cat.TableTypes[name] = cols.Select(c => (c.Name, c.PgType)).ToList();
        foreach (var c in cols) cat.Spellings.TryAdd(c.Name.ToLowerInvariant(), c.Name);
    }

    static void RegisterProc(List<Tok> t, Catalog cat)
    {
        string name = t[2].T.ToLowerInvariant();
        int asIdx = -1, d = 0;
        for (int i = 3; i < t.Count; i++)
        {
            if (t[i].IsOp("(")) d++;
            else if (t[i].IsOp(")")) d--;
            else if (d == 0 && t[i].Is("AS")) { asIdx = i; break; }
        }
        if (asIdx < 0) throw new TranslateException("CREATE PROCEDURE without AS");
        var proc = new Proc();
        int from = 3, to = asIdx;
        if (from < to && t[from].IsOp("(")) { from++; to--; }
        foreach (var p in SplitTop(t, from, to))
        {
            if (p.Count == 0) continue;
            string? type = null;
            var rest = p.Skip(1).Where(x => !x.IsOp(".") && !x.Is("dbo") && !x.Is("READONLY")).ToList();
            if (rest.Count > 0) type = rest[0].T;
            proc.Parameters.Add((p[0].T, type));
        }
        var body = t.Skip(asIdx + 1).ToList();
        if (body.Count > 0 && body[0].Is("BEGIN"))
        {
            body.RemoveAt(0);
            while (body.Count > 0 && body[^1].IsOp(";")) body.RemoveAt(body.Count - 1);
            if (body.Count > 0 && body[^1].Is("END")) body.RemoveAt(body.Count - 1);
        }
        proc.Body = body;
        cat.Procedures[name] = proc;
        foreach (var x in body) if (x.K == TK.Word && !x.T.StartsWith("@")) cat.Spellings.TryAdd(x.T.ToLowerInvariant(), x.T);
    }

    // ---------------------------------------------------------------- DML rewrites

    static List<Tok> DeleteFrom(List<Tok> t)
    {
        // DELETE alias FROM table alias [JOIN ..] [WHERE ..]  /  DELETE table WHERE ..
        if (t.Count > 2 && t[2].Is("FROM"))
        {
            string alias = t[1].T;
            int where = IndexTop(t, 3, "WHERE");
            var from = t.GetRange(3, (where < 0 ? t.Count : where) - 3);
            FindAlias(from, alias, out string table);
            var r = new List<Tok> { new(TK.Raw, "DELETE FROM"), new(TK.Raw, table), new(TK.Raw, "AS __del USING") };
            r.AddRange(from);
            r.Add(new Tok(TK.Raw, $"WHERE __del.ctid = {alias}.ctid"));
            if (where >= 0) { r.Add(new Tok(TK.Raw, "AND (")); r.AddRange(t.Skip(where + 1)); r.Add(new Tok(TK.Op, ")")); }
            return r;
        }
        var x = new List<Tok>(t);
        x.Insert(1, new Tok(TK.Raw, "FROM"));
        return x;
    }

    static int IndexTop(List<Tok> t, int from, string word)
    {
        int d = 0;
        for (int i = from; i < t.Count; i++)
        {
            if (t[i].IsOp("(")) d++;
            else if (t[i].IsOp(")")) d--;
            else if (d == 0 && t[i].Is(word)) return i;
        }
        return -1;
    }

    /// <summary>Finds the table that a FROM clause names with this alias (or the table itself).</summary>
    static int FindAlias(List<Tok> from, string alias, out string table)
    {
        int d = 0;
        for (int i = 0; i < from.Count; i++)
        {
            if (from[i].IsOp("(")) d++;
            else if (from[i].IsOp(")")) d--;
            if (d != 0 || !(from[i].K == TK.Word || from[i].K == TK.QIdent)) continue;
            if (!from[i].T.Equals(alias, StringComparison.OrdinalIgnoreCase)) continue;
            int p = i - 1;
            if (p >= 0 && from[p].Is("AS")) p--;
            if (p >= 0 && (from[p].K == TK.Word || from[p].K == TK.QIdent) && !Keywords.Contains(from[p].T))
            {
                table = Emit(new List<Tok> { from[p] });
                return i;
            }
            if (p < 0 || from[p].Is("JOIN") || from[p].IsOp(","))
            {
                table = Emit(new List<Tok> { from[i] });
                return i;
            }
        }
        table = "";
        return -1;
    }

    static List<Tok> UpdateFrom(List<Tok> t)
    {
        int set = IndexTop(t, 1, "SET");
        if (set != 2) return t;
        int from = IndexTop(t, set + 1, "FROM");
        string target = t[1].T;
        var assigns = SplitTop(t, set + 1, from < 0 ? IndexOrEnd(t, set + 1, "WHERE") : from);
        var r = new List<Tok>();
        var sets = new List<Tok>();
        foreach (var a in assigns)
        {
            var x = new List<Tok>(a);
            if (x.Count > 2 && x[1].IsOp(".") && (x[0].K == TK.Word || x[0].K == TK.QIdent)) x.RemoveRange(0, 2);
            if (sets.Count > 0) sets.Add(new Tok(TK.Op, ","));
            sets.AddRange(x);
        }
        if (from < 0)
        {
            r.AddRange(t.Take(set + 1));
            r.AddRange(sets);
            int w = IndexTop(t, set + 1, "WHERE");
            if (w >= 0) r.AddRange(t.Skip(w));
            return r;
        }
        int where = IndexTop(t, from + 1, "WHERE");
        var fromToks = t.GetRange(from + 1, (where < 0 ? t.Count : where) - from - 1);
        int ai = FindAlias(fromToks, target, out string table);
        if (ai < 0)
        {
            r.AddRange(t.Take(set + 1));
            r.AddRange(sets);
            r.AddRange(t.Skip(from));
            return r;
        }
        r.Add(new Tok(TK.Raw, "UPDATE " + table + " AS __upd SET"));
        r.AddRange(sets);
        r.Add(new Tok(TK.Raw, "FROM"));
        r.AddRange(fromToks);
        r.Add(new Tok(TK.Raw, "WHERE __upd.ctid = " + Emit(new List<Tok> { t[1] }) + ".ctid"));
        if (where >= 0) { r.Add(new Tok(TK.Raw, "AND (")); r.AddRange(t.Skip(where + 1)); r.Add(new Tok(TK.Op, ")")); }
        return r;
    }

    static int IndexOrEnd(List<Tok> t, int from, string word)
    {
        int i = IndexTop(t, from, word);
        return i < 0 ? t.Count : i;
    }

    /// <summary>SELECT [DISTINCT] TOP n ... -> SELECT ... LIMIT n, at every nesting level.</summary>
    static List<Tok> Top(List<Tok> t)
    {
        var r = new List<Tok>(t);
        for (int i = 0; i < r.Count; i++)
        {
            if (!r[i].Is("SELECT")) continue;
            int k = i + 1;
            if (k < r.Count && (r[k].Is("DISTINCT") || r[k].Is("ALL"))) k++;
            if (k >= r.Count || !r[k].Is("TOP")) continue;
            List<Tok> n;
            int after;
            if (r[k + 1].IsOp("("))
            {
                int c = Close(r, k + 1);
                n = r.GetRange(k + 1, c - k);
                after = c + 1;
            }
            else { n = new List<Tok> { r[k + 1] }; after = k + 2; }
            if (after < r.Count && r[after].Is("PERCENT")) throw new TranslateException("TOP PERCENT is not supported by the stand-in.");
            r.RemoveRange(k, after - k);
            int d = 0, end = r.Count;
            for (int j = k; j < r.Count; j++)
            {
                if (r[j].IsOp("(")) d++;
                else if (r[j].IsOp(")")) { d--; if (d < 0) { end = j; break; } }
                else if (d == 0 && (r[j].Is("UNION") || r[j].Is("EXCEPT") || r[j].Is("INTERSECT") || r[j].IsOp(";"))) { end = j; break; }
            }
            var lim = new List<Tok> { new(TK.Raw, "LIMIT") };
            lim.AddRange(n);
            r.InsertRange(end, lim);
        }
        return r;
    }

    static Tok Raw(string s) => new(TK.Raw, s);

    /// <summary>Expression-level rewrites: functions, literals, variables, APPLY.</summary>
    static List<Tok> Expr(List<Tok> t, IDictionary<string, object?>? vars, Stmt s)
    {
        var r = new List<Tok>();
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.K == TK.Word && x.T.StartsWith("#")) s.UsesTemp = true;
            if (x.K == TK.Word && x.T.StartsWith("@@"))
            {
                if (x.Is("@@IDENTITY")) { r.Add(Raw("lastval()")); continue; }
                if (x.Is("@@ROWCOUNT")) throw new TranslateException("@@ROWCOUNT is not supported by the stand-in.");
            }
            if (x.K == TK.Word && x.T.StartsWith("@") && vars != null && vars.TryGetValue(x.T, out var v))
            {
                r.Add(Raw(v is TableRef tr ? tr.Name : Literal(v)));
                continue;
            }
            // SQL Server's usual collation (CI) makes LIKE case-insensitive
            if (x.Is("LIKE")) { r.Add(Raw("ILIKE")); continue; }
            if (x.Is("CROSS") && i + 1 < t.Count && t[i + 1].Is("APPLY")) { r.Add(Raw("CROSS JOIN LATERAL")); i++; continue; }
            if (x.Is("OUTER") && i + 1 < t.Count && t[i + 1].Is("APPLY"))
            {
                // OUTER APPLY (subquery) alias -> LEFT JOIN LATERAL (subquery) alias ON TRUE
                r.Add(Raw("LEFT JOIN LATERAL"));
                int open = i + 2;
                int c = Close(t, open);
                r.AddRange(Expr(t.GetRange(open, c - open + 1), vars, s));
                int j = c + 1;
                if (j < t.Count && t[j].Is("AS")) r.Add(t[j++]);
                if (j < t.Count) r.Add(t[j]);
                r.Add(Raw("ON TRUE"));
                i = j;
                continue;
            }
            if (x.K == TK.Word && i + 1 < t.Count && t[i + 1].IsOp("(") && (i == 0 || !t[i - 1].IsOp(".")))
            {
                int c = Close(t, i + 1);
                var args = SplitTop(t, i + 2, c);
                var rep = Function(x.T.ToUpperInvariant(), args, t, i, c, vars, s, out int consumedTo);
                if (rep != null)
                {
                    r.AddRange(rep);
                    i = consumedTo;
                    continue;
                }
            }
            r.Add(x);
        }
        return r;
    }

    static List<Tok> Join(IEnumerable<List<Tok>> parts, string sep)
    {
        var r = new List<Tok>();
        foreach (var p in parts)
        {
            if (r.Count > 0) r.Add(new Tok(TK.Op, sep));
            r.AddRange(p);
        }
        return r;
    }

    static List<Tok> Paren(List<Tok> inner)
    {
        var r = new List<Tok> { new(TK.Op, "(") };
        r.AddRange(inner);
        r.Add(new Tok(TK.Op, ")"));
        return r;
    }

    static List<Tok>? Function(string name, List<List<Tok>> rawArgs, List<Tok> t, int at, int close, IDictionary<string, object?>? vars, Stmt s, out int consumedTo)
    {
        consumedTo = close;
        List<Tok> A(int k) => Expr(rawArgs[k], vars, s);
        switch (name)
        {
            case "ISNULL":
                {
                    var r = new List<Tok> { Raw("COALESCE") };
                    // COALESCE takes its result type by precedence across all arguments. ISNULL in
                    // SQL Server takes the type of its first argument, so there a long replacement
                    // for a short varchar column gets truncated, but not here.
                    r.AddRange(Paren(Join(rawArgs.Select((_, k) => A(k)), ",")));
                    return r;
                }
            case "GETDATE":
            case "SYSDATETIME":
            case "CURRENT_TIMESTAMP":
                return new List<Tok> { Raw("clock_timestamp()::timestamp(3)") };
            case "GETUTCDATE":
                return new List<Tok> { Raw("(clock_timestamp() AT TIME ZONE 'UTC')::timestamp(3)") };
            case "SCOPE_IDENTITY":
                // lastval() returns the last sequence value drawn anywhere in the session,
                // including values drawn by triggers. SQL Server's SCOPE_IDENTITY is limited to
                // the current scope.
                return new List<Tok> { Raw("lastval()") };
            case "LEN":
                {
                    var r = new List<Tok> { Raw("length(rtrim(") };
                    r.AddRange(A(0));
                    r.Add(Raw("))"));
                    return r;
                }
            case "CHARINDEX":
                {
                    var r = new List<Tok> { Raw("strpos(") };
                    // Only the first two arguments are used, so a third start_location argument is
                    // ignored. The search always begins at the first character, while SQL Server
                    // begins at the given position.
                    r.AddRange(A(1)); r.Add(Raw(",")); r.AddRange(A(0)); r.Add(Raw(")"));
                    return r;
                }
            case "YEAR":
            case "MONTH":
            case "DAY":
                {
                    var r = new List<Tok> { Raw($"CAST(EXTRACT({name} FROM CAST(") };
                    r.AddRange(A(0));
                    r.Add(Raw("AS timestamp)) AS integer)"));
                    return r;
                }
            case "CAST":
                {
                    var inner = rawArgs[0];
                    int asI = -1, d = 0;
                    for (int k = 0; k < inner.Count; k++)
                    {
                        if (inner[k].IsOp("(")) d++;
                        else if (inner[k].IsOp(")")) d--;
                        else if (d == 0 && inner[k].Is("AS")) asI = k;
                    }
                    if (asI < 0) return null;
                    var r = new List<Tok> { Raw("CAST(") };
                    r.AddRange(Expr(inner.Take(asI).ToList(), vars, s));
                    r.Add(Raw("AS " + MapType(inner.Skip(asI + 1).ToList(), false) + ")"));
                    return r;
                }
            case "CONVERT":
                {
                    string type = MapType(rawArgs[0], false);
                    var val = A(1);
                    int style = rawArgs.Count > 2 ? int.Parse(rawArgs[2][0].T, CultureInfo.InvariantCulture) : -1;
                    if (type.StartsWith("varchar") && style >= 0)
                    {
                        string fmt = style switch
                        {
                            120 or 20 => "YYYY-MM-DD HH24:MI:SS",
                            121 or 21 or 126 => "YYYY-MM-DD HH24:MI:SS.MS",
                            23 => "YYYY-MM-DD",
                            112 => "YYYYMMDD",
                            111 => "YYYY/MM/DD",
                            108 or 8 => "HH24:MI:SS",
                            _ => throw new TranslateException("CONVERT style " + style + " is not supported by the stand-in.")
                        };
                        var m = System.Text.RegularExpressions.Regex.Match(type, @"\((\d+)\)");
                        var r = new List<Tok> { Raw(m.Success ? "left(to_char(CAST(" : "to_char(CAST(") };
                        r.AddRange(val);
                        r.Add(Raw($"AS timestamp), '{fmt}')" + (m.Success ? ", " + m.Groups[1].Value + ")" : "")));
                        return r;
                    }
                    var c = new List<Tok> { Raw("CAST(") };
                    c.AddRange(val);
                    c.Add(Raw("AS " + type + ")"));
                    return c;
                }
            case "DATEADD":
                {
                    string unit = DateUnit(rawArgs[0]);
                    var r = new List<Tok> { Raw("(CAST(") };
                    r.AddRange(A(2));
                    r.Add(Raw("AS timestamp) + ("));
                    r.AddRange(A(1));
                    r.Add(Raw($") * interval '1 {unit}')"));
                    return r;
                }
            case "DATEDIFF":
                {
                    string unit = DateUnit(rawArgs[0]);
                    var r = new List<Tok>();
                    if (unit == "day")
                    {
                        r.Add(Raw("(CAST(")); r.AddRange(A(2)); r.Add(Raw("AS date) - CAST(")); r.AddRange(A(1)); r.Add(Raw("AS date))"));
                    }
                    else if (unit == "month" || unit == "year")
                    {
                        string f(string e) => unit == "year" ? $"EXTRACT(YEAR FROM {e})" : $"(EXTRACT(YEAR FROM {e}) * 12 + EXTRACT(MONTH FROM {e}))";
                        string b = "CAST(" + Emit(A(2)) + " AS timestamp)", a = "CAST(" + Emit(A(1)) + " AS timestamp)";
                        r.Add(Raw($"CAST({f(b)} - {f(a)} AS integer)"));
                    }
                    else
                    {
                        // For hour, minute and second this counts whole elapsed units, while SQL
                        // Server counts boundaries crossed. From 10:59 to 11:01, SQL Server gives
                        // 1 hour and this gives 0.
                        int secs = unit switch { "hour" => 3600, "minute" => 60, _ => 1 };
                        r.Add(Raw($"CAST(floor(EXTRACT(EPOCH FROM (CAST({Emit(A(2))} AS timestamp) - CAST({Emit(A(1))} AS timestamp))) / {secs}) AS integer)"));
                    }
                    return r;
                }
            case "STUFF":
                {
                    // STUFF((SELECT sep + expr FROM .. FOR XML PATH('')), 1, n, '') -> string_agg
                    var a0 = rawArgs[0];
                    int forI = a0.FindIndex(x => x.Is("FOR"));
                    if (a0.Count > 3 && a0[0].IsOp("(") && a0[1].Is("SELECT") && forI > 0 && a0[forI + 1].Is("XML"))
                    {
                        var sel = a0.GetRange(2, forI - 2);
                        var sep = sel[0];
                        if (sep.K != TK.Str || !sel[1].IsOp("+")) throw new TranslateException("STUFF .. FOR XML form not supported by the stand-in.");
                        int fromI = IndexTop(sel, 2, "FROM");
                        var expr = Expr(sel.GetRange(2, fromI - 2), vars, s);
                        var rest = Top(Expr(sel.Skip(fromI).ToList(), vars, s));
                        var r = new List<Tok> { Raw("(SELECT string_agg(CAST(__v AS text), " + sep.T + ") FROM (SELECT") };
                        r.AddRange(expr);
                        r.Add(Raw("AS __v"));
                        r.AddRange(rest);
                        r.Add(Raw(") __s)"));
                        return r;
                    }
                    var st = new List<Tok> { Raw("overlay(") };
                    st.AddRange(A(0)); st.Add(Raw("placing")); st.AddRange(A(3)); st.Add(Raw("from")); st.AddRange(A(1)); st.Add(Raw("for")); st.AddRange(A(2)); st.Add(Raw(")"));
                    return st;
                }
            case "STRING_SPLIT":
                {
                    var r = new List<Tok> { Raw("unnest(string_to_array(") };
                    r.AddRange(A(0)); r.Add(Raw(",")); r.AddRange(A(1)); r.Add(Raw("))"));
                    int j = close + 1;
                    string alias = "string_split";
                    if (j < t.Count && t[j].Is("AS")) j++;
                    if (j < t.Count && (t[j].K == TK.Word || t[j].K == TK.QIdent) && !Keywords.Contains(t[j].T)) { alias = t[j].T; consumedTo = j; }
                    else consumedTo = close;
                    r.Add(Raw($"AS {alias}(value)"));
                    return r;
                }
            case "IIF":
                {
                    var r = new List<Tok> { Raw("(CASE WHEN") };
                    r.AddRange(A(0)); r.Add(Raw("THEN")); r.AddRange(A(1)); r.Add(Raw("ELSE")); r.AddRange(A(2)); r.Add(Raw("END)"));
                    return r;
                }
            case "OBJECT_ID":
                {
                    var r = new List<Tok> { Raw("to_regclass(") };
                    r.AddRange(A(0)); r.Add(Raw(")"));
                    return r;
                }
            default:
                if (rawArgs.Count == 1 && rawArgs[0].Count == 0) return null;
                {
                    // any other call: rewrite inside the arguments
                    var r = new List<Tok> { t[at], new(TK.Op, "(") };
                    r.AddRange(Join(rawArgs.Select((_, k) => A(k)), ","));
                    r.Add(new Tok(TK.Op, ")"));
                    return r;
                }
        }
    }

    static string DateUnit(List<Tok> a)
    {
        string u = a.Count > 0 ? a[0].T.ToLowerInvariant() : "";
        return u switch
        {
            "day" or "dd" or "d" => "day",
            "month" or "mm" or "m" => "month",
            "year" or "yyyy" or "yy" => "year",
            "hour" or "hh" => "hour",
            "minute" or "mi" or "n" => "minute",
            "second" or "ss" or "s" => "second",
            "week" or "wk" or "ww" => "week",
            _ => throw new TranslateException("Date part " + u + " is not supported by the stand-in.")
        };
    }

    public static string Literal(object? v) => v switch
    {
        null => "NULL",
        string str => "'" + str.Replace("'", "''") + "'",
        bool b => b ? "1" : "0",
        DateTime dt => "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => "'" + v.ToString()!.Replace("'", "''") + "'"
    };
}
