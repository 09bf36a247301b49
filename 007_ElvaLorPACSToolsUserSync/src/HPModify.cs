/*
 * Edits the user-level list inside system hanging protocol files on the local machine.
 * ChangeProtocols first opens the local DicomWebDB, reads the VisageLocal folder setting and
 * closes the connection. It then rewrites each file in that folder's hanging-protocols/system
 * subdirectory whose UserLevels value changes under the configured remove and add rules. A dry run
 * only reports what would change, and all messages go to the console through WriteLine.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ElvaLor.PACS.Tools.UserSync
{
	class HPModify
	{
		#region Constructor
		public HPModify(Configuration configuration)
		{
			this.configuration = configuration;
		}
		#endregion

		#region Public methods
		public void ChangeProtocols()
		{
			string localServer = ".";
			// ConnectDB must succeed before GetConfiguration runs, because GetConfiguration reads
			// through mLocalDB. A connection failure is rethrown out of this method.
			mLocalDB = ConnectDB(localServer);
			GetConfiguration();
			mLocalDB.Close();
            // If no VisageLocal row exists, mVisageLocal stays empty and the path becomes
            // "/hanging-protocols/system".
            string visagepath = mVisageLocal + "/hanging-protocols/system";
            WriteLine("Looking for system hanging protocols in directory: " + visagepath);
            try
            {
                DirectoryInfo dir = new DirectoryInfo(visagepath);
                FileInfo[] files = dir.GetFiles();

                for (int i = 0; i < files.Length; ++i)
                {
                    StreamReader sr = new StreamReader(files[i].FullName);                    
                    string content = sr.ReadToEnd();
                    sr.Close();

                    if (changeHP(ref content))
                    {
						WriteLine("Changed: " + files[i].FullName);
						// A write failure is logged for that file only, and processing continues
						// with the next file.
						try
						{
							if (!configuration.dryrun)
							{
								File.WriteAllText(files[i].FullName, content);
							}
						}
						catch (Exception)
						{
							WriteLine("Cannot write file: " + files[i].FullName);
						}
                    }                    
                    else
                    {
                        WriteLine("Skipped: " + files[i].FullName);
                    }
                }

                if (configuration.dryrun)
                {
                    WriteLine("DryRun finished. No protocols have been patched.");
                    WriteLine("Untogle 'DryRun' and start again to apply the changes.");
                }
            }
            catch (Exception)
            {
                // Any other failure, including a file that cannot be read, ends the loop here, so
                // the remaining files are not processed.
                WriteLine("Cannot list directory: " + visagepath);
            }
		}

        /// <summary>
        /// Edits only the first "UserLevels" key and takes its value as the text between the next
        /// two double quotes. The levels are space-separated. Each level listed in hpRemoveLevel is
        /// dropped. Each kept level with an hpAddUserLevel entry gets its target appended right
        /// after it, unless that target was already in the original list. Example: the value "A B
        /// C", with remove B and add A:D, becomes "A D C". Returns true and replaces hp only when
        /// something changed.
        /// </summary>
        private bool changeHP(ref string hp)
        {
            int userLevelKeyIndex = hp.IndexOf("UserLevels");
            if(userLevelKeyIndex == -1)
            {
                return false;
            }

            // 10 is the length of "UserLevels", so the quote search starts just after the key.
            int userLevelOffset = 10;
            int startUserLevelValueIndex = hp.IndexOf('"', userLevelKeyIndex + userLevelOffset);
            if(startUserLevelValueIndex == -1)
            {
                return false;
            }
            int endUserLevelValueIndex = hp.IndexOf('"', startUserLevelValueIndex + 1);            
            string userLevelValue = hp.Substring(startUserLevelValueIndex + 1, endUserLevelValueIndex - startUserLevelValueIndex - 1);
			userLevelValue = userLevelValue.Trim();
            string[] userLevels = userLevelValue.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            // Holds the levels originally present, so that an added level is skipped when the file
            // already lists it.
            Dictionary<string, string> userLevelSet = new Dictionary<string, string>();
            
            for(int i = 0; i < userLevels.Length; ++i)
            {
                string s = userLevels[i].Trim();
                if (!userLevelSet.ContainsKey(s))
                {
                    userLevelSet.Add(s, s);
                }
            }

			bool changed = false;
			string userLevel = string.Empty;
            // Iterates the original array rather than the set, so repeated levels stay repeated.
            for(int i = 0; i < userLevels.Length; ++i)
            {
                string s = userLevels[i].Trim();
                bool removed = false;
                for(int j = 0; j < configuration.hpRemoveLevel.Count; ++j)
                {
                    if(configuration.hpRemoveLevel[j] == s)
                    {
                        removed = true;
                        break;
                    }
                }
                if (removed)
                {
                    changed = true;
                }
                else
                {
                    userLevel += s;
					userLevel += " ";
					if (configuration.hpAddUserLevel.ContainsKey(s))
					{
						string add = configuration.hpAddUserLevel[s];
						if (!userLevelSet.ContainsKey(add))
						{
							userLevel += add;
							userLevel += " ";
							changed = true;
						}
					}
                }
            }
            if (changed)
            {
                hp = hp.Remove(startUserLevelValueIndex + 1, endUserLevelValueIndex - startUserLevelValueIndex - 1);
                // Only the text between the quotes is replaced, and the rest of the file is left
                // as it was.
                hp = hp.Insert(startUserLevelValueIndex + 1, userLevel.Trim());                
            }
            return changed;
        }
		#endregion

		#region Private methods

		/// <summary>
		/// Flushes after each message so that the output appears immediately.
		/// </summary>
		private void WriteLine(string msg)
		{
			mLog.WriteLine(msg);
			mLog.Flush();
		}
		private SqlConnection ConnectDB(string server)
		{
			string cs = string.Format("Server={0};Database=DicomWebDB;integrated security=SSPI", server);
			SqlConnection conn = new SqlConnection(cs);
			try
			{
				conn.Open();
			}
			catch (Exception)
			{
				WriteLine("Error: Can't connect to server " + server);
				throw;
			}
			return conn;
		}
		private void GetConfiguration()
		{
			mVisageLocal = "";
			SqlCommand cm = new SqlCommand("SELECT Value FROM DicomWebFolders WHERE Domain = 'VisageCS' and Name = 'VisageLocal'", mLocalDB);
			cm.CommandType = CommandType.Text;
			SqlDataReader re = cm.ExecuteReader();
			if (re.Read())
			{
				mVisageLocal = re.GetString(0);
			}
			re.Close();
		}
		#endregion

		#region Private variables
		private SqlConnection mLocalDB;
		private string mVisageLocal;
		private Configuration configuration;
		#endregion

		#region File write

		private TextWriter mLog = Console.Out;

		#endregion
	}
}
