using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Xml;
using ElvaLor.PACS.Tools.FixUp.Commons;
using ElvaLor.PACS.Tools.FixUp.Commons.SOAP;
using ElvaLor.PACS.Tools.FixUp.Commons.SOAP.wsQC;

namespace ElvaLor.PACS.Tools.FixUp.EditPatient
{
    /*
     * This tool performs patient attribute edits. For each patient attribute in the input list, it searches for matches of the Src* attributes
     * in DataService's DB. If the Dst* attributes are identical to the Src* attributes no work is done on the database. Otherwise,
     * the tool decides based on the Destination whether a study merge (wiith WorkingCopy) or a patient attrbute edit is needed.
     * It sends commands to QCProcessor via the wsQC web service, so it does not need to know all the steps needed.
     */
    class EditPatient : BaseTool
    {
        public string Table; // input table name, including database name. For example, Validation.dbo.FixMerges"

        public bool FixReports; // should we change HL7 RIS Reports

        /// <summary>
        /// Key of the row currently being processed; set by ReadNextEntry and used by UpdateStatus
        /// and in every error message from AddJob.
        /// </summary>
        int ID;

        /// <summary>
        /// Source attributes of the current row. A NULL column becomes a null string, and a NULL
        /// birth date becomes default(DateTime), which GetPatientKey and the job builders both read
        /// as "no value".
        /// </summary>
        string SrcPatientID;
        string SrcIssuerOfPatientID;
        string SrcPatientName;
        DateTime SrcPatientBirthDate;
        string SrcPatientSex;
        string SrcStudyInstanceUID;

        /// <summary>
        /// Destination attributes, read and defaulted the same way as the Src* fields; a null value
        /// leaves its element out of a split job and leaves the Value out of an edit job's Tag.
        /// </summary>
        string DstPatientID;
        string DstIssuerOfPatientID;
        string DstPatientName;
        DateTime DstPatientBirthDate;
        string DstPatientSex;

        // Wait if there are more pending ObjectManip jobs than this
        public int MaxNumJobs = 5000;

        public EditPatient(string databaseServer) : base(databaseServer)
        {
        }

        /// <summary>
        /// Throttles the main loop: counts every row in DicomWebDB.dbo.ObjectManipJob and, while
        /// the count is above MaxNumJobs, re-counts every 500 ms, returning only once the backlog
        /// is at or below the limit. With the default 5000, a count of 5001 blocks and 5000 does
        /// not.
        /// </summary>
        void WaitForOMA()
        {
            using (SqlCommand cmd = new SqlCommand("select count(1) from DicomWebDB.dbo.ObjectManipJob", mDB))
            {
                cmd.CommandType = CommandType.Text;

                int num = (int)cmd.ExecuteScalar();
                if(num > MaxNumJobs)
                {
                    WriteLine(string.Format("Too many ObjectManipJob entries ({0}), waiting...", num));
                    while (num > MaxNumJobs)
                    {
                        Thread.Sleep(500);
                        num = (int)cmd.ExecuteScalar();
                    }
                }
            }
        }

        /// <summary>
        /// Loads one row whose Status is NULL or 0 into the shared fields and returns false when
        /// none is left. There is no ORDER BY, so the server decides which pending row comes first;
        /// the loop still ends because every path in UpdatePatientAttributes writes a non-zero
        /// Status before the next read.
        /// </summary>
        bool ReadNextEntry()
        {
            // The table name cannot be passed as a parameter, so it is concatenated; run has
            // already limited it to letters, digits and dots.
            using (SqlCommand cmd = new SqlCommand(@"select top(1)
ID,
SrcPatientID,
SrcIssuerOfPatientID,
SrcPatientName,
SrcPatientBirthDate,
SrcPatientSex,
SrcStudyInstanceUID,
DstPatientID,
DstIssuerOfPatientID,
DstPatientName,
DstPatientBirthDate,
DstPatientSex
from " + Table + " where coalesce(Status,0) = 0", mDB))
            {
                cmd.CommandType = CommandType.Text;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        dr.Close();
                        return false;
                    }

                    // ID is read without a null check, so the ID column must be non-null, as it is
                    // in the create script that run prints.
                    ID = dr.GetInt32(0);

                    SrcPatientID = dr.IsDBNull(1) ? null : dr.GetString(1);
                    SrcIssuerOfPatientID = dr.IsDBNull(2) ? null : dr.GetString(2);
                    SrcPatientName = dr.IsDBNull(3) ? null : dr.GetString(3);
                    SrcPatientBirthDate = dr.IsDBNull(4) ? default(DateTime) : dr.GetDateTime(4);
                    SrcPatientSex = dr.IsDBNull(5) ? null : dr.GetString(5);
                    SrcStudyInstanceUID = dr.IsDBNull(6) ? null : dr.GetString(6);

                    DstPatientID = dr.IsDBNull(7) ? null : dr.GetString(7);
                    DstIssuerOfPatientID = dr.IsDBNull(8) ? null : dr.GetString(8);
                    DstPatientName = dr.IsDBNull(9) ? null : dr.GetString(9);
                    DstPatientBirthDate = dr.IsDBNull(10) ? default(DateTime) : dr.GetDateTime(10);
                    DstPatientSex = dr.IsDBNull(11) ? null : dr.GetString(11);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns every StudyInstanceUID of the given patient, or an empty array when the patient
        /// has no studies.
        /// </summary>
        string[] ReadStudyInstanceUIDs(int PatientKey)
        {
            List<string> ans = new List<string>();

            // Study and Patient are unqualified here, so they resolve in the connection's current
            // database, unlike the DicomWebDB.dbo names used elsewhere.
            using (SqlCommand cmd = new SqlCommand("select StudyInstanceUID from Study where PatientKey=@PatientKey", mDB))
            {
                cmd.CommandType = CommandType.Text;

                cmd.Parameters.Add("@PatientKey", SqlDbType.Int).Value = PatientKey;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        ans.Add(dr.GetString(0));
                    }
                }
            }
            return ans.ToArray();
        }

        /// <summary>
        /// Writes the outcome code for the current row (this.ID). Codes used by the loop: -10
        /// source patient not found, -11 study not under the source patient, 3 nothing to do, 4
        /// source patient has no studies, 1 split or edit job accepted, 2 move job accepted, and
        /// AddJob's -1, -2 or -3 on failure.
        /// </summary>
        void UpdateStatus(int status)
        {
            using (SqlCommand cmd = new SqlCommand("update " + Table + " set Status=@Status where ID=@ID", mDB))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add("@Status", SqlDbType.Int).Value = status;
                cmd.Parameters.Add("@ID", SqlDbType.Int).Value = this.ID;
                cmd.ExecuteNonQuery();
            }
        }

        int GetPatientKey(string PatientID, string IssuerOfPatientID, string PatientName, DateTime PatientBirthDate, string PatientSex)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                var cmdText = new System.Text.StringBuilder("select PatientKey from Patient where");

                cmdText.Append(" PatientID");
                if (PatientID != null)
                {
                    cmdText.Append("=@PatientID");
                    cmd.Parameters.Add("@PatientID", SqlDbType.VarChar, 64).Value = PatientID;
                }
                else
                    cmdText.Append(" is null");

                cmdText.Append(" and IssuerOfPatientID");
                if (IssuerOfPatientID != null)
                {
                    cmdText.Append("=@IssuerOfPatientID");
                    cmd.Parameters.Add("@IssuerOfPatientID", SqlDbType.VarChar, 64).Value = IssuerOfPatientID;
                }
                else
                    cmdText.Append(" is null");

                cmdText.Append(" and PatientName");
                if (PatientName != null)
                {
                    cmdText.Append("=@PatientName");
                    cmd.Parameters.Add("@PatientName", SqlDbType.VarChar, 324).Value = PatientName;
                }
                else
                    cmdText.Append(" is null");

                cmdText.Append(" and PatientBirthDate");
                if (PatientBirthDate != default(DateTime))
                {
                    cmdText.Append("=@PatientBirthDate");
                    cmd.Parameters.Add("@PatientBirthDate", SqlDbType.DateTime).Value = PatientBirthDate;
                }
                else
                    cmdText.Append(" is null");

                cmdText.Append(" and PatientSex");
                if (PatientSex != null)
                {
                    cmdText.Append("=@PatientSex");
                    cmd.Parameters.Add("@PatientSex", SqlDbType.VarChar, 16).Value = PatientSex;
                }
                else
                    cmdText.Append(" is null");

                cmd.CommandType = CommandType.Text;
                cmd.CommandText = cmdText.ToString();

                cmd.Connection = mDB;

                // ExecuteScalar yields the first column of the first row, so with several matching
                // patients only one key comes back; with no match it yields null, mapped to 0,
                // which callers treat as "not found".
                object res = cmd.ExecuteScalar();
                return (res == null) ? 0 : (int)res;
            }
        }

        /// <summary>
        /// Source and destination lookups share GetPatientKey, so both sides follow the same null
        /// rules.
        /// </summary>
        int GetSrcPatientKey()
        {
            return GetPatientKey(SrcPatientID, SrcIssuerOfPatientID, SrcPatientName, SrcPatientBirthDate, SrcPatientSex);
        }

        int GetDstPatientKey()
        {
            return GetPatientKey(DstPatientID, DstIssuerOfPatientID, DstPatientName, DstPatientBirthDate, DstPatientSex);
        }

        /// <summary>
        /// Builds a Split job with the single source study under Source and the destination
        /// attributes under Target; the loop uses it when a study UID is given and no destination
        /// patient matches. Each Target element is written only for a non-null value, and the birth
        /// date is written as yyyyMMdd.
        /// </summary>
        private string GenerateStudySplitJob()
        {
            using (StringWriter stw = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(stw))
                {
                    writer.WriteStartDocument();

                    // Every job builder writes the same envelope: a Batch element in the DicomWeb
                    // namespace holding one Job with PIR false, UpdateFiles true, the Sender and
                    // Login values and a local-time timestamp.
                    writer.WriteStartElement("Batch", "DicomWeb");
                    writer.WriteStartElement("Job");
                    writer.WriteAttributeString("PIR", "false");
                    writer.WriteAttributeString("UpdateFiles", "true");

                    writer.WriteElementString("Action", "Split");
                    writer.WriteElementString("Sender", "FIXUP00");
                    writer.WriteElementString("Timestamp", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    writer.WriteElementString("Login", "Fixup");

                    writer.WriteStartElement("Source");
                    writer.WriteElementString("StudyInstanceUID", SrcStudyInstanceUID);
                    writer.WriteEndElement(); // Source

                    writer.WriteStartElement("Target");

                    if (DstPatientID != null)
                        writer.WriteElementString("PatientID", DstPatientID);

                    if (DstIssuerOfPatientID != null)
                        writer.WriteElementString("IssuerOfPatientID", DstIssuerOfPatientID);

                    if (DstPatientName != null)
                        writer.WriteElementString("PatientsName", DstPatientName);

                    if (DstPatientBirthDate != default(DateTime))
                        writer.WriteElementString("PatientsBirthDate", DstPatientBirthDate.ToString("yyyyMMdd"));

                    if (DstPatientSex != null)
                        writer.WriteElementString("PatientsSex", DstPatientSex);

                    writer.WriteEndElement(); // Target

                    writer.WriteEndElement(); // Job
                    writer.WriteEndElement(); // Batch
                    writer.Flush();
                    writer.Close();

                    // Read after Close, inside the using blocks, so the writer has flushed all its
                    // output into the StringWriter.
                    return stw.ToString();
                }
            } // using
        }

        /// <summary>
        /// Builds an Edit job for the whole source patient, addressed by PatientKey, listing DICOM
        /// patient tags as substitutions: (0010,0010) name, (0010,0020) ID, (0010,0021) issuer,
        /// (0010,0030) birth date and (0010,0040) sex. The loop uses it when no study UID is given
        /// and no destination patient matches.
        /// </summary>
        private string GeneratePatientEditJob(int SrcPatientKey)
        {
            using (StringWriter stw = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(stw))
                {
                    writer.WriteStartDocument();

                    writer.WriteStartElement("Batch", "DicomWeb");
                    writer.WriteStartElement("Job");
                    writer.WriteAttributeString("PIR", "false");
                    writer.WriteAttributeString("UpdateFiles", "true");

                    writer.WriteElementString("Action", "Edit");
                    writer.WriteElementString("Sender", "FIXUP00");
                    writer.WriteElementString("Timestamp", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    writer.WriteElementString("Login", "Fixup");

                    writer.WriteStartElement("Source");
                    writer.WriteElementString("PatientKey", Convert.ToString(SrcPatientKey));
                    writer.WriteEndElement(); // Source

                    writer.WriteStartElement("Substitutions");

                    writer.WriteStartElement("Tag");
                    writer.WriteAttributeString("Group", "0010");
                    writer.WriteAttributeString("Element", "0010");
                    // A null destination value still writes the Tag, only without a Value child.
                    if (DstPatientName != null)
                        writer.WriteElementString("Value", DstPatientName);
                    writer.WriteEndElement(); // Tag 0010,0010

                    writer.WriteStartElement("Tag");
                    writer.WriteAttributeString("Group", "0010");
                    writer.WriteAttributeString("Element", "0020");
                    if (DstPatientID != null)
                        writer.WriteElementString("Value", DstPatientID);
                    writer.WriteEndElement(); // Tag 0010,0020

                    writer.WriteStartElement("Tag");
                    writer.WriteAttributeString("Group", "0010");
                    writer.WriteAttributeString("Element", "0021");
                    if (DstIssuerOfPatientID != null)
                        writer.WriteElementString("Value", DstIssuerOfPatientID);
                    writer.WriteEndElement(); // Tag 0010,0021

                    // The birth date Tag is the only conditional one: two default dates (both
                    // NULL) add no Tag, while a source date with a NULL destination date adds a
                    // Tag with no Value.
                    if (SrcPatientBirthDate != DstPatientBirthDate)
                    {
                        writer.WriteStartElement("Tag");
                        writer.WriteAttributeString("Group", "0010");
                        writer.WriteAttributeString("Element", "0030");
                        if (DstPatientBirthDate != default(DateTime))
                            writer.WriteElementString("Value", DstPatientBirthDate.ToString("yyyyMMdd"));
                        writer.WriteEndElement(); // Tag 0010,0030
                    }

                    writer.WriteStartElement("Tag");
                    writer.WriteAttributeString("Group", "0010");
                    writer.WriteAttributeString("Element", "0040");
                    if (DstPatientSex != null)
                        writer.WriteElementString("Value", DstPatientSex);
                    writer.WriteEndElement(); // Tag 0010,0040

                    writer.WriteEndElement(); // Substitutions

                    writer.WriteEndElement(); // Job
                    writer.WriteEndElement(); // Batch
                    writer.Flush();
                    writer.Close();

                    return stw.ToString();
                }
            } // using
        }

        /// <summary>
        /// Builds a Move job listing each given study UID under Source and the existing destination
        /// patient's key under Target; the loop passes either the single requested study or all
        /// studies of the source patient.
        /// </summary>
        private string GenerateStudyMoveJob(string[] suids, int DstPatientKey)
        {
            using (StringWriter stw = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(stw))
                {
                    writer.WriteStartDocument();

                    writer.WriteStartElement("Batch", "DicomWeb");
                    writer.WriteStartElement("Job");
                    writer.WriteAttributeString("PIR", "false");
                    writer.WriteAttributeString("UpdateFiles", "true");

                    writer.WriteElementString("Action", "Move");
                    writer.WriteElementString("Sender", "FIXUP00");
                    writer.WriteElementString("Timestamp", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    writer.WriteElementString("Login", "Fixup");

                    writer.WriteStartElement("Source");
                    foreach (string suid in suids)
                        writer.WriteElementString("StudyInstanceUID", suid);
                    writer.WriteEndElement(); // Source

                    writer.WriteStartElement("Target");
                    writer.WriteElementString("PatientKey", Convert.ToString(DstPatientKey));
                    writer.WriteEndElement(); // Target

                    writer.WriteEndElement(); // Job
                    writer.WriteEndElement(); // Batch
                    writer.Flush();
                    writer.Close();

                    return stw.ToString();
                }
            } // using
        }

        // status - result to return upon success
        private int AddJob(string job, int status)
        {
            // Submits the job XML to the wsQC endpoint at the fixed local URL and maps the reply
            // to a status: the given status on success, -1 when the first result has a non-zero
            // StatusCode, -2 when no result list comes back, -3 when every attempt threw.
            wsQCServiceSoap client = new wsQCServiceSoapClient(wsQCServiceSoapClient.EndpointConfiguration.wsQCServiceSoap, "http://localhost:8180/ws/wsQC/wsQC.asmx");
            dtoQCJob jobs = new dtoQCJob();
            jobs.CheckOnly = false;
            jobs.Job = job;

            string last_error = string.Empty;
            dtoQCJobResultList result = null;
            // Up to three attempts; each failed one sleeps 5 seconds, including the last, so an
            // unreachable service costs about 15 seconds per row before -3 is returned.
            const int retries = 3;
            for(int i=0;i<retries;i++)
            { 
                try
                {
                    result = client.AddJob(jobs);
                }
                catch (Exception ex)
                {
                    last_error = ex.Message;
                    Thread.Sleep(5000);
                    continue;
                }
                // Reached only after a call that did not throw, ending the retries.
                break;
            }
            // The call is over, so the channel is released at once, whether it faulted or not.
            ((System.ServiceModel.ICommunicationObject)client).Abort();
            if(result == null)
            { 
                WriteLine(string.Format("ERROR ID {0}: {1}", ID, last_error));
                return -3;
            }
            if(result.JobResultList == null || result.JobResultList.Length < 1)
            {
                WriteLine(string.Format("ERROR ID {0}: Server did not return status", ID));
                return -2;
            }
            // Only the first entry of JobResultList is checked, as a single Job is sent.
            if(result.JobResultList[0].StatusCode != 0)
            { 
                WriteLine(string.Format("ERROR ID {0}: {1}", ID, result.JobResultList[0].ErrorText));
                return -1;
            }
            return status;
        }

        /// <summary>
        /// One pass per pending row until ReadNextEntry finds none. Rows that need no job (status
        /// -10, -11, 3 or 4) continue at once, skipping report relinking and the backlog wait; rows
        /// that reach a job get AddJob's result as their status even on failure, so they are not
        /// picked up again.
        /// </summary>
        void UpdatePatientAttributes()
        {
            while (true)
            {
                CheckPause();
                if (!ReadNextEntry())
                    break;

                int SrcPatientKey = GetSrcPatientKey();
                // 0 means no patient matched all five source attributes.
                if (SrcPatientKey == 0)
                {
                    UpdateStatus(-10);
                    continue;
                }

                int DstPatientKey = GetDstPatientKey();

                int jobResult;

                // With a study UID only that study is handled; without one the whole source
                // patient is.
                if (SrcStudyInstanceUID != null)
                {
                    var suids = ReadStudyInstanceUIDs(SrcPatientKey);
                    // The study must belong to the source patient; otherwise nothing is submitted.
                    if (Array.IndexOf(suids, SrcStudyInstanceUID) < 0)
                    {
                        UpdateStatus(-11);
                        continue;
                    }

                    // study is already where it should be
                    if (SrcPatientKey == DstPatientKey)
                    {
                        UpdateStatus(3);
                        continue;
                    }

                    // Existing destination: move the one study there. No destination: split it off
                    // with the destination attributes as target.
                    if (DstPatientKey > 0)
                    {
                        suids = new string[] { SrcStudyInstanceUID };
                        string job = GenerateStudyMoveJob(suids, DstPatientKey);
                        jobResult = AddJob(job, 2);
                    }
                    else
                    {
                        string job = GenerateStudySplitJob();
                        jobResult = AddJob(job, 1);
                    }
                }
                else
                {
                    // patients are already the same
                    if (SrcPatientKey == DstPatientKey)
                    {
                        UpdateStatus(3);
                        continue;
                    }

                    // Existing destination: move all of the source patient's studies to it, or
                    // record 4 if there are none. No destination: edit the source patient in
                    // place.
                    if (DstPatientKey > 0)
                    {
                        string[] suids = ReadStudyInstanceUIDs(SrcPatientKey);
                        if (suids.Length == 0)
                        {
                            UpdateStatus(4);
                            continue;
                        }
                        string job = GenerateStudyMoveJob(suids, DstPatientKey);
                        jobResult = AddJob(job, 2);
                    }
                    else
                    {
                        string job = GeneratePatientEditJob(SrcPatientKey);
                        jobResult = AddJob(job, 1);
                    }
                }

                UpdateStatus(jobResult); // assume QCProcessor runs without failures...

                // Runs right after submission for accepted and failed jobs alike, with the row's
                // source and destination IDs and study UID.
                if (FixReports)
                    FixHL7Reports(SrcPatientID, SrcIssuerOfPatientID, DstPatientID, DstIssuerOfPatientID, SrcStudyInstanceUID);

                WaitForOMA();
            }
        }

        /// <summary>
        /// Links unattached reports (StudyKey NULL) whose RIS order belongs to the source patient
        /// ID to the study with the same accession number under the destination patient ID, copying
        /// its StudyKey and StudyInstanceUID. Does nothing when either ID is null or empty, or when
        /// both ID and issuer are unchanged.
        /// </summary>
        void FixHL7Reports(string SrcPatientID, string SrcIssuerOfPatientID, string DstPatientID, string DstIssuerOfPatientID, string SUID)
        {
            if (string.IsNullOrEmpty(SrcPatientID) || string.IsNullOrEmpty(DstPatientID) ||
                ((SrcPatientID == DstPatientID) && (SrcIssuerOfPatientID == DstIssuerOfPatientID)))
                return;

            // A null issuer parameter switches its condition off, so any issuer matches; the join
            // only sees studies already recorded under the destination patient at the moment this
            // runs.
            string sql = @"update r set r.StudyKey = s.StudyKey, r.StudyInstanceUID = s.StudyInstanceUID
from DicomWebDB.dbo.Report r
join DicomWebDB.dbo.RISOrder ro on ro.RISOrderKey = r.RISOrderKey
join DicomWebDB.dbo.RISPatient rp on rp.RISPatientKey = ro.RISPatientKey
join DicomWebDB.dbo.Study s on s.AccessionNumber = ro.AccessionNumber
join DicomWebDB.dbo.Patient p on p.PatientKey = s.PatientKey
where p.PatientID = @DstPatientID and (@DstIssuerOfPatientID is null or p.IssuerOfPatientID = @DstIssuerOfPatientID) and
    rp.PatientID = @SrcPatientID and (@SrcIssuerOfPatientID is null or rp.IssuerOfPatientID = @SrcIssuerOfPatientID) and
    r.StudyKey is NULL";

            // With a study UID, only reports for that study are relinked.
            if (SUID != null)
                sql += " and s.StudyInstanceUID = @SUID";

            using (SqlCommand cmd = new SqlCommand(sql, mDB))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add("@DstPatientID", SqlDbType.VarChar, 64).Value = DstPatientID;
                // Null issuers are sent as DBNull so the "is null" tests in the SQL take effect.
                cmd.Parameters.Add("@DstIssuerOfPatientID", SqlDbType.VarChar, 64).Value = DstIssuerOfPatientID == null ? DBNull.Value : (object) DstIssuerOfPatientID;
                cmd.Parameters.Add("@SrcPatientID", SqlDbType.VarChar, 64).Value = SrcPatientID;
                cmd.Parameters.Add("@SrcIssuerOfPatientID", SqlDbType.VarChar, 64).Value = SrcIssuerOfPatientID == null ? DBNull.Value : (object) SrcIssuerOfPatientID;
                
                if (SUID != null)
                    cmd.Parameters.Add("@SUID", SqlDbType.VarChar, 64).Value = SUID;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks the table name, then checks that the table exists, and only then starts the loop.
        /// </summary>
        public void run()
        {
            if(string.IsNullOrEmpty(Table))
            {
                WriteLine("Input table not specified.");
                return;
            }

            // the regexp check is here to avoid SQL injection, because we can't use parameters for table names
            var checkRegex = new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9.]*$");

            // The pattern allows only letters, digits and dots, so Validation.dbo.EditPatient
            // passes while a name with underscores, brackets or spaces is rejected.
            if(!checkRegex.IsMatch(Table))
            {
                WriteLine("Input table name contains invalid characters.");
                return;
            }

            // object_id returns NULL for an unknown name, which the CASE maps to 0.
            SqlCommand cmd = new SqlCommand("select case when object_id('" + Table + "') is not null then 1 else 0 end", mDB);
            cmd.CommandType = CommandType.Text;

            if ((int)cmd.ExecuteScalar() == 0)
            {
                string constraintName = "PK_";
                int i = Table.LastIndexOf('.');
                if (i >= 0)
                    constraintName += Table.Substring(i + 1);
                // The printed script has the columns ReadNextEntry reads, with Status left NULL so
                // new rows count as pending.
                WriteLine("The input table does not exist. To create it run this:\n\n" +
                    "create table " + Table + "(\r\n" +
                    "ID int identity(1,1) NOT NULL,\r\n" +
                    "SrcPatientID varchar(64),\r\n" +
                    "SrcIssuerOfPatientID varchar(64),\r\n" +
                    "SrcPatientName varchar(324),\r\n" +
                    "SrcPatientBirthDate datetime,\r\n" +
                    "SrcPatientSex varchar(16),\r\n" +
                    "SrcStudyInstanceUID varchar(64),\r\n" +
                    "DstPatientID varchar(64),\r\n" +
                    "DstIssuerOfPatientID varchar(64),\r\n" +
                    "DstPatientName varchar(324),\r\n" +
                    "DstPatientBirthDate datetime,\r\n" +
                    "DstPatientSex varchar(16),\r\n" +
                    "Status int,\r\n" +
                    "CONSTRAINT " + constraintName + " PRIMARY KEY CLUSTERED (ID))");
                return;
            }

            UpdatePatientAttributes();

            WriteLine("Done.");
        }
    }
}
