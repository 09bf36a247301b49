// Stand-in for Microsoft SQL Server and its client library System.Data.SqlClient.
// It holds only the classes and members that the tools call and runs every statement on SQLite
// (Microsoft.Data.Sqlite) after TSql.cs has rewritten the T-SQL forms the tools use.
// A server is a folder under the folder named by the environment variable PACS_SQLSERVER_ROOT
// (default: <temp>/pacs-sqlserver); a database is the file <Database>.db in it, created when first
// used in an existing server folder and then given its schema from schema/<Database>.sql when
// that file exists. A server whose folder does not exist can't be connected to, as under SQL Server.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        public const string RootVariable = "PACS_SQLSERVER_ROOT";
        internal SqliteConnection Inner;
        internal SqlTransaction ActiveTransaction;
        readonly HashSet<string> mAttached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the keys server and database are read; other keys, including SqlClient's synonyms
        /// Data Source and Initial Catalog, are ignored rather than used or rejected, so they leave
        /// the default server . and database master.
        /// </summary>
        public SqlConnection(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                string value = part.Substring(eq + 1).Trim();
                if (key == "server") DataSource = value;
                else if (key == "database") Database = value;
            }
        }

        internal string DataSource { get; } = ".";
        internal string Database { get; } = "master";

        internal string Folder
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(RootVariable);
                if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "pacs-sqlserver");
                string name = DataSource == "." ? "local" : DataSource;
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                return Path.Combine(root, name.Replace('\\', '_'));
            }
        }

        public void Open()
        {
            if (!Directory.Exists(Folder))
                throw new SqlException($"Cannot connect to server {DataSource}: the server does not exist.");
            string file = EnsureDatabase(Database);
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, DefaultTimeout = 60 }.ToString());
            Inner.Open();
            TSql.RegisterFunctions(Inner);
            Exec("PRAGMA busy_timeout = 30000; PRAGMA journal_mode = WAL;");
        }

        /// <summary>Creates the database file with its schema when it does not exist yet.</summary>
        string EnsureDatabase(string database)
        {
            string file = Path.Combine(Folder, database + ".db");
            if (File.Exists(file)) return file;
            using (var create = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
            {
                create.Open();
                using (var cmd = create.CreateCommand())
                {
                    string schema = Path.Combine(AppContext.BaseDirectory, "schema", database + ".sql");
                    cmd.CommandText = "PRAGMA journal_mode = WAL;" + (File.Exists(schema) ? File.ReadAllText(schema) : "");
                    cmd.ExecuteNonQuery();
                }
            }
            return file;
        }

        /// <summary>The schema name under which a database that a statement names can be reached.</summary>
        internal string SchemaOf(string database)
        {
            if (database.Equals(Database, StringComparison.OrdinalIgnoreCase)) return "main";
            if (mAttached.Add(database))
            {
                string file = EnsureDatabase(database);
                Exec($"ATTACH DATABASE '{file.Replace("'", "''")}' AS \"{database}\"; PRAGMA \"{database}\".journal_mode = WAL;");
            }
            return "\"" + database + "\"";
        }

        internal void Exec(string sql)
        {
            using (var cmd = Inner.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Transaction = ActiveTransaction?.Inner;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The level is ignored, unlike SqlClient, which begins the transaction at that level;
        /// every command on this connection then joins the transaction until Commit, while
        /// SqlClient throws for a command that is not given it.
        /// </summary>
        public SqlTransaction BeginTransaction(IsolationLevel level)
        {
            ActiveTransaction = new SqlTransaction(this, Inner.BeginTransaction());
            return ActiveTransaction;
        }

        public void Close()
        {
            Inner?.Close();
        }

        public void Dispose()
        {
            Inner?.Dispose();
            Inner = null;
        }
    }

    public sealed class SqlException : Exception
    {
        internal SqlException(string message) : base(message) { }
    }

    public sealed class SqlTransaction
    {
        readonly SqlConnection mConnection;
        internal SqliteTransaction Inner;

        internal SqlTransaction(SqlConnection connection, SqliteTransaction inner)
        {
            mConnection = connection;
            Inner = inner;
        }

        public void Commit()
        {
            Inner.Commit();
            Inner.Dispose();
            mConnection.ActiveTransaction = null;
        }
    }

    public sealed class SqlParameter
    {
        internal SqlParameter(string name)
        {
            ParameterName = name;
        }

        internal string ParameterName { get; }
        public object Value { get; set; }
    }

    public sealed class SqlParameterCollection : List<SqlParameter>
    {
        /// <summary>
        /// The type here, and the size in the overload below, are ignored, while SqlClient uses
        /// them to declare the parameter; values are converted only by their .NET type when the
        /// batch runs.
        /// </summary>
        public SqlParameter Add(string name, SqlDbType type)
        {
            var p = new SqlParameter(name);
            Add(p);
            return p;
        }

        public SqlParameter Add(string name, SqlDbType type, int size)
        {
            return Add(name, type);
        }

        public SqlParameter AddWithValue(string name, object value)
        {
            var p = Add(name, SqlDbType.Variant);
            p.Value = value;
            return p;
        }
    }

    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand() { }

        public SqlCommand(string text, SqlConnection connection)
        {
            CommandText = text;
            Connection = connection;
        }

        /// <summary>The statements run in the connection's open transaction.</summary>
        public SqlCommand(string text, SqlConnection connection, SqlTransaction transaction) : this(text, connection) { }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public SqlConnection Connection { get; set; }
        /// <summary>
        /// Nothing reads this timeout, so no command is ever cancelled, unlike SqlClient, which
        /// stops a command after this many seconds with a SqlException.
        /// </summary>
        public int CommandTimeout { get; set; } = 30;
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        /// <summary>Runs the batch and gives the rows of its first result set.</summary>
        public SqlDataReader ExecuteReader()
        {
            SqlDataReader result = null;
            Run(r => result ??= new SqlDataReader(r));
            return result ?? new SqlDataReader(null);
        }

        public object ExecuteScalar()
        {
            using (var r = ExecuteReader())
                return r.Read() && r.FieldCount > 0 ? r.GetValue(0) : null;
        }

        public int ExecuteNonQuery()
        {
            return Run(null);
        }

        int Run(Action<SqliteDataReader> onResult)
        {
            string text = CommandText;
            if (CommandType == CommandType.StoredProcedure)
                text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "procedures", CommandText.Split('.')[^1].Trim('[', ']') + ".sql"));
            return TSql.Execute(Connection, text, Parameters, onResult);
        }

        public void Dispose() { }
    }

    public sealed class SqlDataReader : IDisposable
    {
        readonly string[] mNames = new string[0];
        readonly Type[] mTypes = new Type[0];
        readonly List<object[]> mRows = new List<object[]>();
        int mRow = -1;

        internal SqlDataReader(SqliteDataReader reader)
        {
            if (reader == null) return;
            mNames = new string[reader.FieldCount];
            mTypes = new Type[reader.FieldCount];
            for (int i = 0; i < mNames.Length; i++) mNames[i] = reader.GetName(i);
            while (reader.Read())
            {
                var row = new object[mNames.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    string declared = reader.GetDataTypeName(i);
                    row[i] = TSql.ToClr(reader.GetValue(i), declared);
                    if (mTypes[i] == null) mTypes[i] = TSql.DeclaredType(declared) ?? (row[i] == DBNull.Value ? null : row[i].GetType());
                }
                mRows.Add(row);
            }
            for (int i = 0; i < mTypes.Length; i++)
            {
                if (mTypes[i] != null) continue;
                try { mTypes[i] = TSql.DeclaredType(reader.GetDataTypeName(i)); } catch (InvalidOperationException) { }
                mTypes[i] ??= typeof(int);
            }
        }

        public int FieldCount => mNames.Length;
        public bool Read() => ++mRow < mRows.Count;
        public object this[int i] => GetValue(i);
        public object this[string name] => GetValue(GetOrdinal(name));
        internal object GetValue(int i) => mRows[mRow][i];
        public bool IsDBNull(int i) => GetValue(i) == DBNull.Value;
        public Type GetFieldType(int i) => mTypes[i];

        int GetOrdinal(string name)
        {
            int i = Array.FindIndex(mNames, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new IndexOutOfRangeException(name);
            return i;
        }

        public string GetString(int i) => (string)GetValue(i);
        /// <summary>
        /// These getters convert any stored value that fits, such as a long or numeric text, where
        /// SqlClient throws InvalidCastException unless the column is of that exact type.
        /// </summary>
        public int GetInt32(int i) => Convert.ToInt32(GetValue(i), CultureInfo.InvariantCulture);
        public long GetInt64(int i) => Convert.ToInt64(GetValue(i), CultureInfo.InvariantCulture);
        public bool GetBoolean(int i) => (bool)GetValue(i);
        public byte GetByte(int i) => Convert.ToByte(GetValue(i), CultureInfo.InvariantCulture);
        public DateTime GetDateTime(int i) => (DateTime)TSql.ToClr(GetValue(i), "datetime");

        public void Close() { }
        public void Dispose() { }
    }
}
