// Part of the SQL Server stand-in: rewrites the T-SQL forms that the tools send into SQLite's
// dialect, runs the statements, and turns SQLite's values into the .NET types of the columns'
// declared SQL Server types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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

        /// <summary>Splits a batch into its statements, each rewritten for SQLite.</summary>
        internal static List<List<Token>> Translate(SqlConnection connection, string sql)
        {
            var statements = new List<List<Token>>();
            var current = new List<Token>();
            int depth = 0;
            foreach (Token t in Tokenize(sql))
            {
                if (t.Is("(")) depth++;
                if (t.Is(")")) depth--;
                if (t.Is(";") && depth == 0)
                {
                    if (current.Count > 0) statements.Add(current);
                    current = new List<Token>();
                }
                else current.Add(t);
            }
            if (current.Count > 0) statements.Add(current);
            foreach (var s in statements)
            {
                Rewrite(connection, s);
                UpdateFrom(s);
            }
            return statements;
        }

        static void Rewrite(SqlConnection connection, List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                // db.dbo.name, db..name and [db].[dbo].[name]; dbo.name; INFORMATION_SCHEMA.columns.
                if (t[i].IsName && Next(t, i + 1, ".") && (Next(t, i + 2, ".") || (i + 3 < t.Count && t[i + 2].IsName && t[i + 3].Is("."))))
                {
                    int nameAt = Next(t, i + 2, ".") ? i + 3 : i + 4;
                    string owner = nameAt == i + 4 ? t[i + 2].Text : "dbo";
                    if (nameAt < t.Count && t[nameAt].IsName)
                    {
                        Token name = t[nameAt];
                        string schema = connection.SchemaOf(t[i].Text);
                        t.RemoveRange(i, nameAt - i + 1);
                        t.InsertRange(i, QualifiedName(schema, owner, name));
                        continue;
                    }
                }
                if (t[i].IsName && Next(t, i + 1, ".") && i + 2 < t.Count && t[i + 2].IsName
                    && (t[i].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) || t[i].Text.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                    && !(i > 0 && t[i - 1].Is(".")))
                {
                    Token name = t[i + 2];
                    string owner = t[i].Text;
                    t.RemoveRange(i, 3);
                    t.InsertRange(i, QualifiedName("main", owner, name));
                    continue;
                }
                Token tok = t[i];
                if (tok.Is("object_id") && Next(t, i + 1, "(") && i + 3 < t.Count && t[i + 2].K == Kind.Str && t[i + 3].Is(")"))
                {
                    string[] parts = t[i + 2].Text.Trim('\'').Split('.');
                    string schema = parts.Length >= 3 ? connection.SchemaOf(Unquote(parts[0])) : "main";
                    string table = Unquote(parts[^1]).Replace("'", "''");
                    t.RemoveRange(i, 4);
                    t.Insert(i, new Token(Kind.Raw, $"(select 1 from {schema}.sqlite_master where type in ('table', 'view') and name = '{table}' collate nocase)"));
                }
                else if (tok.Is("current_timestamp"))
                    t[i] = new Token(Kind.Raw, Now);
                else if (tok.Is("getdate") && Next(t, i + 1, "(") && Next(t, i + 2, ")"))
                {
                    t.RemoveRange(i, 3);
                    t.Insert(i, new Token(Kind.Raw, Now));
                }
                else if (tok.Is("clustered") || tok.Is("nonclustered"))
                    t.RemoveAt(i--);
                else if (tok.Is("constraint") && i + 2 < t.Count && t[i + 2].Is("default"))
                    t.RemoveRange(i--, 2);
                else if ((tok.Is("varchar") || tok.Is("nvarchar") || tok.Is("varbinary")) && Next(t, i + 1, "(") && i + 3 < t.Count && t[i + 2].Is("max"))
                    t.RemoveRange(i + 1, 3);
                else if (tok.Is("convert") && Next(t, i + 1, "("))
                    Convert(t, i);
                else if (tok.Is("select") && Top(t, i))
                    continue;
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
                return new[] { new Token(Kind.Raw, $"(select m.name as TABLE_NAME, p.name as COLUMN_NAME, p.type as DATA_TYPE from {schema}.sqlite_master m join pragma_table_info(m.name, '{plain}') p where m.type = 'table')") };
            }
            return new[] { new Token(Kind.Raw, schema), new Token(Kind.Op, "."), name };
        }

        /// <summary>SELECT [DISTINCT] TOP n / TOP(n): the limit moves to the end of that select.</summary>
        static bool Top(List<Token> t, int select)
        {
            int at = select + 1;
            if (at < t.Count && (t[at].Is("distinct") || t[at].Is("all"))) at++;
            if (at >= t.Count || !t[at].Is("top")) return false;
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
            return false;
        }

        /// <summary>CONVERT(type, expr[, style]) becomes tsql_convert(expr, 'type', style).</summary>
        static void Convert(List<Token> t, int at)
        {
            int close = Close(t, at + 1), comma = at + 2, depth = 0;
            for (; comma < close && !(depth == 0 && t[comma].Is(",")); comma++)
                depth += t[comma].Is("(") ? 1 : t[comma].Is(")") ? -1 : 0;
            string type = Render(t.GetRange(at + 2, comma - at - 2));
            t[at] = new Token(Kind.Word, "tsql_convert");
            t.RemoveRange(at + 2, comma - at - 1);
            close -= comma - at - 1;
            int style = close;
            for (int i = at + 2, d = 0; i < close; i++)
            {
                d += t[i].Is("(") ? 1 : t[i].Is(")") ? -1 : 0;
                if (d == 0 && t[i].Is(",")) style = i;
            }
            t.InsertRange(style, new[] { new Token(Kind.Op, ","), new Token(Kind.Str, "'" + type + "'") });
        }

        static object Convert(object value, string type, object style)
        {
            if (value == null || value == DBNull.Value) return null;
            type = type.ToLowerInvariant();
            if (type.Contains("char"))
                return style is long code && code == 112 ? ToDateTime(value).ToString("yyyyMMdd") : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.StartsWith("date")) return ToDateTime(value).ToString(DateFormat, CultureInfo.InvariantCulture);
            return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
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
            var values = new Dictionary<string, object>();
            foreach (SqlParameter p in parameters)
            {
                string key = "@" + p.ParameterName.TrimStart('@').ToLowerInvariant();
                if (!values.ContainsKey(key)) values[key] = ToSqlite(p.Value);
            }
            int changes = 0;
            var tables = new Dictionary<string, string>();
            foreach (var statement in Translate(connection, sql))
                changes += Interpret(connection, statement, values, tables, onResult);
            foreach (string table in tables.Values) connection.Exec($"drop table if exists temp.{table}");
            return changes;
        }

        /// <summary>
        /// Runs one statement of a batch: DECLARE of variables and table variables, SET @v = ... and
        /// SELECT @v = ... keep the value for the statements after it; others run on SQLite.
        /// </summary>
        static int Interpret(SqlConnection connection, List<Token> t, Dictionary<string, object> values, Dictionary<string, string> tables, Action<SqliteDataReader> onResult)
        {
            for (int i = 0; i < t.Count; i++)
                if (t[i].K == Kind.Var && tables.TryGetValue(t[i].Text, out string table)) t[i] = new Token(Kind.Raw, "temp." + table);
            if (t[0].Is("declare"))
            {
                for (int i = 1; i < t.Count; i++)
                {
                    if (t[i].K != Kind.Var) continue;
                    if (i + 1 < t.Count && t[i + 1].Is("table"))
                    {
                        string name = "\"tsql_" + t[i].Text.TrimStart('@') + "\"";
                        int close = Close(t, i + 2);
                        tables[t[i].Text] = name;
                        connection.Exec($"drop table if exists temp.{name}; create temp table {name} {Render(t.GetRange(i + 2, close - i - 1))}");
                        i = close;
                    }
                    else values[t[i].Text] = DBNull.Value;
                }
                return 0;
            }
            if ((t[0].Is("set") || t[0].Is("select")) && t.Count > 2 && t[1].K == Kind.Var && t[2].Is("="))
            {
                object value = DBNull.Value;
                var select = new List<Token> { new Token(Kind.Word, "select") };
                select.AddRange(t.GetRange(3, t.Count - 3));
                Run(connection, Render(select), values, r => { if (r.Read()) value = r.GetValue(0); });
                values[t[1].Text] = value;
                return 0;
            }
            return Run(connection, Render(t), values, onResult);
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
                case null: return DBNull.Value;
                case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
                case bool b: return b ? 1 : 0;
                case Guid g: return g.ToString().ToUpperInvariant();
                case Enum e: return System.Convert.ToInt64(e);
                default: return value;
            }
        }

        internal static void RegisterFunctions(SqliteConnection connection)
        {
            connection.CreateFunction("tsql_convert", (object value, string type) => Convert(value, type, null));
            connection.CreateFunction("tsql_convert", (object value, string type, object style) => Convert(value, type, style));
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
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "datetime": case "datetime2": case "date": case "smalldatetime": return typeof(DateTime);
                case "uniqueidentifier": return typeof(Guid);
                case "float": return typeof(double);
                case "char": case "varchar": case "nchar": case "nvarchar": case "ntext": return typeof(string);
                default: return null;
            }
        }

        internal static object ToClr(object value, string declared)
        {
            if (value == null || value == DBNull.Value) return DBNull.Value;
            Type type = DeclaredType(declared);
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
