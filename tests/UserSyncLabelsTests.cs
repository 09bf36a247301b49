/*
 * Tests how UserSync copies meetings, tags, tag assignments, offline tags and shares from server
 * loc to server rem. The remote holds the same users, department and study under other keys and
 * partly in other letter case. Each test therefore checks that keys are translated: users by
 * login, the department by name, studies by StudyInstanceUID, and meetings and tags by the keys
 * the remote gives them. Remote renders all five remote tables as one string, compared after add,
 * replace, hard replace and dry runs, after an inconsistent local database, and against a remote
 * schema without Guid columns.
 */
using System.Linq;
using Xunit;

namespace PACSTools.Tests
{
    /// <summary>UserSync's labels-and-meetings sync from the local server "loc" to the remote "rem".</summary>
    public class UserSyncLabelsTests
    {
        const string Folder = "007_ElvaLorPACSToolsUserSync", Tool = "UserSync";
        /// <summary>
        /// G1 is the Guid of local meeting 5; G2 and G3 are those of tags 7 and 8.
        /// </summary>
        const string G1 = "aaaaaaaa-1111-1111-1111-111111111111", G2 = "bbbbbbbb-2222-2222-2222-222222222222", G3 = "cccccccc-3333-3333-3333-333333333333";
        /// <summary>
        /// One parameter set serves every batch, whether or not the batch uses each name; Ts is the
        /// timestamp of every local row.
        /// </summary>
        static readonly (string, object)[] Values = { ("G1", G1), ("G2", G2), ("G3", G3), ("Ts", "2024-01-01 00:00:00.000") };

        /// <summary>
        /// Local: meeting Board of alice with its tag, tag Followup of bob, assigned to study S1 and
        /// offline to S9, shared with alice and with Radiology. Remote: the same users, department
        /// and study under other keys and in other case. The GUIDs are stored in lower case, as
        /// uuidgen writes them; the batches take @G1, @G2, @G3 and @Ts.
        /// </summary>
        static ToolRunner Seed(string remote = "")
        {
            var t = new ToolRunner("loc", "rem");
            // Tag 7 belongs to meeting 5. Tag 8 is assigned to study 10 by bob, set offline on S9
            // by alice, and shared with user alice. Meeting 5 is shared with department 1.
            t.Db("loc", "DicomWebDB", "insert into UserEntries (UserID, Login) values (1, 'alice'), (2, 'bob'); insert into Department (DepartmentID, Department) values (1, 'Radiology');" +
                "insert into Study (StudyKey, StudyInstanceUID) values (10, 'S1');" +
                "insert into Meeting values (5, 'Board', 1, '2024-01-01 10:00:00.000', 60, 'weekly', null, 3, @G1, @Ts);" +
                "insert into Tag values (7, 'Board', 1, 5, @G2, @Ts), (8, 'Followup', 2, null, @G3, @Ts);" +
                "insert into TagAssignment values (10, 8, 2, @Ts), (10, 7, 1, @Ts); insert into TagOffline values ('S9', 8, 1, @Ts);" +
                "insert into UserShare values ('T', 8, 'U', 1), ('M', 5, 'D', 1)", Values);
            // Remote keys are Alice 11, bob 12, radiology 21 and study S1 30; the remote argument
            // appends each test's own remote rows.
            t.Db("rem", "DicomWebDB", "insert into UserEntries (UserID, Login) values (11, 'Alice'), (12, 'bob'); insert into Department (DepartmentID, Department) values (21, 'radiology');" +
                "insert into Study (StudyKey, StudyInstanceUID) values (30, 'S1');" + remote, Values);
            return t;
        }

        /// <summary>
        /// Each select is tagged with a letter for its table. Empty results are dropped, so an
        /// untouched remote gives "".
        /// </summary>
        static string Remote(ToolRunner t) => string.Join("\n", new[] {
            "select 'M', MeetingKey, BaseTagName, BaseTagUserID, Guid from Meeting", "select 'T', TagKey, TagName, UserID, MeetingKey from Tag",
            "select 'A', StudyKey, TagKey, Creator from TagAssignment", "select 'O', StudyInstanceUID, TagKey, Creator from TagOffline",
            "select 'S', KeyType, [Key], Type, ID from UserShare" }.Select(q => t.Db("rem", "DicomWebDB", q)).Where(rows => rows != ""));

        [Fact]
        public void AddCopiesMeetingsTagsAssignmentsAndShares()
        {
            using var t = Seed();
            var (exit, output) = t.Run(Folder, Tool, "--db", "loc", "--add-labels-and-meetings", "rem");
            Assert.Equal(0, exit);
            Assert.Contains("Adding 1 meetings on rem.\nAdding 2 tags on rem.\nAdding 2 tags assignments on rem.", output);
            // The remote assigns keys 1 and 2. User 1 maps to 11, user 2 to 12, department 1 to 21
            // and study 10 to 30, and tag 7's meeting becomes remote meeting 1.
            Assert.Equal($"M|1|Board|11|{G1}\nT|1|Board|11|1\nT|2|Followup|12|\nA|30|2|12\nA|30|1|11\nO|S9|2|11\nS|T|2|U|11\nS|M|1|D|21", Remote(t));
        }

        [Fact]
        public void ReplaceRemovesWhatTheLocalDatabaseNoLongerHas()
        {
            // None of these remote rows exists locally: the meeting Old, its tag, the tag Gone
            // with its assignment, and both shares.
            using var t = Seed("insert into Meeting values (50, 'Old', 11, '2023-01-01 10:00:00.000', 30, 'daily', null, 1, '44444444-4444-4444-4444-444444444444', @Ts);" +
                "insert into Tag values (60, 'Old', 11, 50, '55555555-5555-5555-5555-555555555555', @Ts), (61, 'Gone', 12, null, '66666666-6666-6666-6666-666666666666', @Ts);" +
                "insert into TagAssignment values (30, 61, 12, @Ts); insert into UserShare values ('M', 50, 'U', 11), ('T', 61, 'U', 12)");
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--replace-labels-and-meetings", "rem");
            Assert.Contains("Removing 1 meetings from rem.\nRemoving 2 tags.", output);
            // New rows take keys above the removed ones (51, 62 and 63), and the remote's own rows
            // are gone.
            Assert.Equal($"M|51|Board|11|{G1}\nT|62|Board|11|51\nT|63|Followup|12|\nA|30|63|12\nA|30|62|11\nO|S9|63|11\nS|T|63|U|11\nS|M|51|D|21", Remote(t));
        }

        [Fact]
        public void HardReplaceEmptiesTheRemoteMeetingsAndKeepsTheLocalKeys()
        {
            // Remote meeting 3, its tag 4 and that tag's assignment are all expected to be
            // deleted.
            using var t = Seed("insert into Meeting values (3, 'Other', 11, '2023-01-01 10:00:00.000', 30, 'daily', null, 1, '44444444-4444-4444-4444-444444444444', @Ts);" +
                "insert into Tag values (4, 'Other', 11, 3, '55555555-5555-5555-5555-555555555555', @Ts); insert into TagAssignment values (30, 4, 11, @Ts)");
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--hard-replace-meetings", "rem");
            Assert.Contains("Hard replace mode. Delete all Meetings and related data on remote.", output);
            // The meeting keeps its local key 5, and the tags get 5 and 6.
            Assert.Equal($"M|5|Board|11|{G1}\nT|5|Board|11|5\nT|6|Followup|12|\nA|30|6|12\nA|30|5|11\nO|S9|6|11\nS|T|6|U|11\nS|M|5|D|21", Remote(t));
        }

        [Fact]
        public void NewerLocalMeetingsAndTagsUpdateTheRemoteRowsOfTheirGuidWhateverItsCase()
        {
            // Remote rows with the local GUIDs but older 2023 timestamps, under keys 50 and 60.
            using var t = Seed("insert into Meeting values (50, 'Old', 11, '2023-01-01 10:00:00.000', 30, 'daily', null, 1, @G1, '2023-01-01 00:00:00.000');" +
                "insert into Tag values (60, 'Board', 11, null, @G2, '2023-01-01 00:00:00.000')");
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--add-labels-and-meetings", "rem");
            Assert.Contains("Updating 1 meetings on rem.\nUpdating 1 tags on rem.", output);
            // Meeting 50 keeps its key and takes the local duration 60 and recurrence weekly.
            Assert.Equal($"50|Board|60|weekly|{G1}", t.Db("rem", "DicomWebDB", "select MeetingKey, BaseTagName, Duration, Recurrence, Guid from Meeting"));
            // Tag 60 keeps its key and now points at meeting 50.
            Assert.Equal($"60|Board|50|{G2}", t.Db("rem", "DicomWebDB", "select TagKey, TagName, MeetingKey, Guid from Tag where TagKey = 60"));
        }

        [Fact]
        public void InconsistentLocalDatabaseAborts()
        {
            using var t = Seed();
            // Assigns tag 99, which does not exist locally.
            t.Db("loc", "DicomWebDB", "insert into TagAssignment values (10, 99, 1, @Ts)", Values);
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--add-labels-and-meetings", "rem");
            Assert.Contains("ABORTING DUE TO INCONSISTENT DATABASE\n--------------------------------------------------------------------------------\n" +
                "Local database is in an inconsistent state. Please run Consistency.exe tool\nbefore trying to synchronize from this database.\n", output);
            // The abort happens before any remote write.
            Assert.Equal("", Remote(t));
        }

        [Fact]
        public void DatabaseBefore7_1_14IsMatchedByAttributes()
        {
            // Replaces the remote Meeting and Tag tables with versions lacking Guid and timestamp
            // columns. Their rows equal the local ones in name, user and meeting.
            using var t = Seed("drop table Meeting; drop table Tag;" +
                "create table Meeting (MeetingKey integer primary key, BaseTagName varchar(64), BaseTagUserID int, StartDate datetime, Duration int, Recurrence varchar(256), ReccurenceEndDate datetime, Color int);" +
                "create table Tag (TagKey integer primary key, TagName varchar(64), UserID int, MeetingKey int);" +
                "insert into Meeting values (40, 'Board', 11, '2024-01-01 10:00:00.000', 60, 'weekly', null, 3); insert into Tag values (41, 'Board', 11, 40), (42, 'Followup', 12, null)");
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--add-labels-and-meetings", "rem");
            // Nothing is added, and the assignments are mapped onto the existing tags 42 and 41.
            Assert.Contains("Adding 0 meetings on rem.\nAdding 0 tags on rem.\nAdding 2 tags assignments on rem.", output);
            Assert.Equal("41|Board|40\n42|Followup|", t.Db("rem", "DicomWebDB", "select TagKey, TagName, MeetingKey from Tag"));
            Assert.Equal("30|42|12\n30|41|11", t.Db("rem", "DicomWebDB", "select StudyKey, TagKey, Creator from TagAssignment"));
        }

        [Fact]
        public void DryRunWritesNothing()
        {
            using var t = Seed();
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--add-labels-and-meetings", "--dryrun", "rem");
            Assert.Contains("Adding 1 meetings on rem.\nAdding 2 tags on rem.\nAdding 2 tags assignments on rem.", output);
            // The counts match a real add, but nothing reaches the remote.
            Assert.Equal("", Remote(t));
        }
    }
}
