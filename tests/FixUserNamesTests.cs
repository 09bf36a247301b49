/*
 * Tests FixUserNames against a live LDAP directory. DirectoryServer, shared by all tests of the
 * class as an xUnit class fixture, starts slapd with a few person entries. Each test seeds
 * UserEntries, and optionally an ADDomain row, in a fresh ToolRunner. It then runs the tool with
 * the directory's path, bind user and base64 password, and checks the messages and the stored
 * names. Only users of ADUserType 2 are expected to be touched; rows of type 0 are neither
 * reported nor changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PACSTools.Tests
{
    /// <summary>The directory stand-in: slapd on 127.0.0.1:38999 with the users the tests look up.</summary>
    public sealed class DirectoryServer : IDisposable
    {
        public const string Path = "LDAP://127.0.0.1:38999/dc=example,dc=com", User = "cn=admin,dc=example,dc=com";
        /// <summary>
        /// Passed to the tool's --ldap-password-base64 argument, so it is held in base64 rather
        /// than as plain text.
        /// </summary>
        public static readonly string Password = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("secret"));
        /// <summary>
        /// LDIF file holding the base entry and the people. The constructor writes it, the start
        /// script is given it, and Dispose deletes it.
        /// </summary>
        readonly string mLdif = System.IO.Path.GetTempFileName();
        readonly Process mSlapd;

        /// <summary>
        /// Builds one LDIF entry. The account name is kept separate from cn so that a login can
        /// match sAMAccountName while cn differs, as with corp/jroe. displayName is omitted when
        /// null.
        /// </summary>
        static string Person(string cn, string account, string displayName) =>
            $"\ndn: cn={cn},dc=example,dc=com\nobjectClass: inetOrgPerson\nobjectClass: user\ncn: {cn}\nsn: {cn}\n" +
            (displayName == null ? "" : $"displayName: {displayName}\n") + $"sAMAccountName: {account}\nobjectCategory: user\n";

        public DirectoryServer()
        {
            // abc, with displayName Wrong Match, sits beside star (account a*). If a* were used as
            // a wildcard in an LDAP filter it would match abc as well;
            // FilterCharactersInALoginAreMatchedLiterally checks against that.
            File.WriteAllText(mLdif, "dn: dc=example,dc=com\nobjectClass: dcObject\nobjectClass: organization\no: Example\ndc: example\n" +
                Person("jdoe", "jdoe", "John Doe") + Person("same", "same", "Same Name") + Person("corp", "jroe", "Jane Roe") +
                Person("abc", "abc", "Wrong Match") + Person("star", "a*", "Star Name"));
            mSlapd = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { System.IO.Path.Combine(ToolRunner.RepoRoot, "stubs", "ldap", "start-slapd.sh"), "38999", mLdif } });
            // Polls the port up to 100 times, 100 ms apart (about 10 s), and returns at the first
            // accepted connection. If slapd never listens, the constructor still returns and the
            // tests fail on their own.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", 38999).Dispose(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>Stops the script as a user does, so that it stops slapd and removes its working folder.</summary>
        public void Dispose()
        {
            // The script is waited on after kill, so its own cleanup is finished before the LDIF
            // it was given is deleted.
            Process.Start("bash", new[] { "-c", "kill " + mSlapd.Id }).WaitForExit();
            mSlapd.WaitForExit();
            File.Delete(mLdif);
        }
    }

    public class FixUserNamesTests : IClassFixture<DirectoryServer>
    {
        const string Folder = "004_ElvaLorPACSToolsFixUpFixUserName", Tool = "FixUserNames";

        /// <summary>
        /// users is a list of SQL value tuples (Login, UserName, ADUserType). With a domain, an
        /// ADDomain row is added that points at the same directory and is not the default. The
        /// caller owns and disposes the returned ToolRunner.
        /// </summary>
        static ToolRunner Seed(string users, string domain = null)
        {
            var t = new ToolRunner();
            t.Db("DicomWebDB", "insert into UserEntries (Login, UserName, ADUserType) values " + users);
            if (domain != null)
            {
                t.Db("DicomWebDB", "insert into ADDomain (DomainName, LDAPServer, [Default], AuthenticationType) values (@Domain, @Path, 0, 0)", ("Domain", domain), ("Path", DirectoryServer.Path));
            }
            return t;
        }

        static (int, string) Run(ToolRunner t, params string[] extra)
        {
            // Every run gets the full set of connection arguments; extra ones such as --dryrun are
            // appended after them.
            var args = new System.Collections.Generic.List<string> { "--db", "srv", "--ldap-path", DirectoryServer.Path, "--ldap-user", DirectoryServer.User, "--ldap-password-base64", DirectoryServer.Password };
            args.AddRange(extra);
            return t.Run(Folder, Tool, args.ToArray());
        }

        /// <summary>
        /// jdoe is found with a new display name, same already has it, ghost is absent from the
        /// directory, and local has ADUserType 0.
        /// </summary>
        const string Users = "('jdoe', 'jdoe', 2), ('same', 'Same Name', 2), ('ghost', 'Ghost', 2), ('local', 'Local', 0)";

        [Fact]
        public void UpdatesTheNamesOfDirectoryClonedUsers()
        {
            using var t = Seed(Users);
            var (_, output) = Run(t);
            Assert.Contains("User ghost not found in Active Directory.\nUpdated user name for jdoe: oldName: jdoe , newName: John Doe\n" +
                "No update. displayName is the same: Same Name\ndisplayName of user ghost not found in Active Directory.\n", output);
            Assert.DoesNotContain("local", output);
            // Only jdoe changes. ghost keeps its name because the directory has no entry for it.
            Assert.Equal("jdoe|John Doe\nsame|Same Name\nghost|Ghost\nlocal|Local", t.Db("DicomWebDB", "select Login, UserName from UserEntries"));
        }

        [Fact]
        public void DryRunOnlyReports()
        {
            using var t = Seed(Users);
            var (_, output) = Run(t, "--dryrun");
            Assert.Contains("Only dry run. No update for jdoe: oldName: jdoe , newName: John Doe", output);
            // The dry run reports the new name, but the row still holds the old one.
            Assert.Equal("jdoe", t.Db("DicomWebDB", "select UserName from UserEntries where Login = 'jdoe'"));
        }

        [Fact]
        public void NonDefaultDomainTakesOnlyLoginsWithItsPrefix()
        {
            // The login is stored as CORP\jroe, looked up by account jroe, and given Jane Roe.
            // jdoe is present in the same directory but keeps its name, because it lacks the CORP
            // prefix.
            using var t = Seed("('CORP\\jroe', 'jroe', 2), ('jdoe', 'jdoe', 2)", "CORP");
            var (_, output) = Run(t);
            Assert.Contains("Updated user name for CORP\\jroe: oldName: jroe , newName: Jane Roe", output);
            Assert.Equal("Jane Roe\njdoe", t.Db("DicomWebDB", "select UserName from UserEntries order by UserID"));
        }

        [Fact]
        public void FilterCharactersInALoginAreMatchedLiterally()
        {
            using var t = Seed("('a*', 'a', 2)");
            Run(t);
            Assert.Equal("Star Name", t.Db("DicomWebDB", "select UserName from UserEntries"));
        }

        [Fact]
        public void MissingArgumentsAreReported()
        {
            using var t = Seed(Users);
            // These runs leave out the user and then the password, so the checks for missing
            // arguments are reached; each message is the last line of output.
            Assert.EndsWith("\n Please provide LDAP path and username to access the AD directory!\n", t.Run(Folder, Tool, "--db", "srv", "--ldap-path", DirectoryServer.Path).Out);
            Assert.EndsWith("\n Please provide a password to access the AD directory!\n", t.Run(Folder, Tool, "--db", "srv", "--ldap-path", DirectoryServer.Path, "--ldap-user", DirectoryServer.User).Out);
        }
    }
}
