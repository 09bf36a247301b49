/*
 * Runs the AutoRouting tool against seeded databases and checks what it writes. Seed fills
 * DicomWebDB with one study of two images, the archive mapping for the second image and a single
 * Validation.AutoRoute request for study 10. A schema passed to Seed replaces the RoutingObject
 * table with a different layout. Each test runs the tool through ToolRunner and reads rows back
 * with Db, whose results, as the assertions show, join columns with | and rows with newlines.
 */
using Xunit;

namespace PACSTools.Tests
{
    public class AutoRoutingTests
    {
        const string Folder = "001_AutoRouting", Tool = "AutoRouting";

        /// <summary>Study 10 has image 100 on Level1 (CompressionLevel 1) and image 101 in the archive.</summary>
        static ToolRunner Seed(string routingObject, string destAet = "DEST")
        {
            var t = new ToolRunner();
            // A null routingObject keeps the RoutingObject table the database already has. Only
            // row 3 has DEST, 4 in its third column and 1 in its fourth; rows 4, 5 and 6 each
            // differ in one of these, so the PartnerID test expects partner 3 alone.
            t.Db("DicomWebDB", "insert into StorageVolumes (VolumeID, LocalName) values (1, '\\\\nas\\vol1');" +
                "insert into Study (StudyKey) values (10);" +
                "insert into Image (SOPInstanceKey, SeriesKey, StudyKey, SOPInstanceUID, FilePath, Suffix, VolumeID, ArchiveLocator) values " +
                "(100, 5, 10, '1.2.3', '2024\\01', 'x', 1, null), (101, 5, 10, '1.2.4', '2024\\02', 'y', 1, 7);" +
                "insert into ImageCompressionLevel values (100, 1);" +
                "insert into DicomReportQueryRetrieve values (3, 'DEST', 4, 1), (4, 'DEST', 1, 1), (5, 'DEST', 4, 0), (6, 'OTHER', 4, 1);" +
                (routingObject == null ? "" : "drop table RoutingObject;" + routingObject));
            // Image 101 has ArchiveLocator 7, which maps to raid directory 2, so its routed path
            // is \\arch\raid\f7.dcm.
            t.Db("DicomWebArchive", "insert into JBRaidDir values (2, '\\\\arch\\raid'); insert into JBFileMappings values (7, 2, 'f7.dcm');");
            // DestAET is bound as a parameter so that the empty-string case reaches the table as
            // written.
            t.Db("Validation", "create table AutoRoute (StudyKey int, DestAET varchar(32), Status varchar(16));" +
                "insert into AutoRoute values (10, @DestAET, null)", ("DestAET", destAet));
            return t;
        }

        /// <summary>
        /// Modified is a RoutingObject layout ending in a Modified column; Oldest instead ends in
        /// DeadLine and DeleteSuspended, which the Oldest test expects the tool to fill.
        /// </summary>
        const string Modified = "create table RoutingObject (RuleId int, SopInstanceKey bigint, SeriesKey int, FilePath varchar(256), DestAET varchar(32), DeleteJobKey int, Status int, RetriesLeft int, NextRetry datetime, Insertion datetime, Modified datetime);";
        const string Oldest = "create table RoutingObject (RuleId int, SopInstanceKey bigint, SeriesKey int, FilePath varchar(256), DestAET varchar(32), DeleteJobKey int, Status int, RetriesLeft int, NextRetry datetime, Insertion datetime, DeadLine datetime, DeleteSuspended datetime);";

        [Fact]
        public void RoutesLevel1AndArchivedImagesAndMarksTheStudyDone()
        {
            using var t = Seed(Modified);
            var (exit, output) = t.Run(Folder, Tool, "--db", "srv");
            Assert.Equal(0, exit);
            Assert.Equal("10: Scheduled routing for 2 images.\nDone.\n", output);
            // Image 100 has compression level 1, so its path is built as volume name + Level1 +
            // FilePath + SOPInstanceUID_Suffix: \\nas\vol1 + Level1 + 2024\01 + 1.2.3_x.
            Assert.Equal("100|5|\\\\nas\\vol1\\Level1\\2024\\01\\1.2.3_x|DEST|1\n101|5|\\\\arch\\raid\\f7.dcm|DEST|1",
                t.Db("DicomWebDB", "select SopInstanceKey, SeriesKey, FilePath, DestAET, Status from RoutingObject order by SopInstanceKey"));
            // Status DONE on the request row shows the study was handled.
            Assert.Equal("DONE", t.Db("Validation", "select Status from AutoRoute"));
        }

        [Fact]
        public void PartnerIdFormInsertsOneRowPerEnabledPartnerWithBit4()
        {
            // A null schema keeps the default RoutingObject table, the one that has PartnerID and
            // StudyKey columns.
            using var t = Seed(null);
            t.Run(Folder, Tool, "--db", "srv");
            Assert.Equal("100|3|10\n101|3|10", t.Db("DicomWebDB", "select SopInstanceKey, PartnerID, StudyKey from RoutingObject order by SopInstanceKey"));
        }

        [Fact]
        public void OldestFormFillsDeadLineAndDeleteSuspended()
        {
            using var t = Seed(Oldest);
            t.Run(Folder, Tool, "--db", "srv");
            Assert.Equal("100|2100-12-31 00:00:00|2100-12-31 00:00:00\n101|2100-12-31 00:00:00|2100-12-31 00:00:00", t.Db("DicomWebDB", "select SopInstanceKey, DeadLine, DeleteSuspended from RoutingObject order by SopInstanceKey"));
        }

        [Fact]
        public void DryRunCountsWithoutInserting()
        {
            using var t = Seed(Modified);
            // --dryrun reports the same count of 2 images but leaves RoutingObject empty.
            var (_, output) = t.Run(Folder, Tool, "--db", "srv", "--dryrun");
            Assert.Equal("10: Would have scheduled routing for 2 images.\nDone.\n", output);
            Assert.Equal("0", t.Db("DicomWebDB", "select count(1) from RoutingObject"));
        }

        [Fact]
        public void EmptyDestAetStopsWithoutMarkingTheRow()
        {
            // With an empty DestAET the tool prints the message and exits 0 but leaves Status
            // null, which Db returns as an empty string.
            using var t = Seed(Modified, "");
            var (exit, output) = t.Run(Folder, Tool, "--db", "srv");
            Assert.Equal(0, exit);
            Assert.Equal("Re-evaluation of routing rules is not supported.\nYou need to specify a non-empty DestAET in Validation.dbo.AutoRoute\n", output);
            Assert.Equal("", t.Db("Validation", "select Status from AutoRoute"));
        }

        [Fact]
        public void CreatesTheQueueTableWhenMissing()
        {
            using var t = new ToolRunner();
            var (_, output) = t.Run(Folder, Tool, "--db", "srv");
            Assert.Equal("Done.\n", output);
            Assert.Equal("DestAET|varchar(32)", t.Db("Validation", "select name, type from pragma_table_info('AutoRoute') where name = 'DestAET'"));
        }
    }
}
