using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace ElvaLor.PACS.Tools.FixUp.Commons
{
    /// <summary>
    /// Base class of the tools that work on DicomWebDB: holds the connection and the helpers
    /// they share.
    /// </summary>
    public class BaseTool
    {
        /// <summary>
        /// One DICOM instance; FilePath is &lt;volume root&gt;\Level1\&lt;FilePath&gt;\&lt;UID&gt;_&lt;Suffix&gt;.
        /// </summary>
        public class DicomFile
        {
            public string FilePath;
            public long SOPInstanceKey;
        }

        protected SqlConnection mDB;

        /// <summary>Times of day between which the tool may work; both zero means always.</summary>
        public TimeSpan mStartTime;
        public TimeSpan mStopTime;

        public BaseTool(string databaseServer)
        {
            mDB = ConnectDB(databaseServer);
        }

        private SqlConnection ConnectDB(string server)
        {
            SqlConnection db = new SqlConnection(String.Format("Server={0};Database=DicomWebDB;integrated security=SSPI", server));
            try
            {
                db.Open();
            }
            catch (Exception)
            {
                WriteLine("Error: Can't connect to database.");
                throw;
            }
            return db;
        }

        // Write to output and flush immediately.
        public void WriteLine(string msg)
        {
            Console.Out.WriteLine(msg);
            Console.Out.Flush();
        }

        /// <summary>
        /// Waits while the time of day lies outside the window from mStartTime to mStopTime; a
        /// window whose stop time is earlier than its start time passes midnight.
        /// </summary>
        public void CheckPause()
        {
            if (mStartTime == TimeSpan.Zero && mStopTime == TimeSpan.Zero)
                return;
            bool waiting = false;
            while (true)
            {
                TimeSpan now = DateTime.Now.TimeOfDay;
                bool inWindow = mStartTime <= mStopTime ? now >= mStartTime && now < mStopTime : now >= mStartTime || now < mStopTime;
                if (inWindow)
                    return;
                if (!waiting)
                    WriteLine(string.Format("Outside of the working time {0} - {1}, waiting...", mStartTime, mStopTime));
                waiting = true;
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// The Value of the DICOMWebConfig entry with that Domain and Name; null when there is none.
        /// </summary>
        protected string getDicomWebConfig(string domain, string name)
        {
            using (SqlCommand cmd = new SqlCommand("select Value from DICOMWebConfig where Domain=@Domain and Name=@Name", mDB))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("Domain", domain);
                cmd.Parameters.AddWithValue("Name", name);
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : value.ToString();
            }
        }

        public static bool HasImageCompressionLevelTable(SqlConnection db)
        {
            using (SqlCommand cmd = new SqlCommand("select case when object_id('ImageCompressionLevel') is not null then 1 else 0 end", db))
            {
                cmd.CommandType = CommandType.Text;
                return (int)cmd.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// Runs a command whose columns are FileSizeKB, volume root, FilePath, SOPInstanceUID,
        /// Suffix, SOPInstanceKey and SeriesKey, and gives one DicomFile per row.
        /// </summary>
        protected List<DicomFile> GetDicomFiles(SqlCommand cmd)
        {
            List<DicomFile> files = new List<DicomFile>();
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    DicomFile file = new DicomFile();
                    file.FilePath = dr[1].ToString() + "\\Level1\\" + dr[2].ToString() + "\\" + dr[3].ToString() + "_" + dr[4].ToString();
                    file.SOPInstanceKey = SqlDataReaderUtil.GetInt64or32(dr, 5);
                    files.Add(file);
                }
                dr.Close();
            }
            return files;
        }
    }
}
