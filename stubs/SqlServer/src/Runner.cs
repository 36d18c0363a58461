// Stand-in for Microsoft SQL Server: runs T-SQL statements and stored procedures on SQLite
// (Mono.Data.Sqlite), translating the T-SQL subset the project uses, and writes what SQL
// Server would answer as TDS tokens.
using System;
using System.Collections.Generic;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs T-SQL by rewriting each statement into SQLite and keeping stored procedures as text in
    /// a __procedures table, so only the T-SQL forms handled here run; anything else reaches SQLite
    /// as written and fails or acts as SQLite does, not as SQL Server would.
    /// </summary>
    class Var
    {
        public string Type;
        public object Value;
    }

    class Runner
    {
        readonly SqliteConnection _db;
        readonly TdsWriter _w;
        readonly bool _inProc;
        readonly Dictionary<string, Var> _v = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
        public int ReturnStatus;

        public Runner(SqliteConnection db, TdsWriter w, bool inProc)
        {
            _db = db;
            _w = w;
            _inProc = inProc;
        }

        public void Batch(string text)
        {
            foreach (Stmt s in new Parser(Tok.Lex(text)).All())
            {
                if (Run(s)) break;
            }
        }

        /// <summary>Runs a statement; true when it (or one inside it) was RETURN.</summary>
        public bool Run(Stmt s)
        {
            switch (s.Kind)
            {
                case "block":
                    foreach (Stmt x in s.Body)
                    {
                        if (Run(x)) return true;
                    }
                    return false;
                case "if":
                    Stmt branch = Truth(s.T) ? s.Then : s.Else;
                    return branch != null && Run(branch);
                case "declare":
                    Declare(s.Name, s.Type, s.T == null ? null : Scalar(s.T));
                    return false;
                case "set":
                    Assign(s.Name, Scalar(s.T));
                    return false;
                case "return":
                    ReturnStatus = s.T == null ? 0 : Convert.ToInt32(Scalar(s.T));
                    return true;
                // EXEC here always passes no arguments, so the procedure gets only its parameter
                // defaults and a parameter without one raises error 201, unlike SQL Server, which
                // passes the arguments listed in the statement.
                case "exec":
                    Call(s.Name, new List<string>(), new List<object>());
                    _w.Done(0xFE, 0x01, 0, 0);
                    return false;
                default:
                    Sql(s.T);
                    return false;
            }
        }

        public void Declare(string name, string type, object value)
        {
            _v[name] = new Var { Type = type };
            Assign(name, value);
        }

        public void Assign(string name, object value)
        {
            Var v;
            if (!_v.TryGetValue(name, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            v.Value = Tds.Store(Tds.TypeOf(v.Type), value);
        }

        /// <summary>The SQLite text for a variable reference; the variable is noted in used for binding.</summary>
        public string Ref(string name, HashSet<string> used)
        {
            // @@version gives a fixed text naming the SQLite version, not SQL Server's version
            // string.
            if (string.Equals(name, "@@version", StringComparison.OrdinalIgnoreCase)) return "'Microsoft SQL Server stand-in on SQLite " + _db.ServerVersion + "'";
            if (!_v.ContainsKey(name)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            used.Add(name);
            return "@" + name.Substring(1).ToLowerInvariant();
        }

        SqliteCommand Command(Translation tr, string sql)
        {
            SqliteCommand c = new SqliteCommand(sql, _db);
            foreach (string n in tr.Vars)
            {
                c.Parameters.AddWithValue("@" + n.Substring(1).ToLowerInvariant(), _v[n].Value ?? DBNull.Value);
            }
            return c;
        }

        void Exec(string sql)
        {
            using (SqliteCommand c = new SqliteCommand(sql, _db))
            {
                c.ExecuteNonQuery();
            }
        }

        public object Scalar(List<Tok> expr)
        {
            Translation tr = new Translation(this, expr, false);
            using (SqliteCommand c = Command(tr, "select " + tr.Sql))
            {
                object o = c.ExecuteScalar();
                return o is DBNull ? null : o;
            }
        }

        bool Truth(List<Tok> cond)
        {
            Translation tr = new Translation(this, cond, false);
            using (SqliteCommand c = Command(tr, "select case when " + tr.Sql + " then 1 else 0 end"))
            {
                return Convert.ToInt64(c.ExecuteScalar()) == 1;
            }
        }

        void Done(int curCmd, long count)
        {
            _w.Done(_inProc ? 0xFF : 0xFD, 0x11, curCmd, count);
        }

        /// <summary>A statement handed to SQLite: SELECT (result set or variable assignment), DML, DDL.</summary>
        void Sql(List<Tok> t)
        {
            if (Parser.IsProc(t))
            {
                Proc pr = new Parser(t).Procedure();
                using (SqliteCommand c = new SqliteCommand("insert or replace into __procedures (name, body) values (@n, @b)", _db))
                {
                    c.Parameters.AddWithValue("@n", pr.Name);
                    c.Parameters.AddWithValue("@b", Tok.Join(t));
                    c.ExecuteNonQuery();
                }
                Done(0, 0);
                return;
            }
            if (Parser.Is(t[0], "create") && Parser.Is(t[1], "table"))
            {
                CreateTable(t);
                Done(0, 0);
                return;
            }
            Translation tr = new Translation(this, t, true);
            using (SqliteCommand c = Command(tr, tr.Sql))
            {
                if (!Parser.Is(t[0], "select"))
                {
                    Done(0, c.ExecuteNonQuery());
                    return;
                }
                List<object[]> rows = new List<object[]>();
                List<Column> cols = new List<Column>();
                using (SqliteDataReader r = c.ExecuteReader())
                {
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        cols.Add(new Column { Name = r.GetName(i) });
                        cols[i].Type = r.GetDataTypeName(i) == "" ? (SqlType)(-1) : Tds.TypeOf(r.GetDataTypeName(i));
                    }
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
                }
                if (tr.Assign != null)
                {
                    for (int i = 0; i < tr.Assign.Count && rows.Count > 0; i++) Assign(tr.Assign[i], rows[rows.Count - 1][i]);
                }
                else
                {
                    for (int i = 0; i < cols.Count; i++)
                    {
                        // A column with no declared SQLite type, such as an expression, gets its
                        // TDS type guessed from its values, where SQL Server derives it from the
                        // query.
                        if (cols[i].Type < 0) cols[i].Type = Tds.Guess(rows, i);
                        foreach (object[] row in rows) row[i] = Tds.To(cols[i].Type, row[i]);
                    }
                    _w.ColMetadata(cols);
                    foreach (object[] row in rows)
                    {
                        _w.Byte(0xD1);
                        for (int i = 0; i < cols.Count; i++) _w.Value(cols[i], row[i]);
                    }
                }
                Done(0xC1, rows.Count);
            }
        }

        /// <summary>CREATE TABLE with SQL Server types: IDENTITY becomes a trigger that copies the rowid, text compares without case.</summary>
        void CreateTable(List<Tok> t)
        {
            int open = t.FindIndex(x => Parser.Is(x, "("));
            int close = t.FindLastIndex(x => Parser.Is(x, ")"));
            if (open < 3 || close != t.Count - 1) throw new SqlError(102, "Incorrect syntax near '" + Tok.Join(t.GetRange(close + 1, t.Count - close - 1)) + "'.");
            string table = Tok.Unbracket(t[open - 1].S);
            List<string> defs = new List<string>(), idents = new List<string>();
            List<Tok> def = new List<Tok>();
            for (int i = open + 1, d = 0; i <= close; i++)
            {
                if (i == close || (d == 0 && Parser.Is(t[i], ",")))
                {
                    defs.Add(Definition(def, idents));
                    def = new List<Tok>();
                    continue;
                }
                d += Parser.Is(t[i], "(") ? 1 : Parser.Is(t[i], ")") ? -1 : 0;
                def.Add(t[i]);
            }
            Exec("create table [" + table + "] (" + string.Join(", ", defs) + ")");
            foreach (string c in idents)
            {
                // The trigger fills the column only when an insert left it null, so an explicit
                // value is stored as given, unlike SQL Server, which refuses it unless
                // IDENTITY_INSERT is on.
                Exec(string.Format("create trigger [__identity_{0}_{1}] after insert on [{0}] when new.[{1}] is null begin update [{0}] set [{1}] = new.rowid where rowid = new.rowid; end", table, c));
            }
        }

        string Definition(List<Tok> d, List<string> idents)
        {
            d.RemoveAll(x => Parser.Is(x, "clustered") || Parser.Is(x, "nonclustered"));
            if (Array.IndexOf(new[] { "constraint", "primary", "unique", "foreign", "check" }, d[0].S.ToLowerInvariant()) >= 0)
            {
                return new Translation(this, d, false).Sql;
            }
            int id = d.FindIndex(x => Parser.Is(x, "identity"));
            if (id > 0)
            {
                idents.Add(Tok.Unbracket(d[0].S));
                // The seed and increment of IDENTITY(seed, increment) are dropped, so values
                // follow the SQLite rowid, unlike SQL Server, which starts at the seed and steps
                // by the increment.
                d.RemoveRange(id, id + 1 < d.Count && Parser.Is(d[id + 1], "(") ? d.FindIndex(id, x => Parser.Is(x, ")")) - id + 1 : 1);
                int nn = d.FindIndex(x => Parser.Is(x, "not"));
                if (nn > 0 && nn + 1 < d.Count && Parser.Is(d[nn + 1], "null")) d.RemoveRange(nn, 2);
            }
            string type = Tok.Unbracket(d[1].S);
            int rest = 2;
            if (rest < d.Count && Parser.Is(d[rest], "("))
            {
                int c = d.FindIndex(rest, x => Parser.Is(x, ")"));
                if (!Parser.Is(d[rest + 1], "max")) type += string.Concat(d.GetRange(rest, c - rest + 1).ConvertAll(x => x.S));
                rest = c + 1;
            }
            if (Tds.TypeOf(type) == SqlType.NVarChar) type += " collate nocase";
            return d[0].S + " " + type + " " + new Translation(this, d.GetRange(rest, d.Count - rest), false).Sql;
        }

        /// <summary>Runs a stored procedure kept in __procedures; names[i] null or empty for positional values.</summary>
        public void Call(string name, List<string> names, List<object> values)
        {
            object text;
            using (SqliteCommand c = new SqliteCommand("select body from __procedures where name = @n", _db))
            {
                c.Parameters.AddWithValue("@n", name);
                text = c.ExecuteScalar();
            }
            if (!(text is string)) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            Proc pr = new Parser(Tok.Lex((string)text)).Procedure();
            Runner run = new Runner(_db, _w, true);
            for (int i = 0; i < values.Count; i++)
            {
                Stmt p = string.IsNullOrEmpty(names[i])
                    ? (i < pr.Params.Count ? pr.Params[i] : null)
                    : pr.Params.Find(x => string.Equals(x.Name, names[i], StringComparison.OrdinalIgnoreCase));
                if (p == null) throw new SqlError(8145, (names[i] ?? "Argument " + (i + 1)) + " is not a parameter for procedure " + name + ".");
                run.Declare(p.Name, p.Type, values[i]);
            }
            foreach (Stmt p in pr.Params)
            {
                if (run._v.ContainsKey(p.Name)) continue;
                if (p.T == null) throw new SqlError(201, "Procedure or function '" + name + "' expects parameter '" + p.Name + "', which was not supplied.");
                run.Declare(p.Name, p.Type, run.Scalar(p.T));
            }
            foreach (Stmt s in pr.Body)
            {
                if (run.Run(s)) break;
            }
            _w.Byte(0x79);
            _w.Int(run.ReturnStatus);
        }
    }

    /// <summary>T-SQL tokens as SQLite text: functions, TOP, select-list aliases, variables, binary literals.</summary>
    class Translation
    {
        static readonly HashSet<string> ListEnds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "from", "where", "group", "having", "order", "union", "into"
        };

        public readonly string Sql;
        /// <summary>The variables a SELECT @v = ... assigns, in order.</summary>
        public List<string> Assign;
        public readonly HashSet<string> Vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Runner _r;
        readonly List<Tok> _t;

        public Translation(Runner r, List<Tok> t, bool statement)
        {
            _r = r;
            _t = t;
            Sql = Range(0, t.Count, statement);
        }

        int Close(int open, int b)
        {
            for (int i = open, d = 0; i < b; i++)
            {
                if (Parser.Is(_t[i], "(")) d++;
                else if (Parser.Is(_t[i], ")") && --d == 0) return i;
            }
            throw new SqlError(102, "Incorrect syntax: ')' expected.");
        }

        string Range(int a, int b, bool main)
        {
            StringBuilder sb = new StringBuilder();
            string limit = null, f;
            for (int i = a; i < b; i++)
            {
                Tok t = _t[i];
                if (Parser.Is(t, "("))
                {
                    int j = Close(i, b);
                    sb.Append("(").Append(Range(i + 1, j, false)).Append(") ");
                    i = j;
                }
                else if (Parser.Is(t, "select"))
                {
                    sb.Append("select ");
                    i = List(i + 1, b, main && i == a, sb, ref limit) - 1;
                }
                else if (t.K == 'v')
                {
                    sb.Append(_r.Ref(t.S, Vars)).Append(' ');
                }
                else if (t.K == 'n' && t.S.Length > 10 && t.S.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("X'").Append(t.S.Length % 2 == 1 ? "0" : "").Append(t.S.Substring(2)).Append("' ");
                }
                else if (t.K == 'w' && i + 1 < b && Parser.Is(_t[i + 1], "(") && (f = Function(ref i, b)) != null)
                {
                    sb.Append(f).Append(' ');
                }
                else
                {
                    sb.Append(t.S).Append(' ');
                }
            }
            if (limit != null) sb.Append("limit ").Append(limit);
            return sb.ToString();
        }

        /// <summary>A select list from i: DISTINCT, TOP, items; returns where the list ends.</summary>
        int List(int i, int b, bool main, StringBuilder sb, ref string limit)
        {
            if (i < b && (Parser.Is(_t[i], "distinct") || Parser.Is(_t[i], "all"))) sb.Append(_t[i++].S).Append(' ');
            if (i + 1 < b && Parser.Is(_t[i], "top"))
            {
                int j = Parser.Is(_t[i + 1], "(") ? Close(i + 1, b) : i + 1;
                limit = Range(i + 1, j + 1, false);
                i = j + 1;
            }
            List<string> items = new List<string>();
            for (int st = i, d = 0; ; i++)
            {
                bool end = i >= b || (d == 0 && _t[i].K == 'w' && ListEnds.Contains(_t[i].S));
                if (end || (d == 0 && Parser.Is(_t[i], ",")))
                {
                    items.Add(Item(st, i, main));
                    st = i + 1;
                    if (end) break;
                }
                d += Parser.Is(_t[i], "(") ? 1 : Parser.Is(_t[i], ")") ? -1 : 0;
            }
            sb.Append(string.Join(", ", items)).Append(' ');
            return i;
        }

        string Item(int a, int b, bool main)
        {
            if (b - a > 2 && Parser.Is(_t[a + 1], "=") && _t[a].K != 'n')
            {
                if (_t[a].K == 'v')
                {
                    if (!main) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                    if (Assign == null) Assign = new List<string>();
                    Assign.Add(_t[a].S);
                    return Range(a + 2, b, false);
                }
                return Range(a + 2, b, false) + " as [" + Tok.Unbracket(_t[a].S.Trim('\'')) + "]";
            }
            return Range(a, b, false);
        }

        /// <summary>The SQLite form of a T-SQL function at i (its '(' follows); null to copy it as it is.</summary>
        string Function(ref int i, int b)
        {
            int j = Close(i + 1, b);
            switch (_t[i].S.ToLowerInvariant())
            {
                case "getdate":
                    i = j;
                    // GETDATE gives local time as text of the form YYYY-MM-DD HH:MM:SS.SSS, where
                    // SQL Server gives a datetime value.
                    return "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
                case "scope_identity":
                    i = j;
                    // last_insert_rowid gives 0 when the connection has inserted nothing, where
                    // SCOPE_IDENTITY gives NULL when no identity value was inserted in the scope.
                    return "last_insert_rowid()";
                case "isnull":
                    return "ifnull";
                case "serverproperty":
                    i = j;
                    // Only IsIntegratedSecurityOnly has a value here, 0; every other property
                    // gives NULL, unlike SQL Server, which answers each property it knows.
                    return string.Equals(_t[j - 1].S, "'IsIntegratedSecurityOnly'", StringComparison.OrdinalIgnoreCase) ? "0" : "null";
                case "dateadd":
                {
                    // DATEADD(unit, n, date): SQLite date modifiers, result in the stored datetime form
                    List<int> c = Commas(i + 1, j);
                    string unit = _t[i + 2].S.ToLowerInvariant();
                    // Only year, month, day, hour, minute and second and their short forms are
                    // known; others such as quarter, week or millisecond raise error 155 here,
                    // though SQL Server accepts them.
                    int u = Array.FindIndex(new[] { "year yy yyyy", "month mm m", "day dd d", "hour hh", "minute mi n", "second ss s" }, x => Array.IndexOf(x.Split(' '), unit) >= 0);
                    if (u < 0 || c.Count != 4) throw new SqlError(155, "'" + unit + "' is not a recognized dateadd option.");
                    string r = "strftime('%Y-%m-%d %H:%M:%f', " + Range(c[2] + 1, c[3], false) + ", (" + Range(c[1] + 1, c[2], false) + ") || ' "
                        + new[] { "years", "months", "days", "hours", "minutes", "seconds" }[u] + "')";
                    i = j;
                    return r;
                }
                default:
                    return null;
            }
        }

        /// <summary>The '(' at open, the commas between the arguments at depth 1, then the ')' at close.</summary>
        List<int> Commas(int open, int close)
        {
            List<int> r = new List<int> { open };
            for (int k = open + 1, d = 0; k < close; k++)
            {
                d += Parser.Is(_t[k], "(") ? 1 : Parser.Is(_t[k], ")") ? -1 : 0;
                if (d == 0 && Parser.Is(_t[k], ",")) r.Add(k);
            }
            r.Add(close);
            return r;
        }
    }
}
