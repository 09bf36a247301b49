// Part of the SQL Server stand-in: rewrites the T-SQL forms that the tools send into SQLite's
// dialect, runs the statements, and turns SQLite's values into the .NET types of the columns'
// declared SQL Server types.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static class TSql
    {
        internal enum Kind { Word, Ident, Str, Num, Var, Op, Raw }

        internal sealed class Token
        {
            public Kind K;
            public string Text;
            public Token(Kind k, string text) { K = k; Text = text; }
            public bool Is(string word) => (K == Kind.Word || K == Kind.Op) && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
            public bool IsName => K == Kind.Word || K == Kind.Ident;
            public override string ToString() => K == Kind.Ident ? "\"" + Text.Replace("\"", "\"\"") + "\"" : Text;
        }

        const string Now = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        internal static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && At(sql, i + 1) == '*') { i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = i < 0 ? sql.Length : i + 2; continue; }
                if ((c == 'N' || c == 'n') && At(sql, i + 1) == '\'') { i++; continue; }
                if (c == '\'')
                {
                    i++;
                    while (i < sql.Length && !(sql[i] == '\'' && At(sql, i + 1) != '\'')) i += sql[i] == '\'' ? 2 : 1;
                    tokens.Add(new Token(Kind.Str, sql.Substring(start, Math.Min(i + 1, sql.Length) - start)));
                    i++;
                }
                else if (c == '[' || c == '"')
                {
                    int end = sql.IndexOf(c == '[' ? ']' : '"', i + 1);
                    tokens.Add(new Token(Kind.Ident, sql.Substring(i + 1, end - i - 1)));
                    i = end + 1;
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '@' || sql[i] == '$')) i++;
                    tokens.Add(new Token(c == '@' ? Kind.Var : Kind.Word, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new Token(Kind.Num, sql.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    int len = two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||" ? 2 : 1;
                    tokens.Add(new Token(Kind.Op, sql.Substring(i, len)));
                    i += len;
                }
            }
            return tokens;
        }

        static char At(string s, int i) => i < s.Length ? s[i] : '\0';

        static string Unquote(string name) => name.Trim().Trim('[', ']', '"');

        static readonly string[] StatementStarts = { "select", "insert", "update", "delete", "declare", "set", "if", "else", "begin", "end" };

        /// <summary>
        /// The end (exclusive) of the statement that starts at start, in a batch whose statements
        /// may or may not end with ';'. A WITH takes the statement that its CTEs serve; IF takes its condition, one statement or BEGIN ... END
        /// block, and an ELSE part.
        /// </summary>
        static int StatementEnd(List<Token> t, int start)
        {
            if (t[start].Is("if"))
            {
                int end = StatementEnd(t, ConditionEnd(t, start + 1));
                return end < t.Count && t[end].Is("else") ? StatementEnd(t, end + 1) : end;
            }
            bool begin = t[start].Is("begin"), with = t[start].Is("with"), insert = t[start].Is("insert"), update = t[start].Is("update");
            int depth = 0, blocks = 0;
            for (int i = start + 1; i < t.Count; i++)
            {
                Token x = t[i];
                if (x.Is("(")) depth++;
                else if (x.Is(")")) depth--;
                if (depth > 0) continue;
                if (x.Is(";") && !begin) return i;
                if (x.Is("case") || (begin && x.Is("begin"))) { blocks++; continue; }
                if (x.Is("end") && blocks > 0) { blocks--; continue; }
                if (begin)
                {
                    if (x.Is("end")) return i + 1;
                    continue;
                }
                if (blocks > 0 || Array.FindIndex(StatementStarts, x.Is) < 0) continue;
                if (with)
                {
                    with = false;
                    insert = x.Is("insert");
                    update = x.Is("update");
                    continue;
                }
                if (x.Is("select") && (insert || t[i - 1].Is("union") || t[i - 1].Is("all")))
                {
                    insert = false;
                    continue;
                }
                if (x.Is("set") && update)
                {
                    update = false;
                    continue;
                }
                return i;
            }
            return t.Count;
        }

        /// <summary>The end of an IF condition: the first statement keyword outside parentheses.</summary>
        static int ConditionEnd(List<Token> t, int start)
        {
            int depth = 0, i = start;
            for (; i < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")")) depth--;
                else if (depth == 0 && Array.FindIndex(StatementStarts, t[i].Is) >= 0) break;
            }
            return i;
        }

        static void Rewrite(SqlConnection connection, List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                // db.dbo.name and [db].[dbo].[name]; db.INFORMATION_SCHEMA.columns and INFORMATION_SCHEMA.columns.
                if (t[i].IsName && Next(t, i + 1, ".") && i + 4 < t.Count && t[i + 2].IsName && t[i + 3].Is(".") && t[i + 4].IsName)
                {
                    Token name = t[i + 4];
                    string owner = t[i + 2].Text, schema = connection.SchemaOf(t[i].Text);
                    t.RemoveRange(i, 5);
                    t.InsertRange(i, QualifiedName(schema, owner, name));
                    continue;
                }
                if (t[i].Is("INFORMATION_SCHEMA") && Next(t, i + 1, ".") && i + 2 < t.Count && t[i + 2].IsName)
                {
                    Token name = t[i + 2];
                    t.RemoveRange(i, 3);
                    t.InsertRange(i, QualifiedName("main", "INFORMATION_SCHEMA", name));
                    continue;
                }
                // Only a + with a string literal on either side becomes SQLite's ||; a + between
                // two text columns or variables stays numeric addition in SQLite, while SQL Server
                // would join the strings. sysobjects and syscolumns offer only the columns id and
                // name, so other columns of SQL Server's views, such as xtype, can't be selected.
                Token tok = t[i];
                if (tok.Is("select"))
                    Top(t, i);
                // object_id gives 1 for an existing table or view of that name and null otherwise,
                // so it serves tests such as IS NULL, not SQL Server's real object ids.
                if (tok.Is("object_id") && Next(t, i + 1, "(") && i + 3 < t.Count && t[i + 2].K == Kind.Str && t[i + 3].Is(")"))
                {
                    string[] parts = t[i + 2].Text.Trim('\'').Split('.');
                    string schema = parts.Length >= 3 ? connection.SchemaOf(Unquote(parts[0])) : "main";
                    string table = Unquote(parts[^1]).Replace("'", "''");
                    t.RemoveRange(i, 4);
                    t.Insert(i, new Token(Kind.Raw, $"(select 1 from {schema}.sqlite_master where type in ('table', 'view') and name = '{table}' collate nocase)"));
                }
                else if ((tok.Is("sysobjects") || tok.Is("syscolumns")) && !(i > 0 && t[i - 1].Is(".")))
                    t[i] = new Token(Kind.Raw, tok.Is("sysobjects")
                        ? "(select rowid as id, name from main.sqlite_master where type in ('table', 'view'))"
                        : "(select m.rowid as id, p.name as name from main.sqlite_master m join pragma_table_info(m.name, 'main') p where m.type = 'table')");
                else if (tok.Is("scope_identity") && Next(t, i + 1, "("))
                    t[i] = new Token(Kind.Word, "last_insert_rowid");
                else if (tok.Is("current_timestamp"))
                    t[i] = new Token(Kind.Raw, Now);
                else if (tok.Is("clustered"))
                    t.RemoveAt(i--);
                else if (tok.Is("constraint") && i + 2 < t.Count && t[i + 2].Is("default"))
                    t.RemoveRange(i--, 2);
                else if (tok.Is("varchar") && Next(t, i + 1, "(") && i + 3 < t.Count && t[i + 2].Is("max"))
                    t.RemoveRange(i + 1, 3);
                else if (tok.Is("convert") && Next(t, i + 1, "("))
                    ConvertCall(t, i);
                else if (tok.Is("for") && Next(t, i + 1, "xml") && Next(t, i + 2, "path"))
                    ForXmlPath(t, i);
                else if ((tok.Is("select") || tok.Is(",")) && i + 2 < t.Count && t[i + 1].IsName && t[i + 2].Is("=") && InSelectList(t, i))
                    Alias(t, i + 1);
                else if (tok.Is("+") && (t[i - 1].K == Kind.Str || (i + 1 < t.Count && t[i + 1].K == Kind.Str)))
                    t[i] = new Token(Kind.Op, "||");
                else if (tok.K == Kind.Var)
                    tok.Text = tok.Text.ToLowerInvariant();
            }
        }

        /// <summary>Whether the token at i is SELECT or a comma of a select list, before its FROM.</summary>
        static bool InSelectList(List<Token> t, int i)
        {
            for (int depth = 0; i >= 0; i--)
            {
                if (t[i].Is(")")) depth++;
                else if (t[i].Is("(") && --depth < 0) return false;
                else if (depth == 0 && t[i].Is("select")) return true;
                else if (depth == 0 && (t[i].Is("from") || t[i].Is("where") || t[i].Is("set") || t[i].Is("on"))) return false;
            }
            return false;
        }

        /// <summary>The select-list item name = expr becomes expr as name.</summary>
        static void Alias(List<Token> t, int at)
        {
            Token name = t[at];
            t.RemoveRange(at, 2);
            int end = at, depth = 0;
            for (; end < t.Count; end++)
            {
                if (t[end].Is("(")) depth++;
                else if (t[end].Is(")") && --depth < 0) break;
                else if (depth == 0 && (t[end].Is(",") || t[end].Is("from"))) break;
            }
            t.InsertRange(end, new[] { new Token(Kind.Word, "as"), name });
        }

        /// <summary>
        /// UPDATE a SET a.x = ... FROM T a JOIN U u ON c ... WHERE w becomes SQLite's
        /// UPDATE T AS a SET x = ... FROM U u ... WHERE (c) AND (w).
        /// </summary>
        static void UpdateFrom(List<Token> t)
        {
            if (t.Count < 4 || !t[0].Is("update") || !t[1].IsName || !t[2].Is("set")) return;
            string alias = t[1].Text;
            int from = -1, depth = 0;
            for (int i = 3; i < t.Count && from < 0; i++)
            {
                depth += t[i].Is("(") ? 1 : t[i].Is(")") ? -1 : 0;
                if (depth == 0 && t[i].Is("from")) from = i;
            }
            if (from < 0) return;
            int at = t.FindIndex(from, x => x.IsName && x.Text.Equals(alias, StringComparison.OrdinalIgnoreCase));
            int join = t.FindIndex(at, x => x.Is("join")), on = t.FindIndex(join, x => x.Is("on"));
            int end = t.FindIndex(on, x => x.Is("join") || x.Is("inner") || x.Is("left") || x.Is("where"));
            if (end < 0) end = t.Count;
            int where = t.FindIndex(on, x => x.Is("where"));
            var result = new List<Token> { t[0] };
            result.AddRange(t.GetRange(from + 1, at - from - 1));
            result.Add(new Token(Kind.Word, "as"));
            result.Add(t[1]);
            for (int i = 2; i < from; i++)
                if (!(t[i].IsName && t[i].Text.Equals(alias, StringComparison.OrdinalIgnoreCase) && Next(t, i + 1, ".") && (t[i - 1].Is("set") || t[i - 1].Is(","))))
                    result.Add(t[i]);
                else i++;
            result.Add(t[from]);
            result.AddRange(t.GetRange(join + 1, on - join - 1));
            result.AddRange(t.GetRange(end, (where < 0 ? t.Count : where) - end));
            result.Add(new Token(Kind.Word, "where"));
            result.Add(new Token(Kind.Op, "("));
            result.AddRange(t.GetRange(on + 1, end - on - 1));
            result.Add(new Token(Kind.Op, ")"));
            if (where >= 0)
            {
                result.Add(new Token(Kind.Word, "and"));
                result.Add(new Token(Kind.Op, "("));
                result.AddRange(t.GetRange(where + 1, t.Count - where - 1));
                result.Add(new Token(Kind.Op, ")"));
            }
            t.Clear();
            t.AddRange(result);
        }

        static bool Next(List<Token> t, int i, string op) => i < t.Count && t[i].Is(op);

        static IEnumerable<Token> QualifiedName(string schema, string owner, Token name)
        {
            if (owner.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) && name.Text.Equals("columns", StringComparison.OrdinalIgnoreCase))
            {
                string plain = schema.Trim('"');
                // Only these three columns exist, only tables are listed, and DATA_TYPE is the
                // declared type as written, such as varchar(50), while SQL Server also lists view
                // columns and gives varchar alone.
                return new[] { new Token(Kind.Raw, $"(select m.name as TABLE_NAME, p.name as COLUMN_NAME, p.type as DATA_TYPE from {schema}.sqlite_master m join pragma_table_info(m.name, '{plain}') p where m.type = 'table')") };
            }
            return new[] { new Token(Kind.Raw, schema), new Token(Kind.Op, "."), name };
        }

        /// <summary>SELECT [DISTINCT] TOP n / TOP(n): the limit moves to the end of that select.</summary>
        static void Top(List<Token> t, int select)
        {
            int at = select + 1;
            if (at < t.Count && (t[at].Is("distinct") || t[at].Is("all"))) at++;
            if (at >= t.Count || !t[at].Is("top")) return;
            int end = at + 2;
            if (t[at + 1].Is("("))
            {
                end = Close(t, at + 1) + 1;
            }
            var limit = t.GetRange(at + 1, end - at - 1);
            t.RemoveRange(at, end - at);
            int depth = 0, i = select;
            for (; i < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                if (t[i].Is(")") && --depth < 0) break;
            }
            t.Insert(i, new Token(Kind.Word, "limit"));
            t.InsertRange(i + 1, limit);
        }

        /// <summary>
        /// (SELECT [DISTINCT] expr FROM ... FOR XML PATH('')) joins the values of expr:
        /// (SELECT group_concat(v, '') FROM (SELECT [DISTINCT] expr AS v FROM ... ORDER BY 1)).
        /// </summary>
        static void ForXmlPath(List<Token> t, int at)
        {
            int open = at - 1;
            for (int depth = 0; open >= 0; open--)
            {
                if (t[open].Is(")")) depth++;
                else if (t[open].Is("(") && --depth < 0) break;
            }
            int from = open + 1;
            for (int depth = 0; from < at && !(depth == 0 && t[from].Is("from")); from++)
                depth += t[from].Is("(") ? 1 : t[from].Is(")") ? -1 : 0;
            t.RemoveRange(at, Close(t, at + 3) - at + 1);
            t.Insert(at, new Token(Kind.Raw, "order by 1)"));
            t.Insert(from, new Token(Kind.Raw, "as tsql_xml"));
            t.Insert(open + 1, new Token(Kind.Raw, "select group_concat(tsql_xml, '') from ("));
        }

        /// <summary>CONVERT(varchar(n), expr, style) becomes tsql_convert(expr, style).</summary>
        static void ConvertCall(List<Token> t, int at)
        {
            int comma = at + 2;
            for (int depth = 0; !(depth == 0 && t[comma].Is(",")); comma++)
                depth += t[comma].Is("(") ? 1 : t[comma].Is(")") ? -1 : 0;
            t[at] = new Token(Kind.Word, "tsql_convert");
            t.RemoveRange(at + 2, comma - at - 1);
        }

        /// <summary>A date in style 112 is yyyyMMdd; any other value or style gives the value as text.</summary>
        static object Convert(object value, object style)
        {
            // Any style other than 112 gives the value's text unchanged and the varchar length is
            // dropped, while SQL Server formats a date by its style, as 101 gives mm/dd/yyyy, and
            // cuts the text to that length.
            if (value == null || value == DBNull.Value) return null;
            return style is long code && code == 112 ? ToDateTime(value).ToString("yyyyMMdd") : System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static int Close(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                if (t[i].Is(")") && --depth == 0) return i;
            }
            return t.Count - 1;
        }

        internal static string Render(List<Token> tokens)
        {
            var sql = new StringBuilder();
            for (int i = 0; i < tokens.Count; i++)
            {
                Token t = tokens[i];
                bool tight = i == 0 || t.Is(")") || t.Is(",") || t.Is(".") || tokens[i - 1].Is("(") || tokens[i - 1].Is(".")
                    || (t.Is("(") && tokens[i - 1].K == Kind.Word);
                sql.Append(tight ? "" : " ").Append(t);
            }
            return sql.ToString();
        }

        /// <summary>Runs each statement of the batch; onResult sees every statement that gives rows.</summary>
        internal static int Execute(SqlConnection connection, string sql, SqlParameterCollection parameters, Action<SqliteDataReader> onResult)
        {
            var batch = new Batch { Connection = connection, OnResult = onResult };
            foreach (SqlParameter p in parameters)
            {
                string key = "@" + p.ParameterName.TrimStart('@').ToLowerInvariant();
                if (p.Value == null) throw new SqlException($"The parameterized query expects the parameter '{key}', which was not supplied.");
                if (!batch.Values.ContainsKey(key)) batch.Values[key] = ToSqlite(p.Value);
            }
            try
            {
                return Block(batch, Tokenize(sql));
            }
            finally
            {
                foreach (string table in batch.Tables.Values) connection.Exec($"drop table if exists temp.{table}");
            }
        }

        /// <summary>A batch's connection, parameters and variables, and table variables.</summary>
        sealed class Batch
        {
            public SqlConnection Connection;
            public Action<SqliteDataReader> OnResult;
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public readonly Dictionary<string, string> Tables = new Dictionary<string, string>();
        }

        static int Block(Batch batch, List<Token> t)
        {
            int changes = 0;
            for (int pos = 0; pos < t.Count;)
            {
                if (t[pos].Is(";")) { pos++; continue; }
                int end = StatementEnd(t, pos);
                changes += Statement(batch, t.GetRange(pos, end - pos));
                pos = end;
            }
            return changes;
        }

        /// <summary>
        /// Runs one statement: BEGIN ... END and IF ... ELSE run their parts; DECLARE of variables
        /// and table variables, SET @v = ... and SELECT @v = ... keep the value for the statements
        /// after it; the others are rewritten and run on SQLite.
        /// </summary>
        static int Statement(Batch batch, List<Token> t)
        {
            if (t[0].Is("begin"))
                return Block(batch, t.GetRange(1, t.Count - 2));
            // SET IDENTITY_INSERT is skipped and has no effect here, while under SQL Server it
            // decides whether explicit values may be inserted into an identity column.
            if (t[0].Is("set") && t.Count > 1 && t[1].Is("identity_insert"))
                return 0;
            if (t[0].Is("if"))
            {
                int condition = ConditionEnd(t, 1), then = StatementEnd(t, condition);
                object truth = Scalar(batch, t.GetRange(1, condition - 1), true);
                if (truth != DBNull.Value && System.Convert.ToInt64(truth) != 0)
                    return Statement(batch, t.GetRange(condition, then - condition));
                return then < t.Count ? Statement(batch, t.GetRange(then + 1, t.Count - then - 1)) : 0;
            }
            Rewrite(batch.Connection, t);
            UpdateFrom(t);
            for (int i = 0; i < t.Count; i++)
                if (t[i].K == Kind.Var && batch.Tables.TryGetValue(t[i].Text, out string table)) t[i] = new Token(Kind.Raw, "temp." + table);
            if (t[0].Is("declare"))
            {
                // Every variable a DECLARE names starts as NULL; an initial value, as in DECLARE
                // @n int = 5, is not applied, unlike SQL Server, which sets @n to 5.
                for (int i = 1; i < t.Count; i++)
                {
                    if (t[i].K != Kind.Var) continue;
                    if (i + 1 < t.Count && t[i + 1].Is("table"))
                    {
                        string name = "\"tsql_" + t[i].Text.TrimStart('@') + "\"";
                        int close = Close(t, i + 2);
                        batch.Tables[t[i].Text] = name;
                        batch.Connection.Exec($"drop table if exists temp.{name}; create temp table {name} {Render(t.GetRange(i + 2, close - i - 1))}");
                        i = close;
                    }
                    else batch.Values[t[i].Text] = DBNull.Value;
                }
                return 0;
            }
            if ((t[0].Is("set") || t[0].Is("select")) && t.Count > 2 && t[1].K == Kind.Var && t[2].Is("="))
            {
                // SELECT @v = expr FROM ... takes the first row and sets NULL when there is none,
                // while SQL Server assigns from the last row and leaves the variable unchanged
                // when no row is found.
                batch.Values[t[1].Text] = Scalar(batch, t.GetRange(3, t.Count - 3), false);
                return 0;
            }
            return Run(batch.Connection, Render(t), batch.Values, batch.OnResult);
        }

        /// <summary>The value of an expression, as SELECT expr gives it.</summary>
        static object Scalar(Batch batch, List<Token> expression, bool rewrite)
        {
            var select = new List<Token> { new Token(Kind.Word, "select") };
            select.AddRange(expression);
            if (rewrite) Rewrite(batch.Connection, select);
            object value = DBNull.Value;
            Run(batch.Connection, Render(select), batch.Values, r => { if (r.Read()) value = r.GetValue(0); });
            return value;
        }

        static int Run(SqlConnection connection, string sql, Dictionary<string, object> values, Action<SqliteDataReader> onResult)
        {
            using (var cmd = connection.Inner.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Transaction = connection.ActiveTransaction?.Inner;
                foreach (var v in values) cmd.Parameters.AddWithValue(v.Key, v.Value);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount > 0) onResult?.Invoke(reader);
                    while (reader.NextResult()) { }
                    return Math.Max(reader.RecordsAffected, 0);
                }
            }
        }

        static object ToSqlite(object value)
        {
            switch (value)
            {
                case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
                case bool b: return b ? 1 : 0;
                case Guid g: return g.ToString().ToUpperInvariant();
                case Enum e: return System.Convert.ToInt64(e);
                default: return value;
            }
        }

        internal static void RegisterFunctions(SqliteConnection connection)
        {
            connection.CreateFunction("tsql_convert", (object value, object style) => Convert(value, style));
        }

        /// <summary>The .NET type of a declared SQL Server column type; null when it follows the value.</summary>
        internal static Type DeclaredType(string declared)
        {
            if (string.IsNullOrEmpty(declared)) return null;
            string name = declared.ToLowerInvariant();
            int paren = name.IndexOf('(');
            if (paren >= 0) name = name.Substring(0, paren);
            switch (name.Trim())
            {
                case "int": return typeof(int);
                case "bigint": return typeof(long);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "datetime": case "datetime2": return typeof(DateTime);
                case "uniqueidentifier": return typeof(Guid);
                case "char": case "varchar": case "nvarchar": return typeof(string);
                default: return null;
            }
        }

        internal static object ToClr(object value, string declared)
        {
            if (value == null || value == DBNull.Value) return DBNull.Value;
            Type type = DeclaredType(declared);
            // A value whose declared type is none of those known, such as a computed expression,
            // comes back as an int whenever it is a long in int's range, while SQL Server gives a
            // bigint expression such as COUNT_BIG(*) as a long.
            if (type == null)
                return value is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : value;
            if (type == typeof(DateTime)) return ToDateTime(value);
            if (type == typeof(bool)) return value is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToInt64(value) != 0;
            if (type == typeof(Guid)) return value is byte[] b ? new Guid(b) : Guid.Parse(value.ToString());
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static readonly string[] DateFormats = { DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF" };

        internal static DateTime ToDateTime(object value)
        {
            if (value is DateTime d) return d;
            string text = System.Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
