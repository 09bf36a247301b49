/*
 * Works through a queue of studies in Validation.dbo.AutoRoute and, for each pending study,
 * inserts one or more RoutingObject rows per image to resend it to the queued destination AET.
 * After each study it marks the queue row DONE, then polls until the pending routing jobs drop to
 * MaxNumJobs or fewer. Calling run starts everything: it creates the queue table if missing,
 * probes which RoutingObject columns exist to pick the insert statement, then loops. All commands
 * share the single connection opened in the constructor, so each data reader is closed before the
 * next command runs on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using ElvaLor.PACS.Tools.FixUp.Commons;

namespace ElvaLor.PACS.Tools.FixUp.AutoRouting
{
    class RetryAutoRouting
    {
        /// <summary>
        /// One row per image. ArchiveLocator is 0 when the path was built from the storage volume;
        /// FilePath stays null when no path could be resolved.
        /// </summary>
        private class ImageInfo
        {
            public long SOPInstanceKey;
            public int SeriesKey;
            public long ArchiveLocator;
            public string FilePath;
        };

        /// <summary>
        /// Opens the connection at once, so a connection failure surfaces as an exception from the
        /// constructor.
        /// </summary>
        public RetryAutoRouting(string databaseServer) {
            mDB = ConnectDB(databaseServer);
        }

        private SqlConnection ConnectDB(string server) {
            // The default database is DicomWebDB; the other queries reach Validation and
            // DicomWebArchive by three-part names over this same connection.
            string cs = String.Format("Server={0};Database=DicomWebDB;integrated security=SSPI", server);
            SqlConnection db = new SqlConnection(cs);

            try {
                db.Open();
            } catch (Exception) {
                // Logs, then rethrows, so the caller still receives the original exception.
                WriteLine("Error: Can't connect to database.");
                throw;
            }
            return db;
        }

        // Write to output and flush immediately.
        private void WriteLine(string msg) {
            mLog.WriteLine(msg);
            mLog.Flush();
        }

        /// <summary>
        /// Works in two phases: one query collects every image of the study, then one lookup per
        /// archived image resolves its path.
        /// </summary>
        List<ImageInfo> GetImagesOfStudy(int studyKey) {
            List<ImageInfo> images = new List<ImageInfo>();

            SqlCommand sc;
            // The left join matches only level-1 compression rows. Column 0 is therefore null when
            // such a row exists or when ArchiveLocator itself is null; otherwise it holds
            // ArchiveLocator.
            sc = new SqlCommand(
                "select " +
                    "case when C.CompressionLevel is null then I.ArchiveLocator else null end, V.LocalName, I.FilePath, " +
                    "I.SOPInstanceUID as FileName, I.Suffix, I.SOPInstanceKey, I.SeriesKey " +
                "from Study S join Image I on S.StudyKey = I.StudyKey " +
                "left outer join ImageCompressionLevel C on I.SOPInstanceKey = C.SOPInstanceKey and C.CompressionLevel = 1 " +
                "join StorageVolumes V on I.VolumeID = V.VolumeID " +
                "where S.StudyKey=@StudyKey",
                mDB);
            sc.CommandType = CommandType.Text;
            sc.Parameters.AddWithValue("StudyKey", studyKey);

            SqlDataReader dr = sc.ExecuteReader();
            while(dr.Read()) {
                ImageInfo ii = new ImageInfo();
                if (dr.IsDBNull(0)) { //CompressionLevel1 does not exist
                    ii.ArchiveLocator = 0;
                    // With a null column 0 the path is built under the volume's Level1 folder. For
                    // example, LocalName D:\vol, FilePath a\b, SOPInstanceUID 1.2.3 and Suffix dcm
                    // give D:\vol\Level1\a\b\1.2.3_dcm.
                    ii.FilePath = dr[1].ToString() + "\\Level1\\" + dr[2].ToString() + "\\" + dr[3].ToString() + "_" + dr[4].ToString() ;
                } else {
                    ii.ArchiveLocator = SqlDataReaderUtil.GetInt64or32(dr, 0);
                    // The locator is kept and the path is left for the second phase to resolve.
                    ii.FilePath = null;
                }
                ii.SOPInstanceKey = SqlDataReaderUtil.GetInt64or32(dr, 5);
                ii.SeriesKey = (int)dr[6];
                images.Add(ii);
            }
            // Must be closed before the per-image lookups below issue commands on mDB.
            dr.Close();

            //Resolve path of image in JB-archive
            for (int i = 0; i < images.Count; i++) {
                ImageInfo ii = images[i];
                // Only positive locators are looked up. Locally built paths have locator 0 and are
                // skipped here.
                if (ii.ArchiveLocator > 0) {
                    SqlCommand sc1 = new SqlCommand("select RaidUNCPath, FileName from DicomWebArchive.dbo.JBFileMappings F join DicomWebArchive.dbo.JBRaidDir R on F.RaidDirID=R.RaidDirID where FileMappingID=@FileMappingID", mDB);
                    sc1.CommandType = CommandType.Text;
                    sc1.Parameters.AddWithValue("FileMappingID", ii.ArchiveLocator);
                    dr = sc1.ExecuteReader();
                    // A missing mapping is logged and leaves FilePath null, so DicomSend will not
                    // schedule that image.
                    if (!dr.Read()) {
                        WriteLine(string.Format("Filename of image with key {0} not found in database.", ii.SOPInstanceKey));
                    } else {
                        string uncPath = dr[0].ToString();
                        string filename = dr[1].ToString();
                        // Joins the RAID UNC path and the file name with a backslash.
                        ii.FilePath = uncPath + "\\" + filename;
                    }
                    dr.Close();
                }
            }

            return images;
        }

        /// <summary>
        /// Nothing is logged for zero images. The wording depends on DryRun and on whether exactly
        /// one image was scheduled.
        /// </summary>
        void WriteMessage(int studyKey, int numImagesScheduled) {
            if (numImagesScheduled > 0) {
                if (DryRun) {
                    if (numImagesScheduled == 1)
                        mLog.WriteLine(string.Format("{0}: Would have scheduled routing for 1 image.", studyKey));
                    else
                        mLog.WriteLine(string.Format("{0}: Would have scheduled routing for {1} images.", studyKey, numImagesScheduled));
                } else {
                    if (numImagesScheduled == 1)
                        mLog.WriteLine(string.Format("{0}: Scheduled routing for 1 image.", studyKey));
                    else
                        mLog.WriteLine(string.Format("{0}: Scheduled routing for {1} images.", studyKey, numImagesScheduled));
                }
            }
        }

        void DicomSend(int studyKey, string destAET) {
            List<ImageInfo> images = GetImagesOfStudy(studyKey);

            int numImagesScheduled = 0;

            string sql;
            // The statement follows the layout found by CheckRoutingObjectTable. With PartnerID,
            // each image gets one row per enabled DicomReportQueryRetrieve entry whose
            // RemoteAppEntity equals the AET and whose Mark has bit 4 set, with that entry's ID as
            // PartnerID and a NULL FilePath. That can be zero or several rows per image.
            if (mHasPartnerIDColumn) {
                // Schedule sending for all images found in the database.
                sql =
                    "insert into RoutingObject (RuleId, SopInstanceKey, SeriesKey, StudyKey, FilePath, PartnerID, DeleteJobKey,\r\n" +
                    "Status, RetriesLeft, NextRetry, Insertion, Modified)\r\n" +
                    "select 0, @SOPInstanceKey, @SeriesKey, @StudyKey, NULL, ReportQueryRetrieveID, NULL, 1, 2, current_timestamp, current_timestamp, current_timestamp\r\n" +
                    "from DicomReportQueryRetrieve where\r\n" +
                    "    RemoteAppEntity = @DestAET and (Mark & 4) > 0 and Enable = 1";
            }
            else if (mHasModifiedColumn) {
                // Schedule sending for all images found in the database.
                sql =
                    "insert into RoutingObject (RuleId, SopInstanceKey, SeriesKey, FilePath, DestAET, DeleteJobKey,\r\n" +
                    "Status, RetriesLeft, NextRetry, Insertion, Modified) values\r\n" +
                    "(0, @SOPInstanceKey, @SeriesKey, @FilePath, @DestAET, NULL, 1, 2, current_timestamp, current_timestamp, current_timestamp)";
            } else {
                // This is the layout with neither PartnerID nor Modified. It fills DeadLine and
                // DeleteSuspended with a fixed far-future date instead of Modified.
                sql =
                    "insert into RoutingObject (RuleId, SopInstanceKey, SeriesKey, FilePath, DestAET, DeleteJobKey,\r\n" +
                    "Status, RetriesLeft, NextRetry, Insertion, DeadLine, DeleteSuspended) values\r\n" + 
                    "(0, @SOPInstanceKEy, @SeriesKey, @FilePath, @DestAET, NULL, 1, 2, current_timestamp, current_timestamp,'2100-12-31','2100-12-31')";
           }

            SqlCommand sc;
            sc = new SqlCommand(sql, mDB);

            sc.CommandType = CommandType.Text;

            // Parameters are created once and only their values change per image. All four are
            // bound whichever statement was chosen, even where that statement does not reference
            // them.
            SqlParameter sopInstanceKeyParam = sc.Parameters.Add("SOPInstanceKey", SqlDbType.BigInt);
            SqlParameter seriesKeyParam = sc.Parameters.Add("SeriesKey", SqlDbType.Int);
            SqlParameter filePathParam = sc.Parameters.Add("FilePath", SqlDbType.VarChar, 256);
            SqlParameter destAetParam = sc.Parameters.Add("DestAET", SqlDbType.VarChar, 32 );

            // StudyKey is used only by the PartnerID statement.
            sc.Parameters.AddWithValue("StudyKey", studyKey);

            for (int i = 0; i < images.Count; i++) {
                ImageInfo ii = images[i];
                // Images without a resolved path are skipped in every variant, including the
                // PartnerID one, which stores NULL instead of the path.
                if (!string.IsNullOrEmpty( ii.FilePath)) {
                    if (!DryRun) {
                        sopInstanceKeyParam.Value = ii.SOPInstanceKey;
                        filePathParam.Value = ii.FilePath;
                        seriesKeyParam.Value = ii.SeriesKey;
                        destAetParam.Value = destAET;

                        sc.ExecuteNonQuery();
                    }
                    // Counted in dry-run mode too, so the log reports what would have been
                    // scheduled. In the PartnerID variant this counts images, not inserted rows.
                    numImagesScheduled++;
                }
            }

            WriteMessage(studyKey, numImagesScheduled);
        }

        /// <summary>
        /// Ends the process with exit code 0. The current queue row keeps a NULL Status and the
        /// connection is not closed by run.
        /// </summary>
        void AutoRoute() {
            mLog.WriteLine("Re-evaluation of routing rules is not supported.");
            mLog.WriteLine("You need to specify a non-empty DestAET in Validation.dbo.AutoRoute");
            Environment.Exit(0);
        }

        void CreateTableAutoRoute() {
            SqlCommand sc;

            sc = new SqlCommand(
                "select case when object_id('Validation.dbo.AutoRoute')is not null then 1 else 0 end",
                mDB);
            sc.CommandType = CommandType.Text;
            // The case expression yields an int, 1 when the table exists, so the cast holds.
            if ((int)sc.ExecuteScalar() == 1) {
                return; // table exists
            }

            // Table with routing jobs does not exist,  create it.
            try {
                // The key is StudyKey plus DestAET, so one study can be queued for several
                // destinations. An omitted DestAET defaults to the empty string, which sends
                // processing to AutoRoute.
                sc = new SqlCommand(
                    "create table [Validation].[dbo].[AutoRoute] " +
                    "(StudyKey int not null, " +
                    "DestAET varchar(32) not null constraint [DF_AutoRoute_DestAET] default (''), " +
                    "[Status] varchar(16), " +
                    "constraint PK_StudyKey primary key clustered (StudyKey asc, DestAET))",
                    mDB);
                sc.CommandType = CommandType.Text;
                sc.ExecuteNonQuery();
            } catch (System.Exception) {
                mLog.WriteLine("Could not create table AutoRoute in database Validation.");
                throw;
            }
        }

        public void doRun() {
            while (true) {
                int studyKey = 0;
                string destAet = null;

                // Takes the lowest pending StudyKey. The row is marked DONE further down, which
                // lets the next pass advance. If DicomSend throws, the row stays NULL and is
                // picked again on a later run.
                using (SqlCommand sc = new SqlCommand("select top 1 StudyKey, DestAET from Validation.dbo.AutoRoute where Status is NULL order by StudyKey", mDB)) {
                    sc.CommandType = CommandType.Text;
                    SqlDataReader dr = sc.ExecuteReader();
                    if (!dr.Read()) {
                        dr.Close();
                        break; // All studies handled.
                    }
                    studyKey = dr.GetInt32(0);
                    // A NULL DestAET is treated like an empty one.
                    destAet = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
                    dr.Close();

                    if (destAet == string.Empty)
                        AutoRoute();
                    else
                        DicomSend(studyKey, destAet);
                }

                // This also runs in dry-run mode, so a dry run marks rows DONE and they are not
                // selected again.
                using (SqlCommand sc = new SqlCommand("update Validation.dbo.AutoRoute set Status = 'DONE' where StudyKey=@StudyKey and DestAET=@DestAET", mDB)) {
                    sc.CommandType = CommandType.Text;
                    sc.Parameters.AddWithValue("@StudyKey", studyKey);
                    sc.Parameters.Add("@DestAET", SqlDbType.VarChar).Value = destAet;
                    sc.ExecuteNonQuery();
                }

                // Throttles after each study. It counts jobs with Status 1 or 5 and no
                // DeleteJobKey, polling every second; with MaxNumJobs 500 and 620 such jobs it
                // waits until 500 or fewer remain. One large study can still push the count well
                // past the limit.
                using (SqlCommand sc = new SqlCommand("select count(1) from RoutingObject where (Status = 1 or Status = 5) and DeleteJobKey is null", mDB)) {
                    sc.CommandType = CommandType.Text;
                    int numRoutingJobs = (int)sc.ExecuteScalar();
                    while (numRoutingJobs > MaxNumJobs) {
                        Thread.Sleep(1000);
                        numRoutingJobs = (int)sc.ExecuteScalar();
                    }
                }
            }
        }

        /// <summary>
        /// PartnerID takes precedence. Modified is probed only when PartnerID is absent, so with
        /// PartnerID present mHasModifiedColumn stays false.
        /// </summary>
        void CheckRoutingObjectTable() {
            using (SqlCommand sc = new SqlCommand("SELECT 1 FROM DicomWebDB.INFORMATION_SCHEMA.columns WHERE TABLE_NAME = 'RoutingObject' AND COLUMN_NAME = 'PartnerID'", mDB)) {
                sc.CommandType = CommandType.Text;
                object result = sc.ExecuteScalar();
                mHasPartnerIDColumn = result != null;
            }
            if (!mHasPartnerIDColumn) {
                using (SqlCommand sc = new SqlCommand("SELECT 1 FROM DicomWebDB.INFORMATION_SCHEMA.columns WHERE TABLE_NAME = 'RoutingObject' AND COLUMN_NAME = 'Modified'", mDB)) {
                    sc.CommandType = CommandType.Text;
                    object result = sc.ExecuteScalar();
                    mHasModifiedColumn = result != null;
                }
            }
        }

        public void run() {
            // Runs before the limit check, so an invalid limit still leaves the queue table
            // created.
            CreateTableAutoRoute();

            CheckRoutingObjectTable();

            if (MaxNumJobs < 1) {
                WriteLine("Max num routing jobs is invalid.");
                return;
            }
            doRun();
            // Reached only when the queue empties. Exceptions and the exit in AutoRoute skip it.
            mDB.Close();

            WriteLine("Done.");
        }

        SqlConnection mDB;
        bool mHasPartnerIDColumn;
        bool mHasModifiedColumn;
        /// <summary>
        /// Every message goes to standard output.
        /// </summary>
        System.IO.TextWriter mLog = Console.Out;
        /// <summary>
        /// Program always overwrites this default with a positive value.
        /// </summary>
        public int MaxNumJobs = 200;
        public bool DryRun;
    }
}
