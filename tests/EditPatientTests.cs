/*
 * Tests the EditPatient tool, which reads rows from a Validation table, sends jobs that a QC
 * service process receives, and writes a Status back into each row. QCService starts that process
 * once for the whole class through IClassFixture, and a background thread collects every line it
 * prints after the first into Jobs. The test constructor clears Jobs, so each test sees only its
 * own jobs. Seed creates three patients with studies plus the EditPatient input table, and the
 * tests check output, statuses and the XML of the received jobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace PACSTools.Tests
{
    /// <summary>Runs the QC service stand-in on localhost:8180 and keeps the jobs it accepted.</summary>
    public sealed class QCService : IDisposable
    {
        public readonly List<string> Jobs = new List<string>();
        readonly ToolRunner mRunner = new ToolRunner();
        readonly Process mProcess;

        public QCService()
        {
            mProcess = mRunner.Start("stubs/QCService", "QCService");
            // The first line is read and dropped before the reader thread starts, so the
            // constructor blocks until the process prints it, and that line never lands in Jobs.
            mProcess.StandardOutput.ReadLine();
            // A background thread cannot keep the test host alive; it ends once ReadLine returns
            // null as the output closes.
            new System.Threading.Thread(() =>
            {
                for (string line; (line = mProcess.StandardOutput.ReadLine()) != null;)
                    lock (Jobs) Jobs.Add(line);
            }) { IsBackground = true }.Start();
        }

        public string Received()
        {
            // The 200 ms pause gives the reader thread time to collect lines printed just before
            // the call; jobs arriving later are missed.
            System.Threading.Thread.Sleep(200);
            lock (Jobs) return string.Join("\n", Jobs);
        }

        public void Dispose()
        {
            mProcess.Kill();
            mRunner.Dispose();
        }
    }

    public class EditPatientTests : IClassFixture<QCService>
    {
        const string Folder = "002_ElvaLorPACSToolsFixUpEditPatient", Tool = "EditPatient";
        readonly QCService mService;

        public EditPatientTests(QCService service)
        {
            mService = service;
            // The fixture is shared by all tests in the class, so jobs left by an earlier test are
            // cleared here, under the same lock the reader thread takes.
            lock (service.Jobs) service.Jobs.Clear();
        }

        /// <summary>Patients 1 (P1), 2 (P2, study S20) and 3 (P3, studies S30 and S31); input rows as given.</summary>
        static ToolRunner Seed(params string[] rows)
        {
            var t = new ToolRunner();
            t.Db("DicomWebDB", "insert into Patient (PatientKey, PatientID, IssuerOfPatientID, PatientName, PatientBirthDate, PatientSex) values " +
                "(1, 'P1', 'I', 'A^B', '1970-01-01 00:00:00.000', 'M'), (2, 'P2', 'I', 'X', null, 'F'), (3, 'P3', 'I', 'Y', null, 'F');" +
                "insert into Study (StudyKey, PatientKey, StudyInstanceUID, AccessionNumber) values (20, 2, 'S20', 'A20'), (30, 3, 'S30', 'A30'), (31, 3, 'S31', 'A31')");
            t.Db("Validation", "create table EditPatient (ID integer primary key, SrcPatientID varchar(64), SrcIssuerOfPatientID varchar(64), SrcPatientName varchar(324), " +
                "SrcPatientBirthDate datetime, SrcPatientSex varchar(16), SrcStudyInstanceUID varchar(64), DstPatientID varchar(64), DstIssuerOfPatientID varchar(64), " +
                "DstPatientName varchar(324), DstPatientBirthDate datetime, DstPatientSex varchar(16), Status int);" +
                "insert into EditPatient (SrcPatientID, SrcIssuerOfPatientID, SrcPatientName, SrcPatientBirthDate, SrcPatientSex, SrcStudyInstanceUID, " +
                "DstPatientID, DstIssuerOfPatientID, DstPatientName, DstPatientBirthDate, DstPatientSex) values " + string.Join(", ", rows));
            return t;
        }

        /// <summary>
        /// EditInPlace keeps P1 but changes its name to A^C and its birth date to 1970-01-02;
        /// MoveToExisting moves patient P2 onto the existing patient P3.
        /// </summary>
        const string EditInPlace = "('P1', 'I', 'A^B', '1970-01-01 00:00:00.000', 'M', null, 'P1', 'I', 'A^C', '1970-01-02 00:00:00.000', 'M')";
        const string MoveToExisting = "('P2', 'I', 'X', null, 'F', null, 'P3', 'I', 'Y', null, 'F')";

        [Fact]
        public void SendsEditMoveAndSplitJobsAndWritesEachRowsStatus()
        {
            // The other rows request: a split of S31 to the new patient P9; a row whose source and
            // destination match; a source PX that matches no patient; and study S20 under P3,
            // though S20 belongs to P2. They end with Status 1, 3, -10 and -11.
            using var t = Seed(EditInPlace, MoveToExisting,
                "('P3', 'I', 'Y', null, 'F', 'S31', 'P9', 'I', 'Z', null, 'F')",
                "('P3', 'I', 'Y', null, 'F', null, 'P3', 'I', 'Y', null, 'F')",
                "('PX', 'I', 'Y', null, 'F', null, 'P3', 'I', 'Y', null, 'F')",
                "('P3', 'I', 'Y', null, 'F', 'S20', 'P2', 'I', 'X', null, 'F')");
            // The tool's clock shows 13 o'clock or later, where a 12-hour hour is 12 off.
            int offset = 13 - DateTime.UtcNow.Hour;
            string zone = Environment.GetEnvironmentVariable("TZ");
            // Etc/GMT names carry an inverted sign. For UTC hour 10 the offset is 3, so TZ becomes
            // Etc/GMT-3, which is UTC+3, and the tool's local hour is 13. For UTC hour 20 the
            // offset is -7, and Etc/GMT+7 gives UTC-7, again 13.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (-offset).ToString("+0;-0;+0"));
            var (_, output) = t.Run(Folder, Tool, "--db", "srv");
            // TZ is restored right after the run so later tests see the original zone; a null
            // original removes the variable.
            Environment.SetEnvironmentVariable("TZ", zone);
            Assert.Equal("Done.\n", output);
            Assert.Equal("1|1\n2|2\n3|1\n4|3\n5|-10\n6|-11", t.Db("Validation", "select ID, Status from EditPatient"));
            string jobs = mService.Received();
            Assert.Contains("<Action>Edit</Action>", jobs);
            // The Edit job substitutes all five patient tags, with the birth date written as
            // 19700102.
            Assert.Contains("<Source><PatientKey>1</PatientKey></Source><Substitutions><Tag Group=\"0010\" Element=\"0010\"><Value>A^C</Value></Tag>" +
                "<Tag Group=\"0010\" Element=\"0020\"><Value>P1</Value></Tag><Tag Group=\"0010\" Element=\"0021\"><Value>I</Value></Tag>" +
                "<Tag Group=\"0010\" Element=\"0030\"><Value>19700102</Value></Tag><Tag Group=\"0010\" Element=\"0040\"><Value>M</Value></Tag></Substitutions>", jobs);
            Assert.Contains("<Action>Move</Action>", jobs);
            // The move is sent per study: S20, the only study of P2, goes to PatientKey 3.
            Assert.Contains("<Source><StudyInstanceUID>S20</StudyInstanceUID></Source><Target><PatientKey>3</PatientKey></Target>", jobs);
            Assert.Contains("<Action>Split</Action>", jobs);
            Assert.Contains("<Source><StudyInstanceUID>S31</StudyInstanceUID></Source><Target><PatientID>P9</PatientID><IssuerOfPatientID>I</IssuerOfPatientID>" +
                "<PatientsName>Z</PatientsName><PatientsSex>F</PatientsSex></Target>", jobs);
            // Three lines mean one job each for rows 1, 2 and 3, and none for the rows ending with
            // 3, -10 and -11.
            Assert.Equal(3, jobs.Split('\n').Length);
            foreach (Match stamp in Regex.Matches(jobs, "<Timestamp>(.*?)</Timestamp>"))
            {
                DateTime sent = DateTime.ParseExact(stamp.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                // UtcNow plus offset is the tool's local time. A stamp written with a 12-hour hour
                // would be 12 hours behind and fall outside the two-minute window. Because stamps
                // drop fractions of a second, the difference is not negative.
                Assert.InRange(DateTime.UtcNow.AddHours(offset) - sent, TimeSpan.Zero, TimeSpan.FromMinutes(2));
            }
        }

        [Fact]
        public void MissingOrInvalidTableIsReported()
        {
            using var t = new ToolRunner();
            var (_, output) = t.Run(Folder, Tool, "--db", "srv", "--table", "Validation.dbo.Edits");
            // The create script names its key PK_Edits after the last part of
            // Validation.dbo.Edits, and it breaks lines with \r\n while the surrounding message
            // uses \n.
            Assert.StartsWith("The input table does not exist. To create it run this:\n\ncreate table Validation.dbo.Edits(\r\nID int identity(1,1) NOT NULL,", output);
            Assert.Contains("CONSTRAINT PK_Edits PRIMARY KEY CLUSTERED (ID))\n", output);
            // A name containing ; is refused with its own message.
            Assert.Equal("Input table name contains invalid characters.\n", t.Run(Folder, Tool, "--db", "srv", "--table", "x;drop").Out);
        }

        [Fact]
        public void FixReportsRelinksTheSourcePatientsReports()
        {
            using var t = Seed(MoveToExisting);
            // RIS patient 1 carries P2/I, the source of the move. Its order 5 has accession A30,
            // which belongs to study 30, while A99 on order 6 matches no study.
            t.Db("DicomWebDB", "insert into RISPatient values (1, 'P2', 'I'); insert into RISOrder values (5, 1, 'A30'), (6, 1, 'A99');" +
                "insert into Report (ReportID, StudyKey, RISOrderKey) values (8, null, 5), (9, null, 6)");
            t.Run(Folder, Tool, "--db", "srv", "--fix-reports");
            // Report 8 gets StudyKey 30 and S30 through order 5, while report 9 stays empty.
            Assert.Equal("8|30|S30\n9||", t.Db("DicomWebDB", "select ReportID, StudyKey, StudyInstanceUID from Report order by ReportID"));
        }

        [Fact]
        public void RefusedJobGetsMinusOne()
        {
            // This split row has no DstPatientID, so the job is refused; the tool prints ERROR
            // with the row ID and the reason, then writes -1.
            using var t = Seed("('P3', 'I', 'Y', null, 'F', 'S31', null, null, 'Z', null, 'F')");
            var (_, output) = t.Run(Folder, Tool, "--db", "srv");
            Assert.Equal("ERROR ID 1: Split job without Target/PatientID\nDone.\n", output);
            Assert.Equal("-1", t.Db("Validation", "select Status from EditPatient"));
        }

        [Fact]
        public void WaitsOutsideTheWorkingTime()
        {
            using var t = Seed(EditInPlace);
            TimeSpan now = DateTime.Now.TimeOfDay;
            // Start lies 2 hours ahead and stop 3 hours ahead, wrapping past midnight through %
            // 24, so the current time falls outside the window; at 22:30 they are 00:30:00 and
            // 01:30:00.
            string start = TimeSpan.FromHours((now.TotalHours + 2) % 24).ToString(@"hh\:mm\:ss"), stop = TimeSpan.FromHours((now.TotalHours + 3) % 24).ToString(@"hh\:mm\:ss");
            using (Process p = t.Start(Folder, Tool, "--db", "srv", "--start-time", start, "--stop-time", stop))
            {
                Assert.Equal($"Outside of the working time {start} - {stop}, waiting...", p.StandardOutput.ReadLine());
                // The tool waits instead of exiting, so it is killed after its first line.
                p.Kill();
            }
            // An empty Status shows the row was not processed while the tool waited.
            Assert.Equal("", t.Db("Validation", "select Status from EditPatient"));
        }
    }
}
