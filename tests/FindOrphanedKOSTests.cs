/*
 * Tests the FindOrphanedKOS tool. Each test seeds the event trace and image databases of one
 * server, writes KOS files into event folders under a volume, runs the built tool, and checks its
 * summary, its warnings and the rows it writes to OrphanedKOS. EventFolder derives the folder a
 * file must sit in from an event's day and second token, so a file placed under any other path is
 * not found. Date argument errors are checked separately: the tool must exit with 1 and print only
 * the message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static PACSTools.Tests.DicomWriter;

namespace PACSTools.Tests
{
    public class FindOrphanedKOSTests
    {
        const string Folder = "003_ElvaLorPACSToolsFixUpFindOrphane", Tool = "FindOrphanedKOS";
        const string KOS = "1.2.840.10008.5.1.4.1.1.88.59";

        /// <summary>The folder of a KOS event: day and the first 6 hex digits of the MD5 of its second token and "\n".</summary>
        static string EventFolder(ToolRunner t, string day, string token) =>
            Path.Combine(t.Root, "vol1", "Level1", day, Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(token + "\n"))).Substring(0, 6));

        /// <summary>
        /// Writes a minimal DICOM file with three values, the same three the test expects to see in
        /// OrphanedKOS: SOP Class UID (0008,0016) set to the KOS class, Modality (0008,0060) set to
        /// KO, and Study Instance UID (0020,000D).
        /// </summary>
        static void Kos(string path, string study) =>
            Write(path, Str(0x0008, 0x0016, "UI", KOS), Str(0x0008, 0x0060, "CS", "KO"), Str(0x0020, 0x000D, "UI", study));

        [Fact]
        public void RecordsUnregisteredKosFilesOfEventsSinceTheStartDate()
        {
            using var t = new ToolRunner();
            // Only 500001 (dst1, 2024-03-05) and 500002 (dst2, 2024-03-06) are expected as
            // candidates. 400000 and 500000 precede the start date, 500003 has type 1000 rather
            // than 2056, and 500004 has no second token. 499999 is left out although its date is
            // later.
            t.Db("DicomWebTrace", "insert into Event values " +
                "(400000, '2024-02-01 08:00:00.000', 2056, 'a dst-old'), (499999, '2024-03-08 08:00:00.000', 2056, 'a dst-low-id'), " +
                "(500000, '2024-03-01 08:00:00.000', 2056, 'a dst0'), (500001, '2024-03-05 10:00:00.000', 2056, 'src1 dst1'), " +
                "(500002, '2024-03-06 11:00:00.000', 2056, 'src2 dst2'), (500003, '2024-03-06 12:00:00.000', 1000, 'src3 dst3'), (500004, '2024-03-06 13:00:00.000', 2056, 'single')");
            // Volume 2 has an empty LocalName, which leaves one image root. SOP instance 1.2.11 is
            // registered in Image, so its file is not orphaned.
            t.Db("DicomWebDB", "insert into StorageVolumes (VolumeID, LocalName) values (1, @LocalName), (2, '');" +
                "insert into Image (SOPInstanceKey, SOPInstanceUID) values (1, '1.2.11')", ("LocalName", t.Root + "/vol1"));
            string a = EventFolder(t, "2024/03/05", "dst1"), b = EventFolder(t, "2024/03/06", "dst2");
            Kos(Path.Combine(a, "1.2.10_x.dcm"), "S10");
            Kos(Path.Combine(a, "1.2.11_x.dcm"), "S11");
            File.WriteAllText(Path.Combine(a, "1.2.12_x.dcm"), "not DICOM");
            Kos(Path.Combine(a, "noprefix.dcm"), "S13");
            Kos(Path.Combine(b, "1.2.20_y.dcm"), "S20");
            Kos(Path.Combine(EventFolder(t, "2024/03/01", "dst0"), "1.2.30_z.dcm"), "S30");
            Kos(Path.Combine(EventFolder(t, "2024/03/06", "dst3"), "1.2.31_z.dcm"), "S31");
            Kos(Path.Combine(EventFolder(t, "2024/03/08", "dst-low-id"), "1.2.32_z.dcm"), "S32");
            // ffffff is not the hash of any event token under 2024/03/05, so this file lies
            // outside every candidate folder.
            Kos(Path.Combine(t.Root, "vol1", "Level1", "2024", "03", "05", "ffffff", "1.2.33_z.dcm"), "S33");

            var (exit, output) = t.Run(Folder, Tool, "--db", "srv", "--startdate", "20240305");
            Assert.Equal(0, exit);
            // In the two candidate folders, 1.2.11 is registered and the unreadable 1.2.12 gives
            // the single error, so only the files of 1.2.10 and 1.2.20 are inserted.
            Assert.Contains("FindOrphanedKOS Summary\n  Start date filter:  2024-03-05\n  Candidate folders:  2\n  ImageRoot(s):       1\n" +
                "  Orphaned files:     3\n  Inserted into DB:   2\n  Errors:             1\n", output);
            Assert.Contains("Warning: Could not process " + Path.Combine(a, "1.2.12_x.dcm"), output);
            // Status is expected to be null, which Db prints as an empty last field.
            Assert.Equal($"{a}/1.2.10_x.dcm|S10|{KOS}|KO|\n{b}/1.2.20_y.dcm|S20|{KOS}|KO|",
                t.Db("Validation", "select Filepath, StudyInstanceUID, SOPClassUID, Modality, Status from OrphanedKOS order by Filepath"));
        }

        /// <summary>
        /// With no arguments, or with a date written with dashes, the tool must exit with 1 and
        /// print only the message; no --db is needed to reach these errors.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "Error: --startdate is required (format: yyyyMMdd).")]
        [InlineData(new[] { "--startdate", "2024-03-05" }, "Error: --startdate must be in yyyyMMdd format.")]
        public void StartDateErrorsExitWithOne(string[] args, string message)
        {
            using var t = new ToolRunner();
            var (exit, output) = t.Run(Folder, Tool, args);
            Assert.Equal(1, exit);
            Assert.Equal(message + "\n", output);
        }
    }
}
