/*
 * Tests the three modes of MergePatients on a seeded Patient and Study table. The first gives
 * placeholder IDs to patients without one. The second merges patients that share a patient ID into
 * one patient and moves their studies. The third applies a PatientMapping table in the Migration
 * database, which renames patients and merges them into existing ones. Each test runs the tool on
 * a fresh ToolRunner and compares the printed messages and the rows left behind.
 * --birth-date-must-match turns differing birth dates into skips, and --dryrun must leave every
 * table, Status included, unchanged.
 */
using Xunit;

namespace PACSTools.Tests
{
    public class MergePatientsTests
    {
        const string Folder = "005_MergePatients", Tool = "MergePatients";

        /// <summary>
        /// patients and studies are SQL value lists. Patients take the columns listed here; studies
        /// take only key, patient and date.
        /// </summary>
        static ToolRunner Seed(string patients, string studies)
        {
            var t = new ToolRunner();
            t.Db("DicomWebDB", "insert into Patient (PatientKey, PatientID, IssuerOfPatientID, PatientName, PatientBirthDate, PatientSex, Insertion) values " + patients +
                ";insert into Study (StudyKey, PatientKey, StudyDate) values " + studies);
            return t;
        }

        /// <summary>Patient 1 has no ID; 2, 3 and 4 share P1 (4 with another birth date); 5 has P1 but no study.</summary>
        static ToolRunner SeedSamePid() => Seed(
            "(1, null, 'I', 'No^Id', '19600101', 'F', '2020-01-01 00:00:00.000'), (2, 'P1', 'I', 'Smith', '19700315', 'M', '2020-01-01 00:00:00.000'), " +
            "(3, 'P1', 'I', 'Smith^John', '19700315', null, '2021-05-01 00:00:00.000'), (4, 'P1', 'I', 'Smith^J', '19710101', 'O', '2022-01-01 00:00:00.000'), " +
            "(5, 'P1', 'I', 'Smith^Nostudy', '19700315', 'M', '2020-01-01 00:00:00.000')",
            "(10, 2, 20200101), (11, 3, 20210101), (12, 3, 20210202), (13, 4, 20190101)");

        /// <summary>
        /// A birth date converted with style 112 gives yyyymmdd. Insertion is a DateTime, which Db
        /// prints as yyyy-MM-dd HH:mm:ss, and a null PatientID prints as an empty field.
        /// </summary>
        const string Patients = "select PatientKey, PatientID, PatientName, convert(varchar(50), PatientBirthDate, 112), PatientSex, Insertion from Patient order by PatientKey";

        [Fact]
        public void FixMissingPidGivesNullPlaceholder()
        {
            using var t = SeedSamePid();
            var (_, output) = t.Run(Folder, Tool, "--db", "srv", "--fix-missing-pid");
            // The placeholder is NULL. followed by the patient key, so patient 1 gets NULL.1.
            Assert.Contains("Patient with key 1 -> patient ID NULL.1.", output);
            Assert.Equal("NULL.1", t.Db("DicomWebDB", "select PatientID from Patient where PatientKey = 1"));
        }

        [Fact]
        public void MergeSamePidMergesIntoTheFirstWithTheBestDemographics()
        {
            using var t = SeedSamePid();
            var (_, output) = t.Run(Folder, Tool, "--db", "srv", "--merge-same-pid");
            // Patients 2, 3 and 4 have studies, and 2 is the target. Patient 5 has P1 but no study
            // and is expected to stay apart.
            Assert.Contains("Merging patient 3 -> 2.\nMerging patient 4 -> 2.\nUpdating patient 2.", output);
            // Patient 2 ends with the name Smith^John from 3. Its sex is M, since 3 has none and 4
            // has O. It keeps its own birth date 19700315 over 4's 19710101 and takes the latest
            // Insertion, 2022-01-01 from 4. All four studies then belong to 2.
            Assert.Equal("1||No^Id|19600101|F|2020-01-01 00:00:00\n2|P1|Smith^John|19700315|M|2022-01-01 00:00:00\n5|P1|Smith^Nostudy|19700315|M|2020-01-01 00:00:00", t.Db("DicomWebDB", Patients));
            Assert.Equal("10|2\n11|2\n12|2\n13|2", t.Db("DicomWebDB", "select StudyKey, PatientKey from Study order by StudyKey"));
        }

        [Fact]
        public void MergeSamePidLeavesOutADifferentBirthDateWhenItMustMatch()
        {
            using var t = SeedSamePid();
            var (_, output) = t.Run(Folder, Tool, "--db", "srv", "--merge-same-pid", "--birth-date-must-match");
            // Patient 4's 19710101 differs from 2's 19700315, so only 3 is merged. Patients 2, 4
            // and 5 remain with P1, and study 13 stays with 4.
            Assert.Contains("Birth dates differ (19710101<>19700315), skipping patient 4 with patient ID P1.", output);
            Assert.Equal("2\n4\n5", t.Db("DicomWebDB", "select PatientKey from Patient where PatientID = 'P1' order by PatientKey"));
            Assert.Equal("13|4", t.Db("DicomWebDB", "select StudyKey, PatientKey from Study where StudyKey = 13"));
        }

        /// <summary>OLD1 has a duplicate and NEW1 exists; OLD2's new birth date differs; OLD3's two patients differ in birth date; OLD4 has no birth date or sex.</summary>
        static ToolRunner SeedMapping() => Seed(
            "(5, 'OLD1', 'OI', 'Old^One', '19800101', 'F', null), (6, 'OLD1', 'OI', 'Old^Dup', '19800101', null, null), (7, 'NEW1', 'NI', 'New^Existing', '19800101', 'F', null), " +
            "(8, 'OLD2', 'OI', 'Two', '19900101', 'M', null), (9, 'OLD3', 'OI', 'Three', '19500101', 'M', null), (10, 'OLD3', 'OI', 'Three', '19510101', 'M', null), " +
            "(11, 'OLD4', 'OI', 'Four', null, null, null)",
            "(20, 5, 1), (21, 6, 1), (22, 7, 1), (23, 8, 1)");

        /// <summary>
        /// OLD1's birth date is written with dashes and OLD2's without; OLD3 and OLD4 give only new
        /// IDs.
        /// </summary>
        const string Mappings = "insert into PatientMapping (OldIPID, OldPatientID, NewIPID, NewPatientID, NewPatientName, NewPatientBirthDate, NewPatientSex) values " +
            "('OI', 'OLD1', 'NI', 'NEW1', 'New^Name', '1980-01-01', 'F'), ('OI', 'OLD2', 'NI', 'NEW2', null, '19910101', null), ('OI', 'OLD3', 'NI', 'NEW3', null, null, null), ('OI', 'OLD4', 'NI', 'NEW4', null, null, null)";

        [Fact]
        public void MappingTableIsCreatedThenMergesAndRenamesPatients()
        {
            using var t = SeedMapping();
            // The first run with --use-mapping-table finds no table, creates it and stops, so the
            // mappings can only be inserted afterwards.
            Assert.Equal("Creating table Migration.dbo.PatientMapping...\nDone.\n", t.Run(Folder, Tool, "--db", "srv", "--use-mapping-table").Out);
            t.Db("Migration", Mappings);
            var (_, output) = t.Run(Folder, Tool, "--db", "srv", "--use-mapping-table", "--birth-date-must-match");
            // Duplicate 6 is merged into 5 first, then the existing NEW1 patient 7 into 5, and 5
            // takes NI:NEW1. Patient 5 ends with 7's name New^Existing, not the mapping's
            // New^Name.
            Assert.Contains("Merging patients with old patient ID: 6 -> 5\nMerging patient 7 to 5.\nUpdating patient OI:OLD1 to NI:NEW1", output);
            Assert.Contains("Birth dates differ (19900101 19910101), did not update patient ID OLD2 to NEW2.", output);
            Assert.Contains("Birth dates differ (19510101 19500101), did not merge patient 10 to 9.", output);
            // Statuses in OldPatientID order: OLD1 is merged and renamed. OLD2 is refused because
            // 19910101 is not 19900101. OLD3 is refused because its own patients 9 and 10 differ.
            // OLD4, with no birth date to compare, is renamed.
            Assert.Equal("UPDATED\nDIFFERENT DOB\nDOB OLD\nUPDATED", t.Db("Migration", "select Status from PatientMapping order by OldPatientID"));
            // Patients 6 and 7 are gone, 8, 9 and 10 keep their old IDs, and 11 becomes NI:NEW4
            // with birth date and sex still empty.
            Assert.Equal("5|NI|NEW1|New^Existing|19800101|F\n8|OI|OLD2|Two|19900101|M\n9|OI|OLD3|Three|19500101|M\n10|OI|OLD3|Three|19510101|M\n11|NI|NEW4|Four||",
                t.Db("DicomWebDB", "select PatientKey, IssuerOfPatientID, PatientID, PatientName, convert(varchar(50), PatientBirthDate, 112), PatientSex from Patient order by PatientKey"));
            // Studies 20, 21 and 22 move to patient 5; study 23 stays with 8.
            Assert.Equal("5\n5\n5\n8", t.Db("DicomWebDB", "select PatientKey from Study order by StudyKey"));
        }

        [Fact]
        public void MappingTableMadeByAUserWithTextBirthDates()
        {
            using var t = SeedMapping();
            // Here the table already exists with a varchar birth date, so the dates stay as the
            // text '1980-01-01' and '19910101'. The test expects the same statuses as with the
            // table the tool creates.
            t.Db("Migration", "create table PatientMapping (OldIPID varchar(64), OldPatientID varchar(64), NewIPID varchar(64), NewPatientID varchar(64), " +
                "NewPatientName varchar(324), NewPatientBirthDate varchar(10), NewPatientSex varchar(16), Status varchar(50));" + Mappings);
            t.Run(Folder, Tool, "--db", "srv", "--use-mapping-table", "--birth-date-must-match");
            Assert.Equal("UPDATED\nDIFFERENT DOB\nDOB OLD\nUPDATED", t.Db("Migration", "select Status from PatientMapping order by OldPatientID"));
        }

        /// <summary>P1's patients differ in birth date; P6's new birth date differs from its old one.</summary>
        [Fact]
        public void DryRunChangesNothingAndWritesNoMappingStatus()
        {
            using var t = SeedSamePid();
            // Patient 6, with P6 and birth date 19800101, is added so that its mapping, dated
            // 1981-01-01, meets a differing birth date.
            t.Db("DicomWebDB", "insert into Patient (PatientKey, PatientID, IssuerOfPatientID, PatientName, PatientBirthDate) values (6, 'P6', 'I', 'Six', '19800101')");
            t.Db("Migration", "create table PatientMapping (OldIPID varchar(64), OldPatientID varchar(64), NewIPID varchar(64), NewPatientID varchar(64), " +
                "NewPatientName varchar(324), NewPatientBirthDate datetime, NewPatientSex varchar(16), Status varchar(50));" +
                "insert into PatientMapping (OldIPID, OldPatientID, NewIPID, NewPatientID, NewPatientBirthDate) values ('I', 'P1', 'NI', 'NEW1', null), ('I', 'P6', 'NI', 'NEW6', '1981-01-01 00:00:00.000')");
            // Both tables are captured as rendered text before the dry run, for comparison
            // afterwards.
            string before = t.Db("DicomWebDB", Patients) + t.Db("DicomWebDB", "select * from Study");
            var (_, output) = t.Run(Folder, Tool, "--db", "srv", "--fix-missing-pid", "--merge-same-pid", "--use-mapping-table", "--birth-date-must-match", "--dryrun");
            Assert.Contains("Merging patient 3 -> 2.", output);
            Assert.Contains("Birth dates differ (19800101 19810101), did not update patient ID P6 to NEW6.", output);
            Assert.Equal(before, t.Db("DicomWebDB", Patients) + t.Db("DicomWebDB", "select * from Study"));
            // Both mapping rows keep a null Status, and Db renders two empty rows as a single
            // newline.
            Assert.Equal("\n", t.Db("Migration", "select Status from PatientMapping"));
        }

        [Fact]
        public void UnknownServerIsNotCreatedButReportedAsNotConnected()
        {
            using var t = new ToolRunner();
            // nosuch has no folder under Root.
            var (_, output) = t.Run(Folder, Tool, "--db", "nosuch", "--fix-missing-pid");
            Assert.StartsWith("Error: Can't connect to server nosuch\nMake sure administrator password is the same on all servers.\n", output);
            Assert.Contains("System.Data.SqlClient.SqlException", output);
            // The failed connection must not leave a folder for that server behind.
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(t.Root, "nosuch")));
        }
    }
}
