// Stand-in for the SQL Anywhere ADO.NET provider (Sap.Data.SQLAnywhere), handing the work to MariaDB through
// MySqlConnector. This file rewrites the SQL Anywhere syntax the Connector sends into MariaDB syntax:
// owner prefix GarreraSystem., "ident" quoting, AS 'alias', CAST(.. AS UNIQUEIDENTIFIER), ? and :Name parameters,
// IF .. THEN .. ELSE .. END IF / ENDIF expressions, ||, TOP n START AT m, procedures in FROM, and select-list
// aliases used in WHERE (SQL Anywhere allows that, MariaDB does not).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sap.Data.SQLAnywhere
{
    internal enum TokKind { Space, Comment, Str, QuotedId, Word, Number, Positional, Named, Punct }

    internal sealed class Tok
    {
        public TokKind Kind;
        public string Text, Pre = "", Post = "";
        public int Pos, Depth, Match;
        public bool Significant => Kind != TokKind.Space && Kind != TokKind.Comment && Text.Length > 0;
    }

    /// <summary>A procedure called in FROM: run first, its rows put in the statement as a derived table
    /// (replacing Placeholder), or projected on the client when it is the whole statement.</summary>
    internal sealed class ProcRef
    {
        public string Name, Args, Placeholder;
        public List<(string Name, string Type)> Columns;        // from WITH (...) as CAST types, else inferred
        public List<(string Source, string Output)> Projection; // null: every column
    }

    internal sealed class Translation
    {
        public string Sql;
        public readonly List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();
        public readonly List<ProcRef> Procs = new List<ProcRef>();
        public ProcRef Whole; // the statement is only "select cols from P(args)"

        public string Bind(object value)
        {
            string name = "@__sa" + Values.Count;
            Values.Add(new KeyValuePair<string, object>(name, ToDb(value)));
            return name;
        }

        /// <summary>
        /// A Guid is bound as its 36-character string form, matching the CHAR(36) that CAST .. AS
        /// UNIQUEIDENTIFIER becomes here. A null value is bound as DBNull.
        /// </summary>
        internal static object ToDb(object value) => value == null ? DBNull.Value : value is Guid g ? g.ToString() : value;
    }

    internal sealed class SqlTranslator
    {
        private static readonly string[] TwoChar = { "||", "<=", ">=", "<>", "!=", ":=" };
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "AS", "FROM", "WHERE", "AND", "OR", "NOT", "THEN", "ELSE", "WHEN", "CASE", "END", "SELECT", "ON", "LIKE", "IS",
          "IN", "BETWEEN", "SET", "VALUES", "ORDER", "GROUP", "BY", "HAVING", "INTO", "DISTINCT", "RETURN", "UNION", "JOIN" };
        private static readonly HashSet<string> StopPunct = new HashSet<string> { ",", ";", "=", "<", ">", "<=", ">=", "<>", "!=", ":=" };
        private static readonly HashSet<string> NotAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "ON", "WHERE", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "CROSS", "FULL", "NATURAL", "ORDER", "GROUP", "HAVING",
          "LIMIT", "UNION", "WITH", "KEY", "USING", "WINDOW", "FOR", "INTO", "LOCK", "STRAIGHT_JOIN" };

        private readonly List<Tok> _all;
        private List<Tok> S;
        private readonly Translation _tr = new Translation();

        private SqlTranslator(string sql) { _all = Tokenize(sql); Rebuild(); }

        public static Translation Translate(string sql, SAParameterCollection parameters)
        {
            var t = new SqlTranslator(sql ?? "");
            t.LocalRewrites(parameters);
            t.IfToCase();
            t.Rebuild();
            t.Concat();
            t.Top();
            t.Rebuild();
            bool select = t.Is(0, "SELECT");
            if (select && t.ProcsInFrom()) return t._tr;
            t.Rebuild();
            if (select) t.AliasesInWhere();
            t._tr.Sql = string.Concat(t._all.Select(x => x.Pre + x.Text + x.Post));
            return t._tr;
        }

        // ---------------------------------------------------------------- tokens

        private static char At(string s, int i) => i >= 0 && i < s.Length ? s[i] : '\0';
        private static bool WordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

        private static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int start = i;
                TokKind k;
                if (char.IsWhiteSpace(c)) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; k = TokKind.Space; }
                else if (c == '-' && At(s, i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; k = TokKind.Comment; }
                else if (c == '/' && At(s, i + 1) == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; k = TokKind.Comment; }
                else if (c == '\'' || c == '"' || c == '`')
                {
                    i++;
                    while (i < s.Length)
                    {
                        if (c == '\'' && s[i] == '\\') i += 2;
                        else if (s[i] == c && At(s, i + 1) == c) i += 2;
                        else if (s[i] == c) { i++; break; }
                        else i++;
                    }
                    i = Math.Min(i, s.Length);
                    k = c == '\'' ? TokKind.Str : TokKind.QuotedId;
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(s, i + 1)))) { while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++; k = TokKind.Number; }
                else if (WordChar(c)) { while (i < s.Length && WordChar(s[i])) i++; k = TokKind.Word; }
                else if (c == '?') { i++; k = TokKind.Positional; }
                else if (c == ':' && (char.IsLetter(At(s, i + 1)) || At(s, i + 1) == '_') && At(s, i - 1) != ':') { i++; while (i < s.Length && WordChar(s[i])) i++; k = TokKind.Named; }
                else { i += i + 1 < s.Length && TwoChar.Contains(s.Substring(i, 2)) ? 2 : 1; k = TokKind.Punct; }
                string text = s.Substring(start, i - start);
                // MariaDB takes "--" as the start of a comment only when whitespace or a control
                // character follows it. A comment written as "--note" therefore becomes "-- note",
                // which SQL Anywhere does not need.
                if (k == TokKind.Comment && text.StartsWith("--") && text.Length > 2 && !char.IsWhiteSpace(text[2])) text = "-- " + text.Substring(2);
                list.Add(new Tok { Kind = k, Text = text, Pos = list.Count });
            }
            return list;
        }

        /// <summary>Recomputes the significant tokens, their paren depth and matching parens.</summary>
        private void Rebuild()
        {
            S = _all.Where(t => t.Significant).ToList();
            var open = new Stack<int>();
            int d = 0;
            for (int i = 0; i < S.Count; i++)
            {
                var t = S[i];
                t.Match = -1;
                if (P(i, "(")) { t.Depth = d++; open.Push(i); }
                else if (P(i, ")")) { d = Math.Max(0, d - 1); t.Depth = d; if (open.Count > 0) { int o = open.Pop(); t.Match = o; S[o].Match = i; } }
                else t.Depth = d;
            }
        }

        private bool Is(int i, string word) => i >= 0 && i < S.Count && S[i].Kind == TokKind.Word && S[i].Text.Equals(word, StringComparison.OrdinalIgnoreCase);
        private bool P(int i, string punct) => i >= 0 && i < S.Count && S[i].Kind == TokKind.Punct && S[i].Text == punct;
        private bool Ident(int i) => i >= 0 && i < S.Count && (S[i].Kind == TokKind.Word || S[i].Kind == TokKind.QuotedId);

        internal static string Unquote(string text)
        {
            if (text.Length < 2 || (text[0] != '"' && text[0] != '`' && text[0] != '\'')) return text;
            string q = text[0].ToString();
            return text.Substring(1, text.Length - 2).Replace(q + q, q);
        }

        internal static string Q(string name) => "`" + name.Replace("`", "``") + "`";

        /// <summary>Text of significant tokens from..to (inclusive) with everything between them.</summary>
        private string Render(int from, int to)
        {
            if (from > to) return "";
            return string.Concat(_all.Skip(S[from].Pos).Take(S[to].Pos - S[from].Pos + 1).Select(t => t.Pre + t.Text + t.Post));
        }

        // ---------------------------------------------------------------- passes

        /// <summary>Owner prefix, "ident", AS 'alias', AS UNIQUEIDENTIFIER, ? and :Name parameters.</summary>
        private void LocalRewrites(SAParameterCollection parameters)
        {
            int positional = 0;
            for (int i = 0; i < S.Count; i++)
            {
                var t = S[i];
                if (Ident(i) && Unquote(t.Text).Equals("GarreraSystem", StringComparison.OrdinalIgnoreCase) && P(i + 1, ".") && S[i + 1].Pos == t.Pos + 1)
                {
                    t.Text = S[i + 1].Text = "";
                    i++;
                }
                else if (t.Kind == TokKind.QuotedId && t.Text[0] == '"') t.Text = Q(Unquote(t.Text));
                else if (t.Kind == TokKind.Str && Is(i - 1, "AS")) t.Text = Q(Unquote(t.Text));
                else if ((Is(i, "UNIQUEIDENTIFIER") || Is(i, "UNIQUEIDENTIFIERSTR")) && Is(i - 1, "AS")) t.Text = "CHAR(36)";
                else if (t.Kind == TokKind.Positional)
                {
                    if (positional >= parameters.Count)
                        throw new SAException("Not enough values for host variables", -188, "07002");
                    t.Text = _tr.Bind(parameters[positional++].Value);
                }
                else if (t.Kind == TokKind.Named)
                {
                    var p = parameters.Find(t.Text.Substring(1));
                    if (p != null) t.Text = _tr.Bind(p.Value);
                }
            }
        }

        private bool IsIfFunction(int i)
        {
            if (!P(i + 1, "(") || S[i + 1].Match < 0) return false;
            for (int j = i + 2; j < S[i + 1].Match; j++)
                if (P(j, ",") && S[j].Depth == S[i + 1].Depth + 1) return true;
            return false;
        }

        private bool OpensIf(int i) => Is(i, "IF") && !Is(i - 1, "END") && !IsIfFunction(i);

        /// <summary>IF c THEN a [ELSE b] END IF / ENDIF as an expression becomes CASE WHEN c THEN a [ELSE b] END.
        /// An IF whose body holds a ';' is a statement (procedure bodies in scripts) and stays.</summary>
        private void IfToCase()
        {
            for (int i = 0; i < S.Count; i++)
            {
                if (!OpensIf(i)) continue;
                int d = S[i].Depth, nest = 0, then = -1, end = -1;
                for (int j = i; j < S.Count; j++)
                {
                    if (P(j, ";") || (P(j, ")") && S[j].Depth < d)) break;
                    if (S[j].Depth != d) continue;
                    if (OpensIf(j) || Is(j, "CASE")) nest++;
                    else if (Is(j, "THEN") && nest == 1 && then < 0) then = j;
                    else if (Is(j, "ENDIF") || Is(j, "END"))
                    {
                        if (--nest == 0) { end = j; break; }
                    }
                }
                if (then < 0 || end < 0) continue;
                S[i].Text = "CASE";
                S[i].Post = " WHEN" + S[i].Post;
                S[end].Text = "END";
                if (Is(end + 1, "IF")) S[end + 1].Text = "";
            }
        }

        private bool Stop(int i) => S[i].Kind == TokKind.Word ? StopWords.Contains(S[i].Text) : S[i].Kind == TokKind.Punct && StopPunct.Contains(S[i].Text);

        private int MatchCase(int i, int step)
        {
            int nest = 0;
            for (int j = i; j >= 0 && j < S.Count; j += step)
            {
                if (S[j].Depth != S[i].Depth) continue;
                if (Is(j, step > 0 ? "CASE" : "END")) nest++;
                else if (Is(j, step > 0 ? "END" : "CASE") && --nest == 0) return j;
            }
            return step > 0 ? S.Count - 1 : 0;
        }

        /// <summary>a || b || c becomes CONCAT_WS('', a, b, c): NULL operands are skipped as SQL Anywhere does.</summary>
        private void Concat()
        {
            for (int k = 0; k < S.Count; k++)
            {
                if (!P(k, "||")) continue;
                int d = S[k].Depth, a = k - 1;
                while (a >= 0)
                {
                    if (P(a, ")") && S[a].Match >= 0) { a = S[a].Match - 1; continue; }
                    if (Is(a, "END")) { a = MatchCase(a, -1) - 1; continue; }
                    if (S[a].Depth != d || P(a, "(") || Stop(a)) break;
                    a--;
                }
                var ops = new List<int>();
                int b = k;
                while (P(b, "||"))
                {
                    ops.Add(b);
                    int e = b + 1;
                    while (e < S.Count)
                    {
                        if (P(e, "(") && S[e].Match > 0) { e = S[e].Match + 1; continue; }
                        if (Is(e, "CASE")) { e = MatchCase(e, 1) + 1; continue; }
                        if (S[e].Depth != d || P(e, ")") || P(e, "||") || Stop(e)) break;
                        e++;
                    }
                    b = e;
                }
                S[a + 1].Pre = "CONCAT_WS('', " + S[a + 1].Pre;
                foreach (int o in ops) S[o].Text = ",";
                S[b - 1].Post += ")";
            }
        }

        /// <summary>SELECT [DISTINCT] TOP n [START AT m] becomes ... LIMIT n OFFSET m-1 at the end of that select.</summary>
        private void Top()
        {
            for (int i = 0; i < S.Count; i++)
            {
                if (!Is(i, "SELECT")) continue;
                int j = Is(i + 1, "DISTINCT") ? i + 2 : i + 1;
                if (!Is(j, "TOP") || j + 1 >= S.Count || S[j + 1].Kind != TokKind.Number) continue;
                string n = S[j + 1].Text;
                S[j].Text = S[j + 1].Text = "";
                long m = 1;
                if (Is(j + 2, "START") && Is(j + 3, "AT") && j + 4 < S.Count && S[j + 4].Kind == TokKind.Number)
                {
                    m = long.Parse(S[j + 4].Text, CultureInfo.InvariantCulture);
                    S[j + 2].Text = S[j + 3].Text = S[j + 4].Text = "";
                }
                int d = S[i].Depth, last = S.Count - 1;
                for (int e = i + 1; e < S.Count; e++)
                    if ((P(e, ")") && S[e].Depth < d) || (P(e, ";") && S[e].Depth == d)) { last = e - 1; break; }
                while (last > i && S[last].Text.Length == 0) last--;
                // START AT counts rows from 1, so TOP 10 START AT 21 becomes LIMIT 10 OFFSET 20,
                // and START AT 1 (or no START AT) adds no OFFSET. The clause goes after the last
                // non-empty token before the select's closing parenthesis or ';'.
                S[last].Post += " LIMIT " + n + (m > 1 ? " OFFSET " + (m - 1) : "");
            }
        }

        /// <summary>FROM/JOIN P(args) [WITH (coldefs)] [alias]. Returns true when the whole statement is
        /// "select * | c1, c2 from P(args)", which becomes a CALL plus a projection on the client.</summary>
        private bool ProcsInFrom()
        {
            for (int i = 0; i + 2 < S.Count; i++)
            {
                if (!(Is(i, "FROM") || Is(i, "JOIN")) || !Ident(i + 1) || !P(i + 2, "(") || S[i + 2].Match < 0
                    || Is(i + 1, "JSON_TABLE") || Is(i + 1, "LATERAL")) continue;
                int close = S[i + 2].Match, last = close;
                var proc = new ProcRef
                {
                    Name = Unquote(S[i + 1].Text),
                    Args = Render(i + 3, close - 1),
                    Placeholder = "{{__sa_proc" + _tr.Procs.Count + "}}"
                };
                if (Is(close + 1, "WITH") && P(close + 2, "(") && S[close + 2].Match > 0)
                {
                    last = S[close + 2].Match;
                    proc.Columns = new List<(string, string)>();
                    foreach (var (a, b) in Items(close + 3, last - 1))
                        proc.Columns.Add((Unquote(S[a].Text), MapSaType(Render(a + 1, b))));
                }
                bool rest = last + 1 < S.Count && !(last + 2 == S.Count && P(last + 1, ";"));
                if (i == FirstFrom() && !rest && proc.Columns == null && TryProjection(i, out var projection))
                {
                    proc.Projection = projection;
                    _tr.Whole = proc;
                    return true;
                }
                bool alias = Is(last + 1, "AS") || (last + 1 < S.Count && S[last + 1].Kind == TokKind.QuotedId)
                             || (last + 1 < S.Count && S[last + 1].Kind == TokKind.Word && !NotAlias.Contains(S[last + 1].Text));
                S[i + 1].Text = proc.Placeholder + (alias ? "" : " " + Q(proc.Name));
                for (int p = S[i + 1].Pos + 1; p <= S[last].Pos; p++) { _all[p].Text = _all[p].Pre = _all[p].Post = ""; }
                _tr.Procs.Add(proc);
                i = last;
            }
            return false;
        }

        private int FirstFrom()
        {
            for (int i = 0; i < S.Count; i++) if (S[i].Depth == 0 && Is(i, "FROM")) return i;
            return -1;
        }

        /// <summary>Comma-separated items (at the depth of the first token) between from..to, as (first, last).</summary>
        private List<(int, int)> Items(int from, int to)
        {
            var list = new List<(int, int)>();
            if (from > to) return list;
            int d = S[from].Depth, a = from;
            for (int j = from; j <= to + 1; j++)
                if (j == to + 1 || (P(j, ",") && S[j].Depth == d)) { list.Add((a, j - 1)); a = j + 1; }
            return list;
        }

        private bool TryProjection(int from, out List<(string, string)> projection)
        {
            projection = null;
            if (from == 2 && P(1, "*")) return true;
            projection = new List<(string, string)>();
            foreach (var (a, b) in Items(1, from - 1))
            {
                if (a == b && Ident(a)) projection.Add((Unquote(S[a].Text), Unquote(S[a].Text)));
                else if (b == a + 2 && Ident(a) && Is(a + 1, "AS") && Ident(b)) projection.Add((Unquote(S[a].Text), Unquote(S[b].Text)));
                else return false;
            }
            return projection.Count > 0;
        }

        /// <summary>SQL Anywhere resolves select-list aliases in WHERE; MariaDB does not, so an alias used in
        /// the top-level WHERE is replaced by its expression.</summary>
        private void AliasesInWhere()
        {
            int from = FirstFrom();
            if (from < 0) return;
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (a, b) in Items(Is(1, "DISTINCT") ? 2 : 1, from - 1))
                if (b - a >= 2 && Is(b - 1, "AS") && Ident(b)) aliases[Unquote(S[b].Text)] = Render(a, b - 2);
            int w = -1;
            for (int j = from; j < S.Count && w < 0; j++) if (S[j].Depth == 0 && Is(j, "WHERE")) w = j;
            if (w < 0 || aliases.Count == 0) return;
            for (int j = w + 1; j < S.Count; j++)
            {
                if (S[j].Depth == 0 && (Is(j, "ORDER") || Is(j, "GROUP") || Is(j, "HAVING") || Is(j, "LIMIT") || Is(j, "UNION") || P(j, ";"))) break;
                if (Ident(j) && !P(j - 1, ".") && !P(j + 1, ".") && !P(j + 1, "(") && aliases.TryGetValue(Unquote(S[j].Text), out var expr))
                    S[j].Text = "(" + expr + ")";
            }
        }

        /// <summary>SQL Anywhere column type (from a WITH clause) to a MariaDB CAST type.</summary>
        internal static string MapSaType(string saType)
        {
            string s = Regex.Replace(saType.Trim().ToLowerInvariant(), @"\s+", " ");
            int paren = s.IndexOf('(');
            string args = paren >= 0 ? s.Substring(paren).Replace(" ", "") : "";
            string b = (paren >= 0 ? s.Substring(0, paren) : s).Trim();
            switch (b)
            {
                case "integer": case "int": case "smallint": case "tinyint": case "bigint": case "bit": return "SIGNED";
                case "unsigned int": case "unsigned integer": case "unsigned smallint": case "unsigned bigint": return "UNSIGNED";
                case "numeric": case "decimal": return "DECIMAL" + (args.Length > 0 ? args : "(30,6)");
                case "money": return "DECIMAL(19,4)";
                case "smallmoney": return "DECIMAL(10,4)";
                case "double": case "double precision": case "float": case "real": return "DOUBLE";
                case "date": return "DATE";
                case "time": return "TIME(6)";
                case "datetime": case "timestamp": case "smalldatetime": return "DATETIME(6)";
                case "binary": case "varbinary": case "long binary": case "image": return "BINARY";
                case "uniqueidentifier": case "uniqueidentifierstr": return "CHAR(36)";
                default: return "CHAR"; // char, varchar, nchar, long varchar, text, xml, ...
            }
        }
    }
}
