// Stand-in for SQL Server (see README): runs the project's T-SQL on SQLite. A batch is split into
// statements and IF/ELSE/BEGIN/END blocks; each statement is rewritten for SQLite (WITH(NOLOCK),
// TOP n, [names], dbo., INSERT without INTO, DATEADD's datepart, index names made per table) and
// run on the database's SQLite file. CREATE DATABASE, DB_ID, OBJECT_ID and sysobjects, and
// CREATE PROCEDURE are kept in the files too, so every answer comes from the stored data.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class TSqlRunner : IDisposable
    {
        private static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "select", "insert", "update", "delete", "create", "alter", "drop", "if", "begin", "end", "else", "exec", "execute", "truncate" };

        private static readonly HashSet<string> TypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "bigint", "int", "smallint", "tinyint", "bit", "datetime", "datetime2", "date", "smalldatetime", "numeric", "decimal", "float", "real", "money", "varchar", "nvarchar", "char", "nchar", "text", "ntext", "uniqueidentifier", "varbinary" };

        private readonly Server _server;
        private SqliteConnection _db;

        public TSqlRunner(Server server, string database)
        {
            _server = server;
            open(database);
        }

        private void open(string database)
        {
            _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _server.PathOf(database), DefaultTimeout = 30 }.ToString());
            _db.Open();
            // GETDATE gives the same string form that dateAdd returns, where SQL Server gives a
            // datetime value.
            _db.CreateFunction("GETDATE", () => Reader.text(DateTime.Now));
            // DB_ID gives 1 for every database that has a file and null otherwise, while SQL
            // Server gives each database its own id.
            _db.CreateFunction("DB_ID", (string name) => _server.DatabaseExists(name) ? (long?)1 : null);
            // OBJECT_ID gives the name itself, with brackets and dbo. removed, even when no such
            // object exists; SQL Server gives an integer id, or NULL for a missing object, so a
            // test like OBJECT_ID('x') IS NULL is never true here.
            _db.CreateFunction("OBJECT_ID", (string name) => name?.Replace("[", "").Replace("]", "").Replace("dbo.", ""));
            _db.CreateFunction("DATEADD", (string part, long number, string date) => dateAdd(part, number, date));
            run("PRAGMA journal_mode=WAL;");
            // Unlike SQL Server's sysobjects, id is the name rather than an integer, only tables
            // and views are listed, and xtype holds 'table' or 'view' instead of codes such as 'U'
            // or 'V'.
            run("CREATE TEMP VIEW IF NOT EXISTS sysobjects AS SELECT name AS id, name, type AS xtype FROM sqlite_master WHERE type IN ('table','view');");
        }

        private static string dateAdd(string part, long n, string date)
        {
            if (date == null) return null;
            var d = DateTime.Parse(date, CultureInfo.InvariantCulture);
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": d = d.AddYears((int)n); break;
                case "month": case "mm": case "m": d = d.AddMonths((int)n); break;
                case "day": case "dd": case "d": d = d.AddDays(n); break;
                case "hour": case "hh": d = d.AddHours(n); break;
                case "minute": case "mi": case "n": d = d.AddMinutes(n); break;
                case "second": case "ss": case "s": d = d.AddSeconds(n); break;
                // Only these dateparts are accepted, while SQL Server also takes week, quarter,
                // dayofyear, weekday, millisecond and others, which give error 155 here.
                default: throw new SqlError(155, "'" + part + "' is not a recognized dateadd option.");
            }
            return Reader.text(d);
        }

        private void run(string sql)
        {
            using (var c = _db.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); }
        }

        public void Begin() => run("BEGIN;");
        public void Commit() { if (!_db.AutoCommit()) run("COMMIT;"); }
        public void Rollback() { if (!_db.AutoCommit()) run("ROLLBACK;"); }

        public string ProcedureBody(string name)
        {
            name = cleanName(name);
            try
            {
                using (var c = _db.CreateCommand())
                {
                    c.CommandText = "SELECT body FROM __procedures WHERE name=@name";
                    c.Parameters.AddWithValue("@name", name);
                    if (c.ExecuteScalar() is string body) return body;
                }
            }
            catch (SqliteException) { }
            throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
        }

        private static string cleanName(string name) => name.Replace("[", "").Replace("]", "").Replace("dbo.", "").Trim();

        // ---- tokens and statements ----

        private class Token
        {
            public string Text;
            public char Kind; // w word, s string, q quoted name, n number, p punctuation
            public bool Is(string word) => Kind == 'w' && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
            public override string ToString() => Text;
        }

        private static List<Token> tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? sql.Length : e + 2; continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    int start = c == '\'' ? i : i + 1, j = start + 1;
                    while (j < sql.Length && !(sql[j] == '\'' && (j + 1 >= sql.Length || sql[j + 1] != '\''))) j += sql[j] == '\'' ? 2 : 1;
                    tokens.Add(new Token { Kind = 's', Text = sql.Substring(start, Math.Min(j + 1, sql.Length) - start) });
                    i = j + 1; continue;
                }
                if (c == '[')
                {
                    int j = sql.IndexOf(']', i);
                    tokens.Add(new Token { Kind = 'q', Text = "\"" + sql.Substring(i + 1, j - i - 1) + "\"" });
                    i = j + 1; continue;
                }
                if (c == '"')
                {
                    int j = sql.IndexOf('"', i + 1);
                    tokens.Add(new Token { Kind = 'q', Text = sql.Substring(i, j - i + 1) });
                    i = j + 1; continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    int j = i;
                    while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_' || sql[j] == '@' || sql[j] == '#' || sql[j] == '$')) j++;
                    tokens.Add(new Token { Kind = 'w', Text = sql.Substring(i, j - i) });
                    i = j; continue;
                }
                if (char.IsDigit(c))
                {
                    int j = i;
                    while (j < sql.Length && (char.IsDigit(sql[j]) || sql[j] == '.')) j++;
                    tokens.Add(new Token { Kind = 'n', Text = sql.Substring(i, j - i) });
                    i = j; continue;
                }
                if (i + 1 < sql.Length && (sql.Substring(i, 2) is "<=" or ">=" or "<>" or "!="))
                {
                    tokens.Add(new Token { Kind = 'p', Text = sql.Substring(i, 2) });
                    i += 2; continue;
                }
                tokens.Add(new Token { Kind = 'p', Text = c.ToString() });
                i++;
            }
            return tokens;
        }

        private abstract class Statement { }
        private class Simple : Statement { public List<Token> Tokens; }
        private class Block : Statement { public List<Statement> Body = new List<Statement>(); }
        private class If : Statement { public List<Token> Condition; public Statement Then, Else; }
        private class Procedure : Statement { public string Name, Body; }

        private class Parser
        {
            private readonly List<Token> _t;
            private readonly string _sql;
            private int _p;
            public Parser(List<Token> tokens, string sql) { _t = tokens; _sql = sql; }
            private Token peek => _p < _t.Count ? _t[_p] : null;

            public List<Statement> All()
            {
                var list = new List<Statement>();
                while (peek != null)
                {
                    if (peek.Text == ";") { _p++; continue; }
                    list.Add(statement());
                }
                return list;
            }

            private Statement statement()
            {
                while (peek != null && peek.Text == ";") _p++;
                if (peek == null) throw new SqlError(102, "Incorrect syntax near the end of the batch.");
                if (peek.Is("if"))
                {
                    _p++;
                    var s = new If { Condition = until() };
                    s.Then = statement();
                    while (peek != null && peek.Text == ";") _p++;
                    if (peek != null && peek.Is("else")) { _p++; s.Else = statement(); }
                    return s;
                }
                if (peek.Is("begin"))
                {
                    _p++;
                    var b = new Block();
                    while (true)
                    {
                        while (peek != null && peek.Text == ";") _p++;
                        if (peek == null) throw new SqlError(102, "Incorrect syntax: BEGIN without END.");
                        if (peek.Is("end")) { _p++; return b; }
                        b.Body.Add(statement());
                    }
                }
                if (peek.Is("create") && _p + 1 < _t.Count && (_t[_p + 1].Is("procedure") || _t[_p + 1].Is("proc")))
                {
                    _p += 2;
                    var name = new StringBuilder();
                    while (peek != null && (peek.Kind == 'q' || peek.Kind == 'w' || peek.Text == ".") && !peek.Text.StartsWith("@") && !peek.Is("as"))
                        name.Append(_t[_p++].Text);
                    // the body is the rest of the batch after the first AS following the name
                    var rest = Regex.Match(_sql, @"(?is)create\s+proc(edure)?\s+.*?\bAS\b(.*)$");
                    _p = _t.Count;
                    return new Procedure { Name = cleanName(name.ToString().Replace("\"", "")), Body = rest.Groups[2].Value };
                }
                return new Simple { Tokens = until() };
            }

            // Tokens up to the next statement at depth 0: a condition ends at the statement it guards.
            private List<Token> until()
            {
                var list = new List<Token>();
                int depth = 0;
                while (peek != null)
                {
                    var t = peek;
                    if (depth == 0 && list.Count > 0 && (t.Text == ";" || (t.Kind == 'w' && Starters.Contains(t.Text))))
                    {
                        // INSERT ... SELECT stays one statement
                        if (!(t.Is("select") && list[0].Is("insert")))
                            break;
                    }
                    if (t.Text == "(") depth++;
                    if (t.Text == ")") depth--;
                    list.Add(t);
                    _p++;
                }
                return list;
            }
        }

        // ---- execution ----

        private Dictionary<string, object> _parameters;
        private Action<StatementResult> _output;

        public void Execute(string sql, Dictionary<string, object> parameters, Action<StatementResult> output)
        {
            _parameters = parameters ?? new Dictionary<string, object>();
            _output = output;
            foreach (var s in new Parser(tokenize(sql), sql).All())
                execute(s);
        }

        private void execute(Statement s)
        {
            switch (s)
            {
                case Block b:
                    foreach (var x in b.Body) execute(x);
                    break;
                case If i:
                    var cond = query("SELECT CASE WHEN " + translate(i.Condition) + " THEN 1 ELSE 0 END");
                    if (Convert.ToInt64(cond.Rows[0][0]) == 1) execute(i.Then);
                    else if (i.Else != null) execute(i.Else);
                    break;
                case Procedure p:
                    run("CREATE TABLE IF NOT EXISTS __procedures(name TEXT PRIMARY KEY, body TEXT);");
                    if (scalar("SELECT count(*) FROM __procedures WHERE name=@__name", p.Name) > 0)
                        throw new SqlError(2714, "There is already an object named '" + p.Name + "' in the database.");
                    scalar("INSERT INTO __procedures(name, body) VALUES (@__name, @__body)", p.Name, p.Body);
                    break;
                case Simple x:
                    simple(x.Tokens);
                    break;
            }
        }

        private long scalar(string sql, string name, string body = null)
        {
            using (var c = _db.CreateCommand())
            {
                c.CommandText = sql;
                c.Parameters.AddWithValue("@__name", name);
                if (body != null) c.Parameters.AddWithValue("@__body", body);
                return Convert.ToInt64(c.ExecuteScalar() ?? 0L);
            }
        }

        private void simple(List<Token> t)
        {
            if (t.Count == 0) return;
            string first = t[0].Text.ToLowerInvariant(), second = t.Count > 1 ? t[1].Text.ToLowerInvariant() : "";
            if (first == "create" && second == "database")
            {
                var name = t[2].Text.Trim('"');
                if (_server.DatabaseExists(name)) throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
                _server.CreateDatabase(name);
                return;
            }
            if (first == "alter" && second == "table")
            {
                // ALTER TABLE t ADD CONSTRAINT c PRIMARY KEY [CLUSTERED] (cols) -> unique index
                var list = t.Where(x => x.Text.Trim('"').ToLowerInvariant() != "dbo" && x.Text != ".").ToList();
                int constraint = list.FindIndex(x => x.Is("constraint"));
                int paren = list.FindIndex(x => x.Text == "(");
                if (constraint > 0 && paren > 0 && list.Any(x => x.Is("primary") || x.Is("unique")))
                {
                    var table = list[2].Text.Trim('"');
                    var cols = string.Join(" ", list.Skip(paren).Select(x => x.Text));
                    // The primary key becomes only a unique index, so unlike SQL Server nullable
                    // columns are accepted and several NULLs may be stored, since SQLite unique
                    // indexes allow repeated NULLs.
                    nonQuery("CREATE UNIQUE INDEX \"" + table + "_" + list[constraint + 1].Text.Trim('"') + "\" ON \"" + table + "\" " + cols);
                    return;
                }
            }
            if (first == "create" && t.Any(x => x.Is("index")))
            {
                var list = t.Where(x => x.Text.Trim('"').ToLowerInvariant() != "dbo" && x.Text != "." && !x.Is("clustered") && !x.Is("nonclustered")).ToList();
                int index = list.FindIndex(x => x.Is("index"));
                int on = list.FindIndex(x => x.Is("on"));
                var table = list[on + 1].Text.Trim('"');
                var rest = string.Join(" ", list.Skip(on + 2).Select(x => x.Text));
                nonQuery("CREATE " + (list[1].Is("unique") ? "UNIQUE " : "") + "INDEX \"" + table + "_" + list[index + 1].Text.Trim('"') + "\" ON \"" + table + "\" " + rest);
                return;
            }
            var sql = translate(t);
            if (first == "select")
                _output(new StatementResult { Result = query(sql) });
            else
            {
                long count = nonQuery(sql);
                bool dml = first == "insert" || first == "update" || first == "delete";
                _output(new StatementResult { Count = dml ? count : (long?)null });
            }
        }

        /// <summary>Rewrites one T-SQL statement's tokens as SQLite SQL.</summary>
        private static string translate(List<Token> tokens)
        {
            var t = new List<Token>(tokens);
            var outTokens = new List<string>();
            var limits = new Stack<(int depth, string limit)>();
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                // WITH (NOLOCK)
                if (k.Is("with") && i + 3 < t.Count && t[i + 1].Text == "(" && t[i + 2].Is("nolock") && t[i + 3].Text == ")") { i += 3; continue; }
                // dbo. prefix
                if ((k.Is("dbo") || k.Text == "\"dbo\"") && i + 1 < t.Count && t[i + 1].Text == ".") { i++; continue; }
                if (k.Text == "(") depth++;
                if (k.Text == ")")
                {
                    while (limits.Count > 0 && limits.Peek().depth == depth) outTokens.Add("LIMIT " + limits.Pop().limit);
                    depth--;
                }
                if (k.Is("select") && i + 1 < t.Count && t[i + 1].Is("top"))
                {
                    outTokens.Add("SELECT");
                    string limit;
                    if (t[i + 2].Text == "(") { limit = t[i + 3].Text; i += 4; }
                    else { limit = t[i + 2].Text; i += 2; }
                    limits.Push((depth, limit));
                    continue;
                }
                if (k.Is("insert") && i + 1 < t.Count && !t[i + 1].Is("into")) { outTokens.Add("INSERT INTO"); continue; }
                if (k.Is("dateadd") && i + 2 < t.Count && t[i + 1].Text == "(" && t[i + 2].Kind == 'w')
                {
                    outTokens.Add("DATEADD('" + t[i + 2].Text + "'");
                    depth++;
                    i += 2; continue;
                }
                // [type] in CREATE TABLE: unquoted, so the declared type keeps its (p, s)
                if ((k.Kind == 'q' || k.Kind == 'w') && tokens[0].Is("create") && TypeNames.Contains(k.Text.Trim('"')))
                {
                    // numeric(18,3) is kept as numeric_18_3: the reader's declared type drops anything in parentheses
                    var type = k.Text.Trim('"');
                    if (i + 1 < t.Count && t[i + 1].Text == "(")
                        for (i += 2; i < t.Count && t[i].Text != ")"; i++) if (t[i].Text != ",") type += "_" + t[i].Text;
                    outTokens.Add(type);
                    continue;
                }
                outTokens.Add(k.Text);
            }
            while (limits.Count > 0) outTokens.Add("LIMIT " + limits.Pop().limit);
            return string.Join(" ", outTokens);
        }

        private SqliteCommand command(string sql)
        {
            var c = _db.CreateCommand();
            c.CommandText = sql;
            foreach (var name in Regex.Matches(sql, @"@\w+").Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var key = _parameters.Keys.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
                // A name missing from the parameters is bound as NULL, where SQL Server fails with
                // error 137 for an undeclared variable.
                c.Parameters.AddWithValue(name, key == null ? DBNull.Value : _parameters[key] ?? DBNull.Value);
            }
            return c;
        }

        private long nonQuery(string sql)
        {
            try
            {
                using (var c = command(sql)) return c.ExecuteNonQuery();
            }
            catch (SqliteException e) { throw map(e); }
        }

        private ResultSet query(string sql)
        {
            try
            {
                using (var c = command(sql))
                using (var r = c.ExecuteReader())
                {
                    var set = new ResultSet();
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        for (int i = 0; i < r.FieldCount; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                        set.Rows.Add(row);
                    }
                    for (int i = 0; i < r.FieldCount; i++)
                        set.Columns.Add(column(r.GetName(i), declared(r, i), set.Rows.Select(x => x[i]).Where(x => x != null).ToList()));
                    return set;
                }
            }
            catch (SqliteException e) { throw map(e); }
        }

        private static string declared(SqliteDataReader r, int i)
        {
            try { return r.GetDataTypeName(i); } catch (Exception) { return null; }
        }

        private static readonly Regex DateText = new Regex(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2}(\.\d+)?)?$");

        private static ColumnInfo column(string name, string decl, List<object> values)
        {
            var c = new ColumnInfo { Name = name, Type = "nvarchar" };
            // Without a declared type the column type is guessed from the returned values, so an
            // expression column comes back nvarchar when no rows or only NULLs return, unlike SQL
            // Server, which reports the expression's own type.
            if (decl is null or "INTEGER" or "REAL" or "TEXT" or "BLOB")
            {
                // no declared type (an expression): judge by the values
                if (values.Count > 0 && values.All(v => v is string s && DateText.IsMatch(s))) c.Type = "datetime";
                else if (values.Count > 0 && values.All(v => v is long)) c.Type = values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? "int" : "bigint";
                else if (values.Count > 0 && values.All(v => v is double || v is long)) c.Type = "float";
                return c;
            }
            var d = decl.Replace("\"", "").ToLowerInvariant();
            var ps = Regex.Match(d, @"_(\d+)(_(\d+))?$");
            if (d.StartsWith("bigint")) c.Type = "bigint";
            else if (d.StartsWith("smallint")) c.Type = "smallint";
            else if (d.StartsWith("tinyint")) c.Type = "tinyint";
            else if (d.StartsWith("int")) c.Type = "int";
            else if (d.StartsWith("bit")) c.Type = "bit";
            else if (d.StartsWith("date") || d.StartsWith("smalldatetime")) c.Type = "datetime";
            else if (d.StartsWith("numeric") || d.StartsWith("decimal") || d.Contains("money"))
            {
                c.Type = "decimal";
                c.Precision = ps.Success ? byte.Parse(ps.Groups[1].Value) : (byte)18;
                // money gets precision 18 and scale 4 here, while SQL Server's money is
                // decimal(19,4) and smallmoney is (10,4).
                c.Scale = ps.Success && ps.Groups[3].Success ? byte.Parse(ps.Groups[3].Value) : (byte)(d.Contains("money") ? 4 : 0);
            }
            else if (d.StartsWith("float") || d.StartsWith("real") || d.StartsWith("double")) c.Type = "float";
            return c;
        }

        private static SqlError map(SqliteException e)
        {
            var m = e.Message;
            Match x;
            if ((x = Regex.Match(m, "no such table: (?:main\\.)?([\\w$#]+)")).Success) return new SqlError(208, "Invalid object name '" + x.Groups[1].Value.Trim('\'') + "'.");
            if ((x = Regex.Match(m, "no such column: ([\\w.$#]+)")).Success) return new SqlError(207, "Invalid column name '" + x.Groups[1].Value.Trim('\'') + "'.");
            if ((x = Regex.Match(m, "table \"?([\\w$#]+)\"? already exists")).Success) return new SqlError(2714, "There is already an object named '" + x.Groups[1].Value.Trim('"') + "' in the database.");
            // Every UNIQUE failure gives 2627, including one on a unique index, for which SQL
            // Server gives 2601.
            if (m.Contains("UNIQUE constraint failed")) return new SqlError(2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key. " + m);
            if (m.Contains("NOT NULL constraint failed")) return new SqlError(515, "Cannot insert the value NULL into column. " + m);
            if (m.Contains("no such function")) return new SqlError(195, m);
            // A locked database is reported as 1205, the number SQL Server uses for a deadlock
            // victim.
            if (m.Contains("database is locked")) return new SqlError(1205, m);
            return new SqlError(102, "Incorrect syntax. " + m);
        }

        public void Dispose()
        {
            try { Rollback(); } catch (Exception) { }
            _db?.Dispose();
        }
    }

    internal static class SqliteConnectionExtensions
    {
        public static bool AutoCommit(this SqliteConnection c) => SQLitePCL.raw.sqlite3_get_autocommit(c.Handle) != 0;
    }
}
