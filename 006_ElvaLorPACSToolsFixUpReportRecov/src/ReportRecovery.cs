/*
 * Walks study dates from the stop date back to the start date and, for each study on each day,
 * checks that its Report row points at the right DICOM SR instance. processStudies loads the study
 * keys for one day and hands each key to processStudy. processStudy lists the study's SR instances
 * and reads its Report row, then opens each file through isRadiologyReport to pick the report
 * instance, preferring a verified one. It then calls insertReport or updateReport, or counts the
 * study as OK. The counters and mVerbose are shared across these calls, and run must be called
 * after StartDate and StopDate are set, because run creates the mTagRW that isRadiologyReport
 * uses.
 */
using MilaRen.DicomWeb.cmpDWTagRW;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ElvaLor.PACS.Tools.FixUp.Commons;

namespace ElvaLor.PACS.Tools.FixUp.ReportRecovery
{
    class ReportRecovery : BaseTool
    {
        /// <summary>
        /// Created once in run and reused for every file that isRadiologyReport opens.
        /// </summary>
        DWTagRW mTagRW;
        /// <summary>
        /// mNumUpdated, mNumInserted and mNumOK are reset for each day in processStudies. mNumOK
        /// counts studies that were left unchanged.
        /// </summary>
        int mNumUpdated;
        int mNumInserted;
        int mNumOK;
        /// <summary>
        /// Set by run and cleared after the first day that counts any study. Per-study lines
        /// therefore appear only for that day, which is the newest matching date because run walks
        /// backwards.
        /// </summary>
        bool mVerbose;
        /// <summary>
        /// Concept-name code values that mark an SR as a radiology report. They come from
        /// configuration, split on commas and trimmed.
        /// </summary>
        List<String> mCodeValues;

        public DateTime mStartDate;
        public DateTime mStopDate;
        /// <summary>
        /// Packs and unpacks a yyyyMMdd integer: value/10000 is the year, (value%10000)/100 the
        /// month, value%100 the day. An impossible month or day makes the DateTime constructor
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public int StartDate
        {
            get
            {
                return mStartDate.Year*10000 + mStartDate.Month*100 + mStartDate.Day;
            }

            set
            {
                mStartDate = new DateTime(value / 10000, (value % 10000) / 100, value % 100);
            }
        }

        /// <summary>
        /// Uses the same yyyyMMdd encoding as StartDate.
        /// </summary>
        public int StopDate
        {
            get
            {
                return mStopDate.Year * 10000 + mStopDate.Month * 100 + mStopDate.Day;
            }

            set
            {
                mStopDate = new DateTime(value / 10000, (value % 10000) / 100, value % 100);

            }
        }

        /// <summary>
        /// When true, insertReport and updateReport skip their SQL but still increment their
        /// counters, so the totals show what would change.
        /// </summary>
        public bool mDryRun;


        public ReportRecovery(string databaseServer) : base(databaseServer)
        {
            string codes = getDicomWebConfig("StorageManager", "RadiologyReportCodeValue");
            mCodeValues = codes.Split(',').Select(e=>e.Trim()).ToList();
        }

        public void run()
        {
             mTagRW = new DWTagRW();
            // Swapping makes the loop below work whichever order the two dates were given in.
            if (mStartDate > mStopDate)
            {
                DateTime temp = mStartDate;
                mStartDate = mStopDate;
                mStopDate = temp;
            }

            WriteLine("Checking DICOM SR radiology reports...");
            mVerbose = true;
            // Goes from newest to oldest, one day at a time, and includes both end dates.
            for (DateTime d = mStopDate; d >= mStartDate; d = d.AddDays(-1))
            {
                // Formatting as yyyyMMdd and parsing it gives the same integer form that the
                // StudyDate query parameter receives.
                int studyDate = Convert.ToInt32(d.ToString("yyyyMMdd"));
                processStudies(studyDate);
            }
            WriteLine("Done.");
        }


        /// <summary>
        /// Sets final when the VerificationFlag (0040,A493) equals VERIFIED, ignoring case. It
        /// returns true only when the first Code Value (0008,0100) in the Concept Name Code
        /// Sequence (0040,A043) is one of mCodeValues. final can be true even when the method
        /// returns false.
        /// </summary>
        bool isRadiologyReport(BaseTool.DicomFile dicomFile, out bool final)
        {
            final = false;
            if (!mTagRW.Open(dicomFile.FilePath, true))
            {
                WriteLine($"Cannot open {dicomFile.FilePath}");
                return false;
            }
            string verificationFlag = mTagRW.GetFirstTagValue(0x0040, 0xA493);
            if (verificationFlag != null && String.Compare(verificationFlag, "VERIFIED", StringComparison.OrdinalIgnoreCase) == 0)
            {
                final = true;
            }
            if (!mTagRW.OpenSequence(0x0040, 0xA043))
            {
                WriteLine($"Cannot open concept name sequence {dicomFile.FilePath}");
                // Closes the file before the early return, so mTagRW can be reused for the next
                // file.
                mTagRW.Close(false);
                return false;
            }
            string codeValue = mTagRW.GetFirstTagValue(0x0008, 0x0100);
            mTagRW.CloseSequence();
            mTagRW.Close(false);
            return codeValue != null && mCodeValues.Contains(codeValue);
        }

        void processStudy(int studyKey, bool verbose)
        {
            // Lists location and keys for every instance of the study whose SOP class matches the
            // UID below. The folder is built as \\HostName\ShareName.
            string sql =
                "select I.FileSizeKB,\r\n'\\\\' + V.HostName + '\\' + V.ShareName, I.FilePath, I.SOPInstanceUID as FileName,\r\nI.Suffix, I.SOPInstanceKey, I.SeriesKey from Study S\r\njoin Series R on S.StudyKey = R.StudyKey\r\njoin Image I on R.SeriesKey = I.SeriesKey\r\njoin StorageVolumes V on I.VolumeID = V.VolumeID ";
            // Picks between two query forms: one filters on Image.SOPClassUID directly, the other
            // reaches the UID through a join on SOPConfiguration.
            if (BaseTool.HasImageCompressionLevelTable(mDB))
            {
                sql += "where S.StudyKey=@StudyKey and I.SOPClassUID='1.2.840.10008.5.1.4.1.1.88.11' order by I.SOPInstanceKey";
            }
            else
            {
                sql += "inner join SOPConfiguration on I.SOPClassKey = SOPConfiguration.SOPConfigurationID where S.StudyKey=@StudyKey and SOPConfiguration.SOPClassUID='1.2.840.10008.5.1.4.1.1.88.11' order by I.SOPInstanceKey";
            }

            // reportID 0 means the study has no Report row. reportKey 0 means the row's
            // SOPInstanceKey is null.
            int reportID = 0;
            long reportKey = 0;
            string reportStatus = string.Empty;
            List<BaseTool.DicomFile> instances = null;

            using (SqlCommand cmd = new SqlCommand(sql, mDB))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("@StudyKey", studyKey);
                instances = base.GetDicomFiles(cmd);
            }

            sql =
                "select ReportID, SOPInstanceKey, Status from Report where StudyKey=@StudyKey";
            using (SqlCommand cmd = new SqlCommand(sql, mDB))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("StudyKey", studyKey);
                SqlDataReader dataReader = cmd.ExecuteReader();
                // Only the first Report row of the study is read.
                if (dataReader.Read())
                {
                    reportID = dataReader.GetInt32(0);
                    if (!dataReader.IsDBNull(1))
                    {
                        reportKey = SqlDataReaderUtil.GetInt64or32(dataReader, 1);
                    }
                    reportStatus = dataReader.GetString(2);
                }
                dataReader.Close();
            }

            // Returns before any counter changes, so studies without SR instances appear in no
            // total.
            if (instances.Count == 0)
            {
                return;
            }

            // An existing report without an SOPInstanceKey is non-DICOM and is left as it is.
            if (reportID > 0 && reportKey == 0)
            {
                if (verbose)
                {
                    WriteLine($"Study {studyKey}: non-DICOM report");
                }
                mNumOK++;
                return;
            }

            // With a report row and a single SR, that SR is accepted without opening the file.
            if (reportID > 0 && instances.Count == 1)
            {
                if (verbose)
                {
                    WriteLine($"Study {studyKey}: only one DICOM SR");
                }
                mNumOK++;
                return;
            }

            BaseTool.DicomFile radiologyReport = null;
            // A final report displaces any earlier pick, and a preliminary one never displaces a
            // final. Among reports of the same kind, the last in SOPInstanceKey order wins.
            // Example: preliminary key 5, final key 7, preliminary key 9 picks key 7 with type F.
            string reportType = "P";
            for (int i = 0; i < instances.Count; i++)
            {
                BaseTool.DicomFile dicomFile = instances[i];
                bool final;
                if (isRadiologyReport(dicomFile, out final))
                {
                    if (reportType != "F"  || final)
                    {
                        radiologyReport = dicomFile;
                        reportType = final ? "F":"P";
                    }
                }
            }
            if (radiologyReport == null)
            {
                if (verbose)
                {
                    WriteLine($"Study {studyKey}: no radiology report");
                }
                mNumOK++;
                return;
            } 

            if (reportID == 0)
            {
                if (verbose)
                {
                    WriteLine($"Study {studyKey}: inserting radiology report is {radiologyReport.SOPInstanceKey}");
                }
                insertReport(studyKey, radiologyReport, reportType);
                return;
            }


            // When the keys match, the stored Status is not compared or changed.
            if (reportKey != radiologyReport.SOPInstanceKey)
            {
                if (verbose)
                {
                    WriteLine($"Study {studyKey}: current report is {reportKey}, radiology report is {radiologyReport.SOPInstanceKey}, updating");
                }
                updateReport(reportID, radiologyReport, reportType);
                return;
            }
            if (verbose)
            {
                WriteLine($"Study {studyKey}: current report {reportKey} is radiology report");
            }
            mNumOK++;
        }


        /// <summary>
        /// The INSERT…SELECT copies StudyInstanceUID from the Study row. UserID 0 and UserName
        /// DICOM mark the row as created from DICOM.
        /// </summary>
        void insertReport(int studyKey, BaseTool.DicomFile report, string status)
        {
            if (!mDryRun)
            {
                string sql =
                    "insert into Report (StudyKey,VolumeID,FilePath,Status,UserID,UserName,TimeStamp,RISOrderKey,StudyInstanceUID,SOPInstanceKey)"
                    + "select @StudyKey,null,null,@Status,0,'DICOM',current_timestamp,NULL,StudyInstanceUID,@SOPInstanceKey from Study where StudyKey=@StudyKey";
                using (SqlCommand cmd = new SqlCommand(sql, mDB))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("StudyKey", studyKey);
                    cmd.Parameters.AddWithValue("SOPInstanceKey", report.SOPInstanceKey);
                    cmd.Parameters.AddWithValue("Status", status);
                    cmd.ExecuteNonQuery();
                }
            }
            mNumInserted++;
        }

        /// <summary>
        /// Clears VolumeID and FilePath, so the row refers to the report only through
        /// SOPInstanceKey.
        /// </summary>
        void updateReport(int reportID, BaseTool.DicomFile report, string status)
        {
            if (!mDryRun)
            {
                string sql =
                    "update Report set VolumeID=null,FilePath=null,Status=@Status,SOPInstanceKey=@SOPInstanceKey where ReportID=@ReportID";
                using (SqlCommand cmd = new SqlCommand(sql, mDB))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("SOPInstanceKey", report.SOPInstanceKey);
                    cmd.Parameters.AddWithValue("ReportID", reportID);
                    cmd.Parameters.AddWithValue("Status", status);
                    cmd.ExecuteNonQuery();
                }
            }
            mNumUpdated++;
        }

        /// <summary>
        /// All study keys are read and the reader is closed before processing begins, so
        /// processStudy can run its own commands on mDB.
        /// </summary>
        void processStudies(int studyDate)
        {
            mNumUpdated = 0;
            mNumInserted = 0;
            mNumOK = 0;

            string sql =
                "select StudyKey from Study where StudyDate=@StudyDate";
            List<int> studies = new List<int>();
            using (SqlCommand cmd = new SqlCommand(sql, mDB))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("StudyDate", studyDate);
                SqlDataReader dataReader = cmd.ExecuteReader();
                while (dataReader.Read())
                {
                    studies.Add(dataReader.GetInt32(0));
                }
                dataReader.Close();
            }


            foreach (int studyKey in studies)
            {
                processStudy(studyKey, mVerbose);
            }
            // Days on which no study was counted print nothing. The first day that prints turns
            // verbose output off for the rest of the run.
            if (mNumOK + mNumUpdated + mNumInserted > 0)
            {
                if (mDryRun)
                {
                    WriteLine($"{studyDate} - {mNumOK} OK, {mNumUpdated} updated, {mNumInserted} inserted (dry run)");
                }
                else
                {
                    WriteLine($"{studyDate} - {mNumOK} OK, {mNumUpdated} updated, {mNumInserted} inserted");
                }
                mVerbose = false;
            }
        }
    }
}
