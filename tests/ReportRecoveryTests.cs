/*
 * Tests ReportRecovery. For each study in a date range, the tool picks, among the study's DICOM SR
 * images, one whose concept name code is configured as a radiology report, and points the study's
 * Report row at it. Seed writes real SR files under a volume share and registers them in Image,
 * together with studies, series and existing reports covering each case. The tests check the
 * per-study messages, the per-day counts and the Report rows afterwards.
 */
using System.IO;
using Xunit;
using static PACSTools.Tests.DicomWriter;

namespace PACSTools.Tests
{
    public class ReportRecoveryTests
    {
        const string Folder = "006_ElvaLorPACSToolsFixUpReportRecov", Tool = "ReportRecovery";
        const string SR = "1.2.840.10008.5.1.4.1.1.88.11";

        /// <summary>Writes an SR of the study with a concept name code and a verification flag, and registers it.</summary>
        static void AddSR(ToolRunner t, int study, long key, string code, string flag)
        {
            // The file name is the SOP instance UID, an underscore and the suffix sr, inside
            // FilePath 2024 of the volume's share. The concept name code goes in (0040,A043) with
            // coding scheme LN, and the verification flag in (0040,A493).
            Write(Path.Combine(t.Root, "share", "Level1", "2024", $"1.2.{key}_sr"),
                Str(0x0008, 0x0016, "UI", SR),
                Seq(0x0040, 0xA043, new[] { Str(0x0008, 0x0100, "SH", code), Str(0x0008, 0x0102, "SH", "LN") }),
                Str(0x0040, 0xA493, "CS", flag));
            // Series keys equal study keys in Seed, so the study number also serves as SeriesKey.
            t.Db("DicomWebDB", "insert into Image (SOPInstanceKey, SeriesKey, SOPInstanceUID, SOPClassUID, FilePath, Suffix, FileSizeKB, VolumeID) values (@Key, @Study, @UID, @SR, '2024', 'sr', 1, 1)",
                ("Key", key), ("Study", study), ("UID", $"1.2.{key}"), ("SR", SR));
        }

        static ToolRunner Seed()
        {
            var t = new ToolRunner();
            // Both codes in the configured list count as radiology reports, so OTHER does not. The
            // host name is Root without its leading slash. Studies 1 and 6 have no Report. Study 2
            // points at a non-radiology SR, 3 already at its radiology SR, 4 at no SOP instance,
            // and 5 at its only SR. Study 6 is dated 20240101; all others are 20240102.
            t.Db("DicomWebDB", "insert into DICOMWebConfig values ('StorageManager', 'RadiologyReportCodeValue', '18748-4, 11528-7');" +
                "insert into StorageVolumes (VolumeID, HostName, ShareName) values (1, @HostName, 'share');" +
                "insert into Study (StudyKey, StudyInstanceUID, StudyDate) values (1, 'S1', 20240102), (2, 'S2', 20240102), (3, 'S3', 20240102), (4, 'S4', 20240102), (5, 'S5', 20240102), (6, 'S6', 20240101);" +
                "insert into Series values (1, 1), (2, 2), (3, 3), (4, 4), (5, 5), (6, 6);" +
                "insert into Image (SOPInstanceKey, SeriesKey, SOPInstanceUID, SOPClassUID, FilePath, Suffix, VolumeID) values (100, 1, '1.2.100', '1.2.840.10008.5.1.4.1.1.2', '2024', 'ct', 1);" +
                "insert into Report (ReportID, StudyKey, Status, SOPInstanceKey) values (20, 2, 'P', 201), (30, 3, 'F', 301), (40, 4, 'F', null), (50, 5, 'F', 501)",
                ("HostName", t.Root.TrimStart('/')));
            // Study 1 has two unverified radiology SRs and one verified one, and the verified 102
            // is the one expected to be chosen.
            AddSR(t, 1, 101, "18748-4", "UNVERIFIED");
            AddSR(t, 1, 102, "11528-7", "VERIFIED");
            AddSR(t, 1, 103, "18748-4", "UNVERIFIED");
            AddSR(t, 2, 201, "OTHER", "VERIFIED");
            AddSR(t, 2, 202, "18748-4", "UNVERIFIED");
            AddSR(t, 3, 301, "18748-4", "VERIFIED");
            AddSR(t, 3, 302, "OTHER", "VERIFIED");
            // Study 4's two radiology SRs are not used, because its report is reported as
            // non-DICOM.
            AddSR(t, 4, 401, "18748-4", "VERIFIED");
            AddSR(t, 4, 402, "18748-4", "VERIFIED");
            AddSR(t, 5, 501, "OTHER", "VERIFIED");
            AddSR(t, 6, 601, "18748-4", "UNVERIFIED");
            return t;
        }

        const string Reports = "select ReportID, StudyKey, Status, SOPInstanceKey, StudyInstanceUID from Report order by StudyKey";

        [Fact]
        public void PointsEachStudysReportAtItsRadiologyReport()
        {
            using var t = Seed();
            var (_, output) = t.Run(Folder, Tool, "--start-date", "20240101", "--stop-date", "20240102", "--db", "srv");
            // Days run from the stop date back to the start date, each with its own counts. On
            // 20240102, studies 3, 4 and 5 are OK, 2 is updated and 1 is inserted. On 20240101,
            // study 6 is inserted.
            Assert.Equal("Checking DICOM SR radiology reports...\n" +
                "Study 1: inserting radiology report is 102\n" +
                "Study 2: current report is 201, radiology report is 202, updating\n" +
                "Study 3: current report 301 is radiology report\n" +
                "Study 4: non-DICOM report\n" +
                "Study 5: only one DICOM SR\n" +
                "20240102 - 3 OK, 1 updated, 1 inserted\n" +
                "20240101 - 0 OK, 0 updated, 1 inserted\n" +
                "Done.\n", output);
            // Inserted reports take IDs 51 and 52, after the highest existing ID, 50, and get the
            // study UID. They get status F for the verified 102 and P for the unverified 601.
            // Report 20 keeps P when it is repointed to 202.
            Assert.Equal("51|1|F|102|S1\n20|2|P|202|\n30|3|F|301|\n40|4|F||\n50|5|F|501|\n52|6|P|601|S6", t.Db("DicomWebDB", Reports));
        }

        [Fact]
        public void WithoutCompressionLevelsTheSopClassComesFromSopConfiguration()
        {
            using var t = Seed();
            // With ImageCompressionLevel dropped and SOPClassUID emptied, only SOPClassKey, read
            // through SOPConfiguration, tells the SRs apart. The counts must match the default
            // run.
            t.Db("DicomWebDB", "drop table ImageCompressionLevel; insert into SOPConfiguration values (1, @SR), (2, '1.2.840.10008.5.1.4.1.1.2');" +
                "update Image set SOPClassKey = case when SOPClassUID = @SR then 1 else 2 end, SOPClassUID = null", ("SR", SR));
            var (_, output) = t.Run(Folder, Tool, "--start-date", "20240102", "--db", "srv");
            Assert.Contains("20240102 - 3 OK, 1 updated, 1 inserted\n", output);
        }

        [Fact]
        public void DryRunCountsButWritesNothing()
        {
            using var t = Seed();
            string before = t.Db("DicomWebDB", Reports);
            var (_, output) = t.Run(Folder, Tool, "--start-date", "20240102", "--db", "srv", "--dryrun");
            // The counts are the same as in a real run, while the Report rows stay unchanged.
            Assert.Contains("20240102 - 3 OK, 1 updated, 1 inserted (dry run)", output);
            Assert.Equal(before, t.Db("DicomWebDB", Reports));
        }
    }
}
