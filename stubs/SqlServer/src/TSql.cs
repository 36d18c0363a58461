// Stand-in for Microsoft SQL Server: reads the T-SQL subset the project's SQL and schema
// scripts use (statements, DECLARE, SET, IF/ELSE, BEGIN/END, RETURN, CREATE PROCEDURE, a
// procedure named by a batch) into statements the Runner executes on SQLite.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>A token: K is 'w' word or [name], 'v' @variable, 's' string, 'n' number, 'p' punctuation.</summary>
    class Tok
    {
        /// <summary>
        /// Splits a batch into tokens and reads it into statements, parsing only BEGIN/END,
        /// IF/ELSE, DECLARE, SET of a variable, RETURN, EXEC and CREATE PROCEDURE, and keeping
        /// every other statement as a list of tokens. SQL Server parses the whole language.
        /// </summary>
        public char K;
        public string S;

        public static List<Tok> Lex(string s)
        {
            List<Tok> r = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && At(s, i + 1) == '-')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && At(s, i + 1) == '*')
                {
                    int e = s.IndexOf("*/", i + 2);
                    i = e < 0 ? s.Length : e + 2;
                    continue;
                }
                if ((c == 'N' || c == 'n') && At(s, i + 1) == '\'')
                {
                    c = s[++i];
                }
                int st = i;
                char k;
                if (c == '\'')
                {
                    for (i++; i < s.Length && (s[i] != '\'' || At(s, i + 1) == '\''); i++)
                    {
                        if (s[i] == '\'') i++;
                    }
                    if (i++ >= s.Length) throw new SqlError(105, "Unclosed quotation mark after the character string.");
                    k = 's';
                }
                else if (c == '[')
                {
                    // The bracket ends at the first ], so a name holding ]], the T-SQL escape for
                    // ], is split here.
                    i = s.IndexOf(']', i) + 1;
                    if (i == 0) throw new SqlError(105, "Unclosed bracket.");
                    k = 'w';
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(s, i + 1))))
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.'); i++) { }
                    k = 'n';
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || "_#$@".IndexOf(s[i]) >= 0); i++) { }
                    k = c == '@' ? 'v' : 'w';
                }
                else
                {
                    // A double quote becomes a one-character punctuation token, so the
                    // double-quoted identifiers that T-SQL accepts are not read as names.
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    i += Array.IndexOf(new[] { "<>", "<=", ">=", "!=", "!<", "!>", "||" }, two) >= 0 ? 2 : 1;
                    k = 'p';
                }
                r.Add(new Tok { K = k, S = s.Substring(st, i - st) });
            }
            return r;
        }

        static char At(string s, int i)
        {
            return i < s.Length ? s[i] : '\0';
        }

        public static string Unbracket(string s)
        {
            return s.StartsWith("[") ? s.Substring(1, s.Length - 2) : s;
        }

        public static string Join(List<Tok> t)
        {
            return string.Join(" ", t.ConvertAll(x => x.S));
        }
    }

    /// <summary>A statement: Kind is block, if, declare, set, return, exec, param or sql.</summary>
    class Stmt
    {
        public string Kind;
        public string Name;
        public string Type;
        public List<Tok> T;
        public List<Stmt> Body;
        public Stmt Then, Else;
    }

    class Proc
    {
        public string Name;
        public List<Stmt> Params = new List<Stmt>();
        public List<Stmt> Body;
    }

    class Parser
    {
        static readonly HashSet<string> Starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select", "insert", "update", "delete", "declare", "set", "if", "else", "begin", "end",
            "return", "while", "exec", "execute", "create", "drop", "alter", "print", "truncate"
        };

        readonly List<Tok> _t;
        int _p;

        public Parser(List<Tok> t)
        {
            _t = t;
        }

        bool Eof { get { return _p >= _t.Count; } }

        Tok Peek(int o = 0)
        {
            return _p + o < _t.Count ? _t[_p + o] : null;
        }

        public static bool Is(Tok t, string w)
        {
            return t != null && (t.K == 'w' || t.K == 'p') && string.Equals(t.S, w, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsProc(List<Tok> t)
        {
            return t.Count > 2 && (Is(t[0], "create") || Is(t[0], "alter")) && (Is(t[1], "proc") || Is(t[1], "procedure"));
        }

        bool Accept(string w)
        {
            if (!Is(Peek(), w)) return false;
            _p++;
            return true;
        }

        void Expect(string w)
        {
            if (!Accept(w)) throw Syntax();
        }

        SqlError Syntax()
        {
            return new SqlError(102, "Incorrect syntax near '" + (Eof ? "end of batch" : Peek().S) + "'.");
        }

        bool AtStart()
        {
            return Eof || Is(Peek(), ";") || (Peek().K == 'w' && Starts.Contains(Peek().S));
        }

        public List<Stmt> All()
        {
            List<Stmt> r = new List<Stmt>();
            while (!Eof)
            {
                Stmt s = Statement();
                if (s != null) r.Add(s);
            }
            return r;
        }

        Stmt Statement()
        {
            Tok t = Peek();
            if (Accept(";")) return null;
            if (t == null || t.K != 'w') throw Syntax();
            string k = t.S.ToLowerInvariant();
            switch (k)
            {
                case "begin":
                    _p++;
                    Stmt b = new Stmt { Kind = "block", Body = new List<Stmt>() };
                    while (!Accept("end"))
                    {
                        if (Eof) throw Syntax();
                        Stmt s = Statement();
                        if (s != null) b.Body.Add(s);
                    }
                    return b;
                case "if":
                    _p++;
                    Stmt c = new Stmt { Kind = k, T = Collect(null) };
                    c.Then = Statement();
                    if (Accept("else")) c.Else = Statement();
                    return c;
                case "declare":
                    _p++;
                    Stmt d = new Stmt { Kind = "block", Body = new List<Stmt>() };
                    do
                    {
                        Stmt v = new Stmt { Kind = "declare", Name = Var() };
                        Accept("as");
                        v.Type = TypeName();
                        if (Accept("=")) v.T = Collect(null);
                        d.Body.Add(v);
                    }
                    while (Accept(","));
                    return d;
                case "set":
                    _p++;
                    if (Peek() != null && Peek().K == 'v')
                    {
                        Stmt s = new Stmt { Kind = "set", Name = Var() };
                        Expect("=");
                        s.T = Collect(null);
                        return s;
                    }
                    // SET of an option such as NOCOUNT, which T-SQL accepts, is a syntax error
                    // here. Only SET @variable = expression is read.
                    throw Syntax();
                case "return":
                    _p++;
                    return new Stmt { Kind = "return", T = AtStart() ? null : Collect(null) };
                case "exec":
                case "execute":
                    _p++;
                    // EXEC reads just a procedure name and no arguments, where T-SQL passes
                    // arguments after the name.
                    return new Stmt { Kind = "exec", Name = ProcName() };
                case "select":
                case "insert":
                case "update":
                case "delete":
                case "create":
                case "drop":
                case "alter":
                case "truncate":
                    return new Stmt { Kind = "sql", T = Collect(k) };
                default:
                    if (_p > 0) throw Syntax();
                    return new Stmt { Kind = "exec", Name = ProcName() };   // a batch that starts with a procedure name runs it
            }
        }

        string Var()
        {
            if (Eof || Peek().K != 'v') throw Syntax();
            return _t[_p++].S;
        }

        /// <summary>Tokens up to the next statement; kind names the statement they belong to, null for an expression.</summary>
        List<Tok> Collect(string kind)
        {
            List<Tok> r = new List<Tok>();
            if ((kind == "create" || kind == "alter") && IsProc(_t.GetRange(_p, _t.Count - _p)))
            {
                r.AddRange(_t.GetRange(_p, _t.Count - _p));     // a procedure takes the rest of its batch
                _p = _t.Count;
                return r;
            }
            int depth = 0, cases = 0;
            bool own = kind == "update" || kind == "insert";
            for (; !Eof; _p++)
            {
                Tok t = Peek();
                if (Is(t, "(")) depth++;
                else if (Is(t, ")")) depth--;
                else if (Is(t, ";") && depth == 0) break;
                else if (Is(t, "case")) cases++;
                else if (Is(t, "end") && cases > 0) cases--;
                else if (depth == 0 && cases == 0 && r.Count > 0 && t.K == 'w' && Starts.Contains(t.S))
                {
                    // UPDATE's own SET and INSERT's own SELECT continue the statement
                    if (!own || !((kind == "update" && Is(t, "set")) || (kind == "insert" && Is(t, "select")))) break;
                    own = false;
                }
                if (Is(t, "values")) own = false;
                r.Add(t);
            }
            if (r.Count == 0) throw Syntax();
            return r;
        }

        /// <summary>A type name with its length, e.g. varchar(16).</summary>
        public string TypeName()
        {
            if (Eof || Peek().K != 'w') throw Syntax();
            string s = Tok.Unbracket(_t[_p++].S);
            if (Accept("("))
            {
                s += "(";
                while (!Accept(")"))
                {
                    if (Eof) throw Syntax();
                    s += _t[_p++].S;
                }
                s += ")";
            }
            return s;
        }

        /// <summary>A procedure name, possibly owner-qualified and bracketed: the last part.</summary>
        string ProcName()
        {
            if (Eof || Peek().K != 'w') throw Syntax();
            string n = _t[_p++].S;
            while (Accept(".")) n = _t[_p++].S;
            return Tok.Unbracket(n);
        }

        /// <summary>CREATE PROCEDURE name @p type [= default], ... AS body.</summary>
        public Proc Procedure()
        {
            _p += 2;
            Proc pr = new Proc { Name = ProcName() };
            bool paren = Accept("(");
            while (!Eof && Peek().K == 'v')
            {
                Stmt p = new Stmt { Kind = "param", Name = Var() };
                Accept("as");
                p.Type = TypeName();
                if (Accept("="))
                {
                    p.T = new List<Tok>();
                    while (!Eof && !Is(Peek(), ",") && !Is(Peek(), ")") && !Is(Peek(), "as"))
                    {
                        p.T.Add(_t[_p++]);
                    }
                }
                // OUTPUT and READONLY after a parameter's type are not read, so the Expect("as")
                // below fails on them, where T-SQL accepts them.
                pr.Params.Add(p);
                if (!Accept(",")) break;
            }
            if (paren) Expect(")");
            Expect("as");
            pr.Body = All();
            return pr;
        }
    }
}
