/*
 * Gives each test its own temporary root, with a folder per server name. Tests use it to read and
 * write those servers' databases in process and to start a built tool as a child process. The root
 * is published through the environment variable named by SqlConnection.RootVariable. The
 * constructor sets it in the test process and Start sets it in each child, so test and tool open
 * the same databases. Db renders results as text for plain string assertions, and Dispose releases
 * pooled SQLite connections and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace PACSTools.Tests
{
    /// <summary>
    /// A fresh stand-in server root for one test with the folders of its servers (by default
    /// srv): seeds and reads their databases and runs a built tool against them as a user does.
    /// </summary>
    public sealed class ToolRunner : IDisposable
    {
        /// <summary>
        /// Found once by walking up from the test binaries to the folder holding PACSTools.slnx;
        /// tool builds and stub scripts are located from it.
        /// </summary>
        public static readonly string RepoRoot = FindRoot();
        /// <summary>
        /// A new GUID for each instance keeps the roots of different runners apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pacs-tests-" + Guid.NewGuid().ToString("N"));

        public ToolRunner(params string[] servers)
        {
            // Passing no names gives the single server srv, which every Db overload without a
            // server argument uses.
            foreach (string server in servers.Length == 0 ? new[] { "srv" } : servers)
            {
                Directory.CreateDirectory(Path.Combine(Root, server));
            }
            // This is set for the whole test process, so in-process connections use the root of
            // the runner constructed last.
            Environment.SetEnvironmentVariable(SqlConnection.RootVariable, Root);
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PACSTools.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Runs a batch with its parameters on a database of the server; gives the rows of its result.</summary>
        public List<object[]> Sql(string server, string database, string sql, params (string Name, object Value)[] parameters)
        {
            var rows = new List<object[]>();
            using (var db = new SqlConnection($"Server={server};Database={database};integrated security=SSPI"))
            {
                db.Open();
                var cmd = new SqlCommand(sql, db);
                foreach (var (name, value) in parameters)
                {
                    cmd.Parameters.AddWithValue(name, value);
                }
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        // DBNull becomes null, so Db prints it as an empty field.
                        for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader[i];
                        rows.Add(row);
                    }
            }
            return rows;
        }

        public string Db(string database, string sql, params (string, object)[] parameters) => Db("srv", database, sql, parameters);

        /// <summary>
        /// Columns are joined with | and rows with \n. DateTime values print as yyyy-MM-dd HH:mm:ss
        /// and everything else with ToString. An empty result gives "" and two single-column rows
        /// that are both null give "\n".
        /// </summary>
        public string Db(string server, string database, string sql, params (string, object)[] parameters) =>
            string.Join("\n", Sql(server, database, sql, parameters).ConvertAll(r => string.Join("|", Array.ConvertAll(r, v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : v))));

        /// <summary>Starts the built tool of a numbered folder with the given arguments.</summary>
        public Process Start(string folder, string tool, params string[] args)
        {
            // Takes the name of the folder above the runtime folder of the test binaries, for
            // example Debug from bin/Debug/net10.0, so the tool is taken from the same build
            // configuration.
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(RepoRoot, folder, "bin", config, "net10.0", tool + ".dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            // The child gets the same root as the test process.
            psi.Environment[SqlConnection.RootVariable] = Root;
            return Process.Start(psi);
        }

        public (int Exit, string Out) Run(string folder, string tool, params string[] args)
        {
            using (Process p = Start(folder, tool, args))
            {
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // up and block the tool.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // After 120 s the whole process tree is killed, and the test fails with a
                // TimeoutException naming the tool.
                if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(tool); }
                // Stderr is appended after all of stdout, so the interleaving between the two
                // streams is not kept.
                return (p.ExitCode, output + error.Result);
            }
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep database files open, so they are cleared first to
            // let Root be deleted. An IOException is swallowed so that cleanup never fails a test.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
