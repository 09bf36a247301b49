/*
 * Runs the UserSync tool through ToolRunner against seeded "loc" and "rem" databases, then reads
 * remote tables back to check what was pushed. Seed builds a shared fixture in which local and
 * remote differ in level names, flags, group IDs, user IDs and hosts, so each test can check how
 * local rows are matched to remote ones. Query results are compared as text, one row per line with
 * columns separated by "|". Each ToolRunner is disposed by its using declaration at the end of its
 * test.
 */
using System.IO;
using Xunit;

namespace PACSTools.Tests
{
    /// <summary>UserSync's push of user levels, groups, users and directory mappings, its hanging-protocol mode and its usage.</summary>
    public class UserSyncUserDataTests
    {
        /// <summary>
        /// Every Run call passes this folder and tool name, so all tests start the same executable.
        /// </summary>
        const string Folder = "007_ElvaLorPACSToolsUserSync", Tool = "UserSync";

        /// <summary>
        /// Fills each other UserEntries column with a fixed value, so rows differ only in ID, name,
        /// login and level; the tuples bind the named @ parameters.
        /// </summary>
        static void AddUser(ToolRunner t, string server, int id, string name, string login, int level) =>
            t.Db(server, "DicomWebDB", "insert into UserEntries (UserID, UserName, Login, Password, PasswordLifeTime, PasswordExpiry, Account, LifeTime, Rights, WrongInputCounter, " +
                "Description, LevelNo, ReservedViewer, ReservedBasic, ReservedExpert, Reserved3D, AutoLogoffTime, ADUserType, ADUserTemplateRef, Insertion) values " +
                "(@ID, @Name, @Login, 'pw', 0, '2030-01-01 00:00:00.000', 1, 0, 0, 0, '', @Level, 0, 0, 0, 0, 30, 0, null, '2020-01-01 00:00:00.000')",
                ("ID", id), ("Name", name), ("Login", login), ("Level", level));

        /// <summary>
        /// Local: levels User, Admin, Guest; groups Radiology, Cardio and Neuro with permissions;
        /// alice (Admin, two hosts, Radiology) and bob (User, Cardio). Remote: levels User and
        /// remoteLevel2, group radiology with another permission, Neuro with another description,
        /// alice with another name, title and host, and the remote-only carol on level 2.
        /// </summary>
        static ToolRunner Seed(string remoteLevel2 = "Admin")
        {
            var t = new ToolRunner("loc", "rem");
            // Both servers get the same version row and the functions 100 and 101 that every
            // LevelAssignment and DeptAssignment row below refers to.
            foreach (string server in new[] { "loc", "rem" })
                t.Db(server, "DicomWebDB", "insert into DICOMWebConfig values ('Common', 'Version', '7.1.20'); insert into ButtonAssignment values (100, 'View'), (101, 'Edit')");
            // Local department IDs are 1 to 3 and alice is UserID 1, so the asserts can show these
            // IDs being translated to remote ones.
            t.Db("loc", "DicomWebDB", "insert into UserLevel values (1, 'User', null, null), (2, 'Admin', 'oem2', null), (3, 'Guest', null, null);" +
                "insert into LevelAssignment values (1, 100, 1, 'v', 0), (1, 101, 0, 'v', 0), (2, 100, 1, 'v', 1), (2, 101, 1, 'v', 1), (3, 100, 1, 'v', 0), (3, 101, 0, 'v', 0);" +
                "insert into Department (DepartmentID, Department, Description, MaxNumUsers, ReservedLicenses, Priority, ManagedByAD) values " +
                "(1, 'Radiology', 'Rad', 10, 2, 1, 0), (2, 'Cardio', 'Card', 5, 1, 2, 0), (3, 'Neuro', 'New', 4, 0, 3, 0);" +
                "insert into DeptAssignment values (1, 100, 1), (2, 101, 3);" +
                "insert into UserDescription (UserID, Title, Email) values (1, 'Dr', 'alice@x'); insert into UserDept values (1, 1), (2, 2); insert into UserHosts values (1, 'ws1'), (1, 'ws2')");
            AddUser(t, "loc", 1, "Alice A", "alice", 2);
            AddUser(t, "loc", 2, "Bob B", "bob", 1);
            // Remote IDs differ on purpose: departments start at 5, alice is 7, and 'radiology' is
            // lower case, so matching must go by name and login, not by ID or case.
            t.Db("rem", "DicomWebDB", "insert into UserLevel values (1, 'User', null, null), (2, @Level2, null, null);" +
                "insert into LevelAssignment values (1, 100, 1, 'v', 0), (1, 101, 1, 'v', 0), (2, 100, 1, 'v', 0), (2, 101, 1, 'v', 0);" +
                "insert into Department (DepartmentID, Department, Description, MaxNumUsers, ReservedLicenses, Priority, ManagedByAD) values (5, 'radiology', 'Rad', 10, 2, 1, 0), (6, 'Neuro', 'Old', 4, 0, 3, 0);" +
                "insert into DeptAssignment values (5, 101, 1);" +
                "insert into UserDescription (UserID, Title) values (7, 'Mr'), (8, 'Ms'); insert into UserDept values (7, 5), (8, 5); insert into UserHosts values (7, 'ws1'), (7, 'old'), (8, 'c1')",
                ("Level2", remoteLevel2));
            // Same login as local alice but a different ID, name and level-2 meaning, while carol
            // at 8 has no local counterpart.
            AddUser(t, "rem", 7, "Alice Old", "alice", 2);
            AddUser(t, "rem", 8, "Carol", "carol", 2);
            return t;
        }

        static string Remote(ToolRunner t, string query) => t.Db("rem", "DicomWebDB", query);

        [Fact]
        public void PushesLevelsGroupsAndUsers()
        {
            using var t = Seed();
            var (exit, output) = t.Run(Folder, Tool, "--db", "loc", "--copyuserlevels", "--copygroups", "--copyuserentries", "rem");
            Assert.Equal(0, exit);
            Assert.Contains("Adding an extra user level id=3 name=Guest to remote.", output);
            Assert.Contains("Deleting remote user carol (Carol)", output);
            // Guest is added as level 3, and level 2 takes the local OEM password, so the remote
            // levels now match local exactly.
            Assert.Equal("1|User|\n2|Admin|oem2\n3|Guest|", Remote(t, "select LevelNo, Description, OEMPassword from UserLevel"));
            // Remote flags are overwritten with local ones: level 1 function 101 was 1 remotely
            // and is now 0.
            Assert.Equal("1|100|1|0\n1|101|0|0\n2|100|1|1\n2|101|1|1\n3|100|1|0\n3|101|0|0", Remote(t, "select LevelNo, FunktionId, Flags, DefaultFlags from LevelAssignment order by LevelNo, FunktionId"));
            // radiology keeps remote ID 5 but takes the local spelling, Neuro keeps ID 6 with the
            // local description, and Cardio is added as 7, one past the highest remote ID.
            Assert.Equal("5|Radiology|Rad\n6|Neuro|New\n7|Cardio|Card", Remote(t, "select DepartmentID, Department, Description from Department"));
            // Local (1,100,1) arrives as (5,100,1) through the Radiology match, and the old remote
            // (5,101,1) is gone.
            Assert.Equal("5|100|1\n7|101|3", Remote(t, "select * from DeptAssignment order by DepartmentID"));
            // alice keeps remote ID 7 but gets local name and title; bob becomes 9 because carol
            // took 8 before being deleted, and his empty description shows as blank columns.
            Assert.Equal("7|Alice A|alice|2|Dr|alice@x\n9|Bob B|bob|1||", Remote(t, "select U.UserID, UserName, Login, LevelNo, Title, Email from UserEntries U left join UserDescription D on D.UserID = U.UserID"));
            // The remote-only host 'old' is dropped and ws2 is added.
            Assert.Equal("7|ws1\n7|ws2", Remote(t, "select * from UserHosts order by Host"));
            Assert.Equal("7|5\n9|7", Remote(t, "select * from UserDept"));
        }

        [Fact]
        public void NoDeleteMovesRemoteOnlyUsersOffRenamedLevels()
        {
            // Remote level 2 is named Guest here, which is level 3 locally, so copying levels
            // renames level 2 and carol would be left on the wrong level.
            using var t = Seed(remoteLevel2: "Guest");
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--copyuserlevels", "--copyuserentries", "--nodelete", "rem");
            Assert.Contains("Changing user level of remote user carol from 2 to 3.", output);
            // Because of --nodelete carol survives, and she follows her level name from 2 to 3.
            Assert.Equal("carol|3", Remote(t, "select Login, LevelNo from UserEntries where Login = 'carol'"));
        }

        [Fact]
        public void ServerWithOtherUserLevelsIsSkipped()
        {
            using var t = Seed(remoteLevel2: "Guest");
            // Without --copyuserlevels the mismatched level 2 names make the tool leave this
            // server untouched.
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--copyuserentries", "rem");
            Assert.Contains("Skipping server rem, due to inconsistent user level configuration.", output);
            Assert.Equal("alice|Alice Old\ncarol|Carol", Remote(t, "select Login, UserName from UserEntries"));
        }

        [Fact]
        public void DryRunWritesNothing()
        {
            using var t = Seed();
            // Snapshots three remote tables as one string so any write by the dry run would change
            // the comparison.
            string before = Remote(t, "select * from UserEntries") + Remote(t, "select * from Department") + Remote(t, "select * from LevelAssignment");
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--copyuserlevels", "--copygroups", "--copyuserentries", "--dryrun", "rem");
            // The output still reports the changes that a real run would make.
            Assert.Contains("Adding user 'bob'.", output);
            Assert.Equal(before, Remote(t, "select * from UserEntries") + Remote(t, "select * from Department") + Remote(t, "select * from LevelAssignment"));
        }

        [Fact]
        public void SyncsDirectoryTemplateAndDepartmentMappings()
        {
            using var t = Seed();
            const string Domain = "insert into ADDomain (ADDomainKey, DomainName, LDAPServer, LDAPServiceUser, LDAPServicePassword, LoginEnabled, [Default], AuthenticationMethod, AuthenticationType) values ";
            t.Db("loc", "DicomWebDB", Domain + "(1, 'CORP', 'LDAP://dc/dc=corp', 'u', 'p', 1, 1, 0, 0);" +
                "insert into ADUserTemplateMapping values ('Group1', 1, 5, 1), ('Group3', 1, 1, 1); insert into ADDepartmentMapping values ('GroupD', 1, 1)");
            t.Db("rem", "DicomWebDB", Domain + "(3, 'CORP', 'LDAP://dc/dc=corp', 'u', 'p', 1, 1, 0, 0);" +
                "insert into ADUserTemplateMapping values ('group1', 7, 2, 3), ('Group2', 7, 1, 3); insert into ADDepartmentMapping values ('Old', 3, 5)");
            // This first run aligns levels and groups before the mapping run.
            t.Run(Folder, Tool, "--db", "loc", "--copyuserlevels", "--copygroups", "rem");
            var (_, output) = t.Run(Folder, Tool, "--db", "loc", "--sync-ad-mappings", "rem");
            // The mapping run must report changes rather than finding nothing to do.
            Assert.DoesNotContain("All data up-to-date.", output);
            // Group names come back in lower case, so 'Group1' updates the remote 'group1' row
            // instead of adding one; the local 1 in the second column becomes 7, alice's remote
            // ID, domain key 1 becomes 3, and the remote-only Group2 is removed.
            Assert.Equal("group1|7|5|3\ngroup3|7|1|3", Remote(t, "select * from ADUserTemplateMapping order by ADGroup"));
            // Local department 1 (Radiology) becomes remote 5 and domain 1 becomes 3, replacing
            // the remote 'Old' row.
            Assert.Equal("groupd|3|5", Remote(t, "select * from ADDepartmentMapping"));
        }

        [Fact]
        public void ChangeHpRewritesTheUserLevelsOfSystemProtocols()
        {
            using var t = new ToolRunner("local");
            string system = Path.Combine(t.Root, "share", "hanging-protocols", "system");
            Directory.CreateDirectory(system);
            // Points the VisageCS folder entry at the temp share directory, which holds
            // hanging-protocols/system.
            t.Db(".", "DicomWebDB", "insert into DicomWebFolders values ('VisageCS', 'VisageLocal', @Path)", ("Path", Path.Combine(t.Root, "share")));
            File.WriteAllText(Path.Combine(system, "a.xml"), "<HP Name=\"a\" UserLevels=\"1 2 5\"/>");
            File.WriteAllText(Path.Combine(system, "b.xml"), "<HP Name=\"b\" UserLevels=\"3\"/>");
            File.WriteAllText(Path.Combine(system, "c.xml"), "<HP Name=\"c\"/>");
            // Worked example: a has level 2, so 2:4 adds 4, and removing 5 turns "1 2 5" into "1 2
            // 4"; b lacks levels 2 and 5, and c has no UserLevels attribute, so both are skipped.
            var (_, output) = t.Run(Folder, Tool, "--changehp", "--hpadduserlevel", "2:4", "--hpremoveuserlevel", "5");
            Assert.Contains("Changed: " + Path.Combine(system, "a.xml"), output);
            Assert.Contains("Skipped: " + Path.Combine(system, "b.xml"), output);
            Assert.Contains("Skipped: " + Path.Combine(system, "c.xml"), output);
            Assert.Equal("<HP Name=\"a\" UserLevels=\"1 2 4\"/>", File.ReadAllText(Path.Combine(system, "a.xml")));
            Assert.Equal("<HP Name=\"b\" UserLevels=\"3\"/>", File.ReadAllText(Path.Combine(system, "b.xml")));
        }

        /// <summary>
        /// Each case is one bad command line: a flag with no server, an unknown option, a level
        /// pair not in colon form, and two options that cannot be combined.
        /// </summary>
        [Theory]
        [InlineData("Servers not defined.", "--copygroups")]
        [InlineData("Unrecognized option: --bogus", "--bogus", "rem")]
        [InlineData("Wrong argument: 2-4", "--hpadduserlevel", "2-4")]
        [InlineData("Wrong argument: --add-labels-and-meetings, --replace-labels-and-meetings, and --hard-replace-meetings are mutual exclusive.", "--add-labels-and-meetings", "--hard-replace-meetings", "rem")]
        public void BadArgumentsPrintTheUsageAndExitWithOne(string message, params string[] args)
        {
            using var t = new ToolRunner();
            var (exit, output) = t.Run(Folder, Tool, args);
            Assert.Equal(1, exit);
            // The error message comes first, then the usage text on the next line.
            Assert.StartsWith(message + "\nUsage: UserSync [options] <server> [<server2> ...]\n", output);
        }
    }
}
