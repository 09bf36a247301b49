/*
 * Copies the directory display name of each UserEntries row with ADUserType=2 into that row's
 * UserName column. Main reads command-line options, sets the public fields of FixUserNames and
 * calls run. run first makes sure an LDAP path, user and password exist, and reads and converts a
 * stored password from ADDomain when none was given. It then reads the domain name, default flag
 * and authentication type stored for the LDAP server, picks the rows whose login fits that domain
 * rule, and looks each one up in the directory. Only after all lookups finish does it compare
 * names and write changes, unless dry run is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Data = System.Data.SqlClient;
using System.DirectoryServices;
using ElvaLor.PACS.Tools.FixUp.Commons;
using System.CommandLine;
using System.CommandLine.DragonFruit;

namespace ElvaLor.PACS.Tools.FixUp.FixUserNames
{
    /// <summary>
    /// Works on the connection mDB inherited from BaseTool; the public fields below must be set
    /// before run is called, as Main does.
    /// </summary>
    class FixUserNames : BaseTool
    {
        public FixUserNames(string databaseServer)
            : base(databaseServer)
        { }

        /// <summary>
        /// Stops early, with a message, when the path, user or password is missing; the DomainName
        /// and AuthenticationType values read here decide which rows are picked and how
        /// GetUserInfoFromAD opens the directory.
        /// </summary>
        public void run()
        {
            WriteLine("Fix User Names. Get all AD Cloned User...");

            if (string.IsNullOrEmpty(LDAPPath) || string.IsNullOrEmpty(LDAPUser))
            {
                WriteLine("\n Please provide LDAP path and username to access the AD directory!");
                return;
            }

            // Check if password has been given as command line argument
            if (string.IsNullOrEmpty(LDAPPasswordBase64))
            {
                // If not: try to find password in database
                LDAPPasswordBase64 = ReadPasswordFromDB(LDAPPath, LDAPUser);
                // ReadPasswordFromDB returns null on no row, an empty value or a query error, so
                // any of these end the run here.
                if (string.IsNullOrEmpty(LDAPPasswordBase64))
                {
                    WriteLine("\n Please provide a password to access the AD directory!");
                    return;
                }
            }

            // Handle domains which might exist as part of the UserEntries Login
            var haveDomainTable = new Data.SqlCommand("select case when object_id('DicomWebDB.dbo.ADDomain')is not null then 1 else 0 end", mDB);
            haveDomainTable.CommandType = System.Data.CommandType.Text;
            // ExecuteScalar returns the 1 or 0 from the CASE; on 0, DomainName stays empty and
            // useDefaultDomain stays true.
            bool haveDomain = (int)haveDomainTable.ExecuteScalar() == 1;
            bool useDefaultDomain = true;
            string DomainName = string.Empty;
            if (haveDomain)
            {
                try
                {
                    using (Data.SqlCommand domain = new Data.SqlCommand("SELECT DomainName, [Default] from ADDomain WHERE LDAPServer=@SERVER", mDB))
                    {
                        domain.CommandType = System.Data.CommandType.Text;
                        domain.Parameters.AddWithValue("SERVER", LDAPPath);
                        using (Data.SqlDataReader reader = domain.ExecuteReader())
                        {
                            // Only the first ADDomain row for this server is used; with no row the
                            // defaults set above stay.
                            if (reader.Read())
                            {
                                DomainName = reader[0].ToString();
                                useDefaultDomain = reader.GetBoolean(1);
                            }
                            reader.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    WriteLine("Could not read ADDomain entry. Assuming default domain...");
                    useDefaultDomain = true;
                }

                // Add the authentication type to the ldap search
                try
                {
                    using (Data.SqlCommand domain = new Data.SqlCommand("Declare @ADDomainTableID int; " +
                           "Set @ADDomainTableID = (select id from sysobjects where (name = N'ADDomain')); " +
                           "if exists(select * from syscolumns where (name = N'AuthenticationType') and(id = @ADDomainTableID)) " +
                           "    select AuthenticationType from ADDomain WHERE LDAPServer=@SERVER " +
                           "else " +
                           "    select 0; ", mDB))
                    {
                        domain.CommandType = System.Data.CommandType.Text;
                        domain.Parameters.AddWithValue("SERVER", LDAPPath);
                        using (Data.SqlDataReader reader = domain.ExecuteReader())
                        {
                            // With no row, AuthenticationType keeps its default, None; a value
                            // that is read is cast straight to the enum.
                            if (reader.Read())
                            {
                                int authenticationType = Convert.ToInt32(reader["AuthenticationType"]);
                                AuthenticationType = (System.DirectoryServices.AuthenticationTypes)authenticationType;
                            }

                            reader.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    WriteLine("Could not read AuthenticationType from ADDomain. Assuming AuthenticationTypes.None...");
                    //We will use basic authentication, which is AuthenticationTypes.None.
                    //Nothing to do here.
                }
            }

            // Example: DomainName "CORP" with Default false gives true, so only logins starting
            // "CORP\" pass the test below; with Default true, logins containing "CORP\" are
            // skipped and all others pass; with no domain row, DomainName is empty and only logins
            // without a backslash pass.
            bool LoginContainsDomain = (!useDefaultDomain && !string.IsNullOrEmpty(DomainName));

            string sqlsel = "SELECT Login, UserName from UserEntries WHERE ADUserType=2";

            // Users are gathered first and updated afterwards, so no UPDATE runs on mDB while this
            // reader is still open on it.
            var usersFromAD = new List<UserInfo>();
            try
            {
                using (Data.SqlCommand cmd = new Data.SqlCommand(sqlsel, mDB))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    using (Data.SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string Login = reader[0].ToString();
                            string userNameDB = reader[1].ToString();
                            if ((LoginContainsDomain && Login.StartsWith(DomainName + "\\")) ||
                                (!LoginContainsDomain && !Login.Contains(DomainName + "\\")))
                            {
                                WriteLine("\nFound AD cloned user: " + Login + " , checking AD Infos...");
                                // The directory lookup runs inside the reader loop; any failure in
                                // it, such as a wrong password or text that is not base64, lands
                                // in the catch below and ends run before any row is updated.
                                var usrInfo = GetUserInfoFromAD(Login, userNameDB);
                                usersFromAD.Add(usrInfo);
                            }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e)
            {
                WriteLine("Exception caught:" + e.Message);
                WriteLine("Please check if AD path, username, and password is correct!");
                return;
            }

            foreach (var usr in usersFromAD)
            {
                // Empty means the account was not found or has no displayName; such users are
                // skipped.
                if (string.IsNullOrEmpty(usr.displayNameAD))
                {
                    WriteLine("displayName of user " + usr.login + " not found in Active Directory.");
                    continue;
                }

                // Comparing with the login as well leaves alone users whose directory display name
                // just repeats their login.
                if (usr.displayNameAD == usr.userNameDB ||
                    usr.displayNameAD == usr.login)
                {
                    WriteLine("No update. displayName is the same: " + usr.displayNameAD);
                    continue;
                }

                // In dry run the directory is still queried; only the database write is skipped.
                if (!mDryRun)
                {
                    UpdateUserNameInDB(usr.login, usr.userNameDB, usr.displayNameAD);
                }
                else
                {
                    WriteLine("Only dry run. No update for " + usr.login + ": " +
                        "oldName: " + usr.userNameDB + " , newName: " + usr.displayNameAD);
                }
            }
        }

        /// <summary>
        /// Opens a new directory connection on each call and returns a filled UserInfo;
        /// displayNameAD stays empty when the account or its displayName is missing.
        /// </summary>
        UserInfo GetUserInfoFromAD(string Login, string userNameDB)
        {
            string displayName = string.Empty;

            //De-code the ldap pass
            string password = Encoding.UTF8.GetString(Convert.FromBase64String(LDAPPasswordBase64));

            DirectoryEntry entry;
            // For None the three-argument constructor is used, so the library's default
            // authentication applies; any other stored value is passed on explicitly.
            if (AuthenticationType == System.DirectoryServices.AuthenticationTypes.None)
            {
                entry = new DirectoryEntry(LDAPPath, LDAPUser, password);
            }
            else
            {
                entry = new DirectoryEntry(LDAPPath, LDAPUser, password, AuthenticationType);
            }

            using (entry)
            {
                // Example: login "CORP\jdoe" is searched as "jdoe"; a login with no backslash
                // gives IndexOf -1, so Substring(0) keeps it whole.
                using (DirectorySearcher search = new DirectorySearcher(entry))
                {
                    // The login is escaped so that characters such as '*' or ')' in a stored login
                    // are matched literally and cannot change the filter. The directory holds the
                    // account name without a domain prefix, so "DOMAIN\" is left out of the search.
                    search.Filter = "(&(objectCategory=user)(SAMAccountName=" + EscapeLdapFilterValue(Login.Substring(Login.IndexOf('\\') + 1)) + "))";

                    SearchResult searchResult = search.FindOne();

                    if (searchResult != null)
                    {
                        // only when user found:
                        if (searchResult.Properties.Contains("displayName"))
                        {
                            // Only the first value of displayName is taken if the attribute holds
                            // several.
                            displayName = searchResult.Properties["displayName"][0].ToString();
                        }
                    }
                    else
                    {
                        WriteLine("User " + Login + " not found in Active Directory.");
                    }
                }
            }

            // Every field is assigned before return, which lets this struct local be used without
            // new.
            UserInfo userInfo;
            userInfo.login = Login;
            userInfo.userNameDB = userNameDB;
            userInfo.displayNameAD = displayName;
            return userInfo;
        }

        /// <summary>
        /// Replaces the five characters that have special meaning in an LDAP search filter with a
        /// backslash and two hex digits; example: "a*b(" becomes "a\2ab\28". All other characters
        /// are copied unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Updates every row with this login; zero rows prints a warning and skips the success
        /// message, while more than one prints a warning and still reports the update.
        /// </summary>
        void UpdateUserNameInDB(string Login, string oldName, string newName)
        {
            var updateUserName = new Data.SqlCommand("update UserEntries set UserName=@UserName where Login=@Login", mDB);
            updateUserName.CommandType = System.Data.CommandType.Text;
            updateUserName.Parameters.AddWithValue("UserName", newName);
            updateUserName.Parameters.AddWithValue("Login", Login);
            int rowCount = updateUserName.ExecuteNonQuery();
            if (rowCount == 0)
            {
                WriteLine("Warning: User '" + Login + "' not found in database. No update.");
                return;
            }
            else if (rowCount > 1)
            {
                WriteLine("Warning: Found multiple occurences of user '" + Login + "' in database.");
            }
            WriteLine("Updated user name for " + Login + ": " +
                "oldName: " + oldName + " , newName: " + newName);
        }

        /// <summary>
        /// Looks up the stored service password for this server and user. Null is returned when no
        /// row matches, when the value is empty or DBNull (the as cast gives null), or when the
        /// query throws; otherwise the stored text goes through decode, which returns base64.
        /// </summary>
        private string ReadPasswordFromDB(string ldapPath, string ldapUser)
        {
            string encryptedString = string.Empty;
            try
            {
                using (Data.SqlCommand cmd = new Data.SqlCommand("SELECT LDAPServicePassword FROM ADDomain WHERE LDAPServer=@SERVER AND LDAPServiceUser=@USER", mDB))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("SERVER", ldapPath);
                    cmd.Parameters.AddWithValue("USER", ldapUser);

                    encryptedString = (cmd.ExecuteScalar() as string);
                    if (string.IsNullOrEmpty(encryptedString))
                    {
                        return null;
                    }

                }
            }
            catch (Exception e)
            {
                WriteLine(string.Format("Could not read LDAP password from ADDomain: {0}", e));
                return null;
            }

            return decode(encryptedString);
        }

        /// <summary>
        /// Turns the stored text back into the password one character at a time, using a running
        /// key that starts at 125 and is replaced after each character by the character just
        /// produced, so each output depends on all earlier ones.
        /// </summary>
        private string decode(string str)
        {
            var cryptor = (short)125;
            var result = new StringBuilder();
            short code;
            for (int i = 0; i < str.Length; ++i)
            {
                // Six stored character codes are first mapped back to the punctuation listed
                // before the key is applied.
                ushort ch = str[i];
                if (ch == 192)
                    ch = '\\';
                else if (ch == 193)
                    ch = '+';
                else if (ch == 194)
                    ch = '|';
                else if (ch == 195)
                    ch = '"';
                else if (ch == 196)
                    ch = '\'';
                else if (ch == 197)
                    ch = '?';
                // A result in 0..31 has the key taken off a second time; a result of 0 or less is
                // then raised by 176 and a positive one is taken modulo 176, and that value is
                // both the output character and the next key.
                code = (short)(ch - cryptor);
                if ((0 <= (int)code) && (32 > (int)code))
                    code = (short)(code - cryptor);
                if (0 >= (int)code)
                    cryptor = (short)((int)code + 176);
                else
                    cryptor = (short)((int)code % 176);
                result.Append((char)cryptor);
            }

            // A decoded text equal to m_empty is turned into an empty password before base64
            // encoding.
            if (result.ToString() == m_empty)
                result = new StringBuilder();

            //Password in ADDomain is saved in this format prior to 12.1.3 version
            //Convert to 12.1.3 format:
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(result.ToString()));
        }

        private const string m_empty = "empty";

        /// <summary>
        /// Also used as the LDAPServer key for every ADDomain lookup.
        /// </summary>
        public string LDAPPath;
        public string LDAPUser;
        /// <summary>
        /// Holds the UTF-8 password as base64, whether given by the caller or produced by decode;
        /// GetUserInfoFromAD decodes it on every lookup.
        /// </summary>
        public string LDAPPasswordBase64;
        /// <summary>
        /// Starts at the enum default None and is changed only by the ADDomain read in run.
        /// </summary>
        public AuthenticationTypes AuthenticationType;
        /// <summary>
        /// When true, run reports each change instead of writing it.
        /// </summary>
        public bool mDryRun;

        /// <summary>
        /// Carries one row's login and database name from the reader loop to the update loop,
        /// together with the directory's display name.
        /// </summary>
        private struct UserInfo
        {
            public string login;
            public string displayNameAD;
            public string userNameDB;
        };
    }

    class Program
    {
        /// <summary>
        /// DragonFruit turns these parameters into command-line options; db defaults to "." and
        /// goes to BaseTool as the database server, and an empty ldapPasswordBase64 makes run look
        /// for a stored password.
        /// </summary>
        static void Main(
            string ldapPath, 
            string ldapUser, 
            string ldapPasswordBase64, 
            string db = ".", 
            bool dryrun = false)
        {
            // Any exception from the constructor or from run is printed in full rather than ending
            // the process unhandled.
            try
            {
                var fix = new FixUserNames(db);
                fix.LDAPPath = ldapPath;
                fix.LDAPUser = ldapUser;
                fix.LDAPPasswordBase64 = ldapPasswordBase64;
                fix.mDryRun = dryrun;
                fix.run();
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error during execution of tool. Exception was:");
                Console.WriteLine(ex.ToString());
            }
        }

    }
}
