/*
 * Finds DICOM files in storage folders that have no matching row in the image table, and records
 * them in a results table for follow-up. Run works in four stages over one SQL connection opened
 * by the constructor. Audit events of one type since a start date give day-and-hash folder names,
 * and the storage volumes give root folders. Every root\Level1\folder pair is scanned for .dcm
 * files whose leading UID is looked up. Each unmatched file then has its study, class and modality
 * tags read and is inserted into a table that is created on first use. Counts go to standard
 * output; progress and warnings go to standard error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using Dicom;

namespace ElvaLor.PACS.Tools.FixUp.FindOrphanedKOS
{
    /// <summary>
    /// A file found on disk with no image row. Run sets only FilePath when it finds one, and fills
    /// the three tag fields in step 4 just before the insert.
    /// </summary>
    internal class OrphanedFile
    {
        public string FilePath;
        public string StudyInstanceUID;
        public string SOPClassUID;
        public string Modality;
    }

    internal class FindOrphanedKOS
    {
        /// <summary>
        /// One connection serves every command, one after another. Each reader is closed by its
        /// using block before the next command runs, because this connection string does not enable
        /// multiple active result sets.
        /// </summary>
        private readonly SqlConnection mDB;

        /// <summary>
        /// Connects at once, so a server that cannot be reached makes construction throw.
        /// </summary>
        public FindOrphanedKOS(string databaseServer)
        {
            mDB = ConnectDB(databaseServer);
        }

        /// <summary>
        /// Uses Windows integrated login against DicomWebDB. The other queries reach DicomWebTrace
        /// and Validation by three-part names, so those databases must be on the same server. A
        /// failed Open writes a message and rethrows the original exception.
        /// </summary>
        private SqlConnection ConnectDB(string server)
        {
            var db = new SqlConnection(string.Format("Server={0};Database=DicomWebDB;integrated security=SSPI", server));
            try
            {
                db.Open();
            }
            catch (Exception)
            {
                Console.Error.WriteLine("Error: Can't connect to server " + server);
                throw;
            }

            return db;
        }

        public void Run(DateTime startDate)
        {
            // Step 1: Query audit events, compute candidate relative paths
            Console.Error.WriteLine("Step 1: Querying KOS audit events...");
            // The set is deduplicated, so each day-and-hash folder is scanned once per root even
            // when many events map to it.
            var candidateFolders = GetRelativePaths(startDate);
            Console.Error.WriteLine(string.Format("Found {0} unique candidate folders.", candidateFolders.Count));

            // Step 2: Query ImageRoot directories from StorageVolumes
            Console.Error.WriteLine("Step 2: Querying ImageRoot folders...");
            var imageRoots = GetImageRoots();
            Console.Error.WriteLine(string.Format("Found {0} ImageRoot(s).", imageRoots.Count));

            // Step 3: Scan folders and identify orphaned files
            Console.Error.WriteLine("Step 3: Scanning candidate folders...");
            var orphanedFiles = new List<OrphanedFile>();
            // Every root is paired with every candidate folder, and a folder missing on a volume
            // is skipped. The same relative path under two roots gives two distinct files.
            foreach (var root in imageRoots)
            {
                foreach (var relativePath in candidateFolders)
                {
                    // Candidate paths already hold the year, month, day and hash segments, so the
                    // folder is root\Level1\year\month\day\hash.
                    var folderPath = Path.Combine(root, "Level1", relativePath);
                    if (!Directory.Exists(folderPath))
                        continue;

                    var dcmFiles = Directory.GetFiles(folderPath, "*.dcm");
                    foreach (var filePath in dcmFiles)
                    {
                        // Parse SOPInstanceUID from filename
                        // Strip extension, then take the part before the first "_"
                        var fileName = Path.GetFileNameWithoutExtension(filePath);
                        // A name with no underscore is ignored rather than treated as a whole
                        // UID.
                        int firstUnderscore = fileName.IndexOf('_');
                        if (firstUnderscore < 0)
                            continue;

                        // Example: "1.2.3_4.dcm" gives the stem "1.2.3_4" and the UID "1.2.3".
                        string sopInstanceUID = fileName.Substring(0, firstUnderscore);
                        
                        // Check if this image was ever registered - if not, it's an orphan
                        if (!IsImageRegistered(sopInstanceUID))
                        {
                            // One database round trip per file. A UID found in the image table,
                            // even on several rows, keeps the file out of the list.
                            orphanedFiles.Add(new OrphanedFile { FilePath = filePath });
                        }
                    }
                }
            }
            Console.Error.WriteLine(string.Format("Found {0} orphaned file(s).", orphanedFiles.Count));

            // Step 4: Read DICOM tags and insert into OrphanedKOS table
            Console.Error.WriteLine("Step 4: Reading DICOM files and inserting into OrphanedKOS table...");
            // The table must exist before the first insert below, so this runs once before the
            // loop.
            EnsureOrphanedKOSTable();
            int inserted = 0;
            int errors = 0;
            foreach (var orphan in orphanedFiles)
            {
                // A file that cannot be opened as DICOM, or whose insert fails, is counted in
                // errors and skipped while the loop goes on. So inserted plus errors always equals
                // the orphan count.
                try
                {
                    DicomFile dicomFile = DicomFile.Open(orphan.FilePath);
                    // A missing tag yields an empty string instead of an exception.
                    orphan.StudyInstanceUID = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, "");
                    orphan.SOPClassUID = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.SOPClassUID, "");
                    orphan.Modality = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.Modality, "");
                    InsertOrphanedKOS(orphan);
                    inserted++;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Warning: Could not process " + orphan.FilePath + ": " + ex.Message);
                    errors++;
                }
            }

            // Summary
            Console.WriteLine("FindOrphanedKOS Summary");
            Console.WriteLine(string.Format("  Start date filter:  {0:yyyy-MM-dd}", startDate));
            Console.WriteLine(string.Format("  Candidate folders:  {0}", candidateFolders.Count));
            Console.WriteLine(string.Format("  ImageRoot(s):       {0}", imageRoots.Count));
            Console.WriteLine(string.Format("  Orphaned files:     {0}", orphanedFiles.Count));
            Console.WriteLine(string.Format("  Inserted into DB:   {0}", inserted));
            // The errors line is printed only when at least one file failed.
            if (errors > 0)
                Console.WriteLine(string.Format("  Errors:             {0}", errors));
        }

        /// <summary>
        /// Queries the audit Event table for KOS events after a given date,
        /// computes the MD5-based relative path for each, and returns the set of unique relative paths.
        /// </summary>
        private HashSet<string> GetRelativePaths(DateTime startDate)
        {
            var relativePaths = new HashSet<string>();
            // The starting ID only narrows the scan. The Timestamp >= @startdate condition still
            // filters by date exactly.
            long minEventID = FindMinEventID(startDate);
            const string query = "select Timestamp, Content from DicomWebTrace.dbo.Event where ID > @ID and EventTypeID = 2056 and Timestamp >= @startdate";
            using (var cmd = new SqlCommand(query, mDB))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@ID", minEventID);
                cmd.Parameters.AddWithValue("@startdate", startDate);
                // One hour, in seconds, for a query that may cover a large event table.
                cmd.CommandTimeout = 3600;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var timestamp = reader.GetDateTime(0);
                        var content = reader.GetString(1);
                        // Content is split on single spaces. Rows with fewer than two parts are
                        // skipped, and only the second part is used.
                        var parms = content.Split(' ');
                        // parms[0] = inputSrcUid, parms[1] = inputDstUid
                        if (parms.Length >= 2)
                        {
                            // The second token, with a newline appended, is hashed. The first six
                            // lowercase hex characters of its MD5 name the folder.
                            string sHash = ComputeMD5(parms[1] + "\n").Substring(0, 6);
                            // The day folders come from the event's own timestamp, zero padded:
                            // month 3 becomes "03" and the year is padded to four digits.
                            string relativePath = Path.Combine(timestamp.Year.ToString("D4"), timestamp.Month.ToString("D2"), timestamp.Day.ToString("D2"), sHash);
                            relativePaths.Add(relativePath);
                        }
                    }
                }
            }

            return relativePaths;
        }

        /// <summary>
        /// Queries the DicomWebDB StorageVolumes table to get all ImageRoot directories.
        /// </summary>
        private List<string> GetImageRoots()
        {
            var roots = new List<string>();
            // The SQL comparison <> '' also drops NULL LocalName rows, so GetString below never
            // sees a null.
            const string query = "select LocalName from DicomWebDB.dbo.StorageVolumes where LocalName <> ''";
            using (var cmd = new SqlCommand(query, mDB))
            {
                cmd.CommandType = CommandType.Text;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        roots.Add(reader.GetString(0));
                    }
                }
            }
            return roots;
        }

        /// <summary>
        /// Returns true if the given SOPInstanceUID exists in the DicomWebDB Image table,
        /// meaning the file was properly registered by the database manager.
        /// </summary>
        private bool IsImageRegistered(string sopInstanceUID)
        {
            // ExecuteScalar returns null when no row matches, so any match at all gives true.
            const string query = "select 1 from DicomWebDB.dbo.Image where SOPInstanceUID = @SOPInstanceUID";
            using (var cmd = new SqlCommand(query, mDB))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add("@SOPInstanceUID", System.Data.SqlDbType.VarChar).Value = sopInstanceUID;
                var result = cmd.ExecuteScalar();
                return result != null;
            }
        }

        /// <summary>
        /// Creates the Validation.dbo.OrphanedKOS table if it doesn't already exist.
        /// </summary>
        private void EnsureOrphanedKOSTable()
        {
            // object_id yields NULL when the table is absent. The case expression turns that into
            // an int 1 or 0, which the (int) cast below relies on.
            const string checkQuery = "select case when object_id('Validation.dbo.OrphanedKOS') is not null then 1 else 0 end";
            using (var cmd = new SqlCommand(checkQuery, mDB))
            {
                cmd.CommandType = CommandType.Text;
                var exists = (int)cmd.ExecuteScalar() == 1;
                if (!exists)
                {
                    // The Status column is created here and left null by every insert this tool
                    // makes.
                    const string createQuery = "create table [Validation].[dbo].[OrphanedKOS] (Timestamp datetime2, Filepath varchar(200), StudyInstanceUID varchar(100), SOPClassUID varchar(64), Modality varchar(16), Status varchar(16))";
                    using (var createCmd = new SqlCommand(createQuery, mDB))
                    {
                        createCmd.CommandType = CommandType.Text;
                        createCmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a row into Validation.dbo.OrphanedKOS for the given orphaned file.
        /// </summary>
        private void InsertOrphanedKOS(OrphanedFile orphan)
        {
            const string query = "insert into Validation.dbo.OrphanedKOS (Timestamp, Filepath, StudyInstanceUID, SOPClassUID, Modality, Status) values (@Timestamp, @Filepath, @StudyInstanceUID, @SOPClassUID, @Modality, null)";
            using (var cmd = new SqlCommand(query, mDB))
            {
                cmd.CommandType = CommandType.Text;
                // The timestamp is the local time of insertion, not a time taken from the file.
                cmd.Parameters.AddWithValue("@Timestamp", DateTime.Now);
                cmd.Parameters.AddWithValue("@Filepath", orphan.FilePath);
                // Null tag fields are stored as empty strings, so these columns receive no NULLs
                // from here.
                cmd.Parameters.AddWithValue("@StudyInstanceUID", orphan.StudyInstanceUID ?? "");
                cmd.Parameters.AddWithValue("@SOPClassUID", orphan.SOPClassUID ?? "");
                cmd.Parameters.AddWithValue("@Modality", orphan.Modality ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Computes MD5 hash of the input string and returns it as a lowercase hex string.
        /// </summary>
        private static string ComputeMD5(string input)
        {
            // MD5 gives a 16-byte digest. Two hex digits per byte make 32 characters, which is the
            // builder's initial capacity.
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                var sb = new System.Text.StringBuilder(32);
                for (int i = 0; i < hashBytes.Length; i++)
                    sb.Append(hashBytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Finds the minimum event ID to start querying from, for performance.
        /// </summary>
        private long FindMinEventID(DateTime beginDate)
        {
            string dbName = "DicomWebTrace";

            // e1 has 10 rows, so e2 has 100, e3 has 1,000 and e4 has 10,000. A multiplies
            // ROW_NUMBER by 500000, giving sample IDs 500000, 1000000 and so on up to
            // 5,000,000,000. Of the samples that exist in Event with TimeStamp before beginDate,
            // the largest is kept, and coalesce turns "none" into 0. Example: if 1,500,000 is the
            // last sample before the date, events are read from ID 1,500,001 on. The bound relies
            // on IDs increasing with TimeStamp.
            string query =
                "declare @ID table([ID] bigint);\r\n" +
                "declare @IdMin bigint, @IdMax bigint;\r\n" +
                "with [e1]([n]) as (select 1 union all select 1 union all select 1 union all select 1 union all select 1 union all select 1 union all select 1 union all select 1 union all select 1 union all select 1),\r\n" +
                "[e2]([n]) as (select 1 from [e1] cross join [e1] as [b]),\r\n" +
                "[e3]([n]) as (select 1 from [e1] cross join [e2]),\r\n" +
                "[e4]([n]) as (select 1 from [e1] cross join [e3]),\r\n" +
                "[A] as (select [Value] = 500000 * ROW_NUMBER() over(order by [n]) from [e4])\r\n" +
                "insert into @ID ([ID]) select [Value] from [A];\r\n" +
                "select @IdMin=(select top(1) [E].[ID] from [" + dbName + "].[dbo].[Event] [E] join @ID [I] on [E].[ID] = [I].[ID] and [TimeStamp] < @beginDate order by [E].[ID] desc);" +
                "select coalesce(@IdMin,0) as [ID]";
            using (var cmd = new SqlCommand(query, mDB))
            {
                cmd.CommandTimeout = 0; // No time restriction
                cmd.Parameters.Add("@beginDate", SqlDbType.DateTime).Value = beginDate;
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetInt64(0);
                    }
                }
            }
            // Reached only if no row is read; the final select returns 0 itself when no sample
            // qualifies.
            return 0;
        }
    }
}
