/*
 * Thin ADO.NET layer that the other helpers here go through: ConnectDB opens a connection, Read
 * runs a text query and maps each row through a delegate into a list, and Execute runs a statement
 * and returns its affected-row count. Parameters come as (name, value) tuples bound with
 * AddWithValue. GetStudyKeys and HasTagOfflineTable are built on Read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using ElvaLor.PACS.Tools.UserSync;

namespace ElvaLor.PACS.Tools.MeetingsAndLabels.Database
{
    public static class ReadHelper
    {
        /// <summary>Opens DicomWebDB on the server; on failure it prints an error and rethrows.</summary>
        public static SqlConnection ConnectDB(ServerInfo server)
        {
            var db = new SqlConnection(server.ConnectionString);
            try
            {
                db.Open();
            }
            catch (Exception)
            {
                // The bare throw rethrows the original exception, with its stack trace, after the
                // message is printed.
                Console.WriteLine("Error: Can't connect to server " + server);
                throw;
            }
            return db;
        }

        /// <summary>Key and UID of each study with one of the UIDs that the database holds.</summary>
        public static List<KeyValuePair<int, string>> GetStudyKeys(SqlConnection db, List<string> studyInstanceUIDs)
        {
            // One query runs per UID. A UID the database lacks adds nothing and a repeated UID
            // adds its pair again, so the result follows the input order but not its length.
            var studies = new List<KeyValuePair<int, string>>();
            foreach (string uid in studyInstanceUIDs)
            {
                studies.AddRange(Read(db, "select StudyKey, StudyInstanceUID from Study where StudyInstanceUID = @StudyInstanceUID",
                    r => new KeyValuePair<int, string>(r.GetInt32(0), r.GetString(1)), ("StudyInstanceUID", uid)));
            }
            return studies;
        }

        /// <summary>Whether the database has the table of offline tag assignments (7.1.14d and later).</summary>
        internal static bool HasTagOfflineTable(SqlConnection db)
        {
            // The query always yields exactly one row holding 1 or 0, so index 0 is always
            // present.
            return Read(db, "select case when object_id('TagOffline') is not null then 1 else 0 end", r => r.GetInt32(0) == 1)[0];
        }

        internal static List<T> Read<T>(SqlConnection db, string query, Func<SqlDataReader, T> read, params (string, object)[] parameters)
        {
            var rows = new List<T>();
            using (var cmd = new SqlCommand(query, db))
            {
                cmd.CommandType = CommandType.Text;
                foreach (var (name, value) in parameters)
                {
                    // SqlClient sends no value for a parameter whose Value is null, so null is
                    // turned into DBNull.Value, which reaches SQL Server as NULL. Nullable fields
                    // such as BaseTagUserID depend on this.
                    cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(read(reader));
                    }
                }
            }
            return rows;
        }

        internal static int Execute(SqlConnection db, string statement, params (string, object)[] parameters)
        {
            using (var cmd = new SqlCommand(statement, db))
            {
                cmd.CommandType = CommandType.Text;
                foreach (var (name, value) in parameters)
                {
                    cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
