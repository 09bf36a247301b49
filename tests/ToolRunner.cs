using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace PACSTools.Tests
{
    /// <summary>
    /// A fresh stand-in server root for one test: seeds and reads its databases and runs a built
    /// tool against it as a user does.
    /// </summary>
    public sealed class ToolRunner : IDisposable
    {
        public static readonly string RepoRoot = FindRoot();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pacs-tests-" + Guid.NewGuid().ToString("N"));

        public ToolRunner()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable(SqlConnection.RootVariable, Root);
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PACSTools.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Runs a batch on a database of the server; gives the rows of its result.</summary>
        public List<object[]> Sql(string server, string database, string sql)
        {
            var rows = new List<object[]>();
            using (var db = new SqlConnection($"Server={server};Database={database};integrated security=SSPI"))
            {
                db.Open();
                using (var reader = new SqlCommand(sql, db).ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader[i];
                        rows.Add(row);
                    }
            }
            return rows;
        }

        public string Db(string database, string sql) => Db("srv", database, sql);

        public string Db(string server, string database, string sql) =>
            string.Join("\n", Sql(server, database, sql).ConvertAll(r => string.Join("|", Array.ConvertAll(r, v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : v))));

        /// <summary>Starts the built tool of a numbered folder with the given arguments.</summary>
        public Process Start(string folder, string tool, params string[] args)
        {
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(RepoRoot, folder, "bin", config, "net10.0", tool + ".dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment[SqlConnection.RootVariable] = Root;
            return Process.Start(psi);
        }

        public (int Exit, string Out) Run(string folder, string tool, params string[] args)
        {
            using (Process p = Start(folder, tool, args))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(tool); }
                return (p.ExitCode, output + error.Result);
            }
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
