/*
 * Copies user-management data from the local database to each remote server listed in the
 * configuration, one server at a time. For each server, PushUserData opens a read connection and a
 * separate write connection and reads both sides' version and user levels. It then runs the push
 * steps in a fixed order: user levels, level permissions, groups and their permissions, user
 * entries, and the two AD mapping tables. Most steps compare local rows with remote rows, log each
 * difference and write only when the dryrun option is off. Shared fields carry state between
 * steps: PushUserLevel fills mUserLevelIds for PushLevelAssignment, mUserLevelMapping feeds
 * PushUserEntries, and mChanged tracks whether the current server differed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace ElvaLor.PACS.Tools.UserSync
{
	/// <summary>
	/// Holds the open connections and the cached local data for one sync run. Build it with a
	/// Configuration and call PushUserData.
	/// </summary>
	class UserSync
	{
		/// <summary>
		/// WriteLine sends every log line here and flushes it at once, so progress shows even if a
		/// later step throws.
		/// </summary>
		TextWriter mLog = Console.Out;
		/// <summary>
		/// One remote LevelAssignment row joined with its ButtonAssignment text. Local rows are
		/// compared against it by level number and function id.
		/// </summary>
		class LevelAssignment
		{
			public int mFlags;
			public string mText;
			public string mValue;
			/// <summary>
			/// Stays 0 when mHasDefaultFlags is false, that is when the value is NULL or the remote
			/// table has no DefaultFlags column.
			/// </summary>
			public int mDefaultFlags;
			public bool mHasDefaultFlags;
		}

		/// <summary>
		/// One Department row. The nullable members stay null when the matching optional column is
		/// missing on that database.
		/// </summary>
		class UserGroup
		{
			public int mDepartmentID;
			public string mDepartment;
			public string mDescription;
			public int mMaxNumUsers;
			public int mReservedLicenses;
			/// <summary>
			/// Null both when the Priority column is absent and when its value is NULL.
			/// </summary>
			public int? mPriority;
			/// <summary>
			/// Read with GetBoolean and no null check, so it is null only when the ManagedByAD
			/// column is absent.
			/// </summary>
			public bool? mManagedByAD;
			public string mSubspecialty;
			public string mRole;
			public string mLocation;
		}

		/// <summary>
		/// One department permission row, joined with the ButtonAssignment text in Description so
		/// log lines can name the permission.
		/// </summary>
		class DeptAssignment
		{
			public int DepartmentID { get; set; }

			public int FunktionId { get; set; }

			public int Flags { get; set; }

			public string Description { get; set; }
		}


		/// <summary>
		/// Source of all data. It is opened once in PushUserData and reused for every remote
		/// server.
		/// </summary>
		SqlConnection mLocalDB = null;
		/// <summary>
		/// Used for reads on the current remote server, including readers that stay open while
		/// writes run.
		/// </summary>
		SqlConnection mRemoteDB = null;
		/// <summary>
		/// Second connection to the same remote server. Writes go through it so they can run while
		/// a reader on mRemoteDB is still open, as in PushUserLevel.
		/// </summary>
		SqlConnection mRemoteWriteDB = null;
		/// <summary>
		/// Local groups and users are read on first use and cached for all later servers, because
		/// the local side does not change during a run.
		/// </summary>
		Dictionary<string, UserGroup> mLocalGroups = null;
		Dictionary<string, User> mLocalUsers = null;
		/// <summary>
		/// Local level numbers in ascending order, filled by PushUserLevel and walked by
		/// PushLevelAssignment.
		/// </summary>
		List<int> mUserLevelIds = null;
		/// <summary>
		/// Maps a remote level number to the local level number that carries the same description.
		/// It is rebuilt for each server.
		/// </summary>
		Dictionary<int, int> mUserLevelMapping = null;
		/// <summary>
		/// Prefix for the log lines written by Test, such as "User jdoe: ". It is set before each
		/// batch of Test calls.
		/// </summary>
		string mTestInfo;
		/// <summary>
		/// Test sets this to true on any difference. It is reset before each batch and decides
		/// whether that batch's statement runs.
		/// </summary>
		bool mTestResult = false;
		/// <summary>
		/// Set to true by any step that found a difference, even in dry-run mode. PushUserData uses
		/// it to print "All data up-to-date."
		/// </summary>
		bool mChanged = false;
		/// <summary>
		/// Versions are encoded as major*1000000 + minor*1000 + build by GetVisagePacsVersion, or
		/// null when the version can't be read.
		/// </summary>
		int? mLocalVersion = 0;
		int? mRemoteVersion = 0;

		/// <summary>
		/// Function ids that have already been reported as missing on a remote server. The field is
		/// never cleared, so each id is warned about once per run, across all servers and levels.
		/// </summary>
		Dictionary<int, bool> mMissingEntries = new Dictionary<int, bool>();

		Configuration configuration;

		public UserSync(Configuration configuration)
		{
			this.configuration = configuration;
		}

		/// <summary>
		/// Runs the full sync against every configured server in order. A server whose user levels
		/// differ is skipped when levels aren't being copied. An exception from any step stops the
		/// whole run.
		/// </summary>
		public void PushUserData()
		{
			mLocalDB = ConnectDB(configuration.databaseServer);
			// Read once and compared with each remote version to decide whether password hashes
			// may be copied.
			mLocalVersion = GetVisagePacsVersion(mLocalDB);

			IList<UserLevel> userLevels = GetUserLevels(this.mLocalDB);

			for (int i = 0; i < configuration.servers.Count; ++i)
			{
				ServerInfo info = configuration.servers[i];
				string lServerName = info.Server;

				WriteLine("*** Pushing user data from local server to " + lServerName + " ***");
				// Reset per server, so the "up-to-date" message reflects only this server.
				mChanged = false;

				// The using blocks dispose both remote connections even when the server is skipped
				// with continue.
				using (mRemoteDB = ConnectDB(info))
				using (mRemoteWriteDB = ConnectDB(info))
				{
					mRemoteVersion = GetVisagePacsVersion(mRemoteDB);

					IList<UserLevel> remoteUserLevels = GetUserLevels(this.mRemoteDB);
					// Built before the consistency check because PushUserEntries uses it to move
					// remote-only users to a renamed level.
					mUserLevelMapping = MappingOfMovedUserLevels(userLevels, remoteUserLevels);

					// When levels aren't copied, a remote level with the same number but another
					// name would receive users' LevelNo values unchanged. So the ids and names
					// must match exactly before anything is pushed.
					if (!configuration.copyUserLevels && !CheckIfUserLevelsMatch(userLevels, remoteUserLevels))
					{
						Console.WriteLine($"Skipping server {info.Server}, due to inconsistent user level configuration.");
						Console.WriteLine($"User levels do have different names on both systems. Please synchronize user levels");
						Console.WriteLine($"between both systems first.");
						continue;
					}

					// The order matters. Levels must exist before their permissions, and
					// departments must exist before users are linked to them by name or AD
					// mappings refer to them.
					PushUserLevel(lServerName);
					PushLevelAssignment(lServerName);
					PushUserGroups(lServerName);
					PushUserEntries(lServerName);
					PushAdUserTemplateMapping();
					PushAdDepartmentMapping();

					mRemoteWriteDB.Close();
					mRemoteDB.Close();
				}

				if (mChanged == false)
				{
					WriteLine("All data up-to-date.");
				}

				WriteLine("");
			}

			mLocalDB.Close();
			WriteLine("Done.");
		}

		public void WriteLine(string msg)
		{
			mLog.WriteLine(msg);
			mLog.Flush();
		}

		/// <summary>
		/// Opens a connection or logs the server and rethrows, so a single unreachable server ends
		/// the whole run.
		/// </summary>
		private SqlConnection ConnectDB(ServerInfo server)
		{
			var db = new SqlConnection(server.ConnectionString);

			try
			{
				db.Open();
			}
			catch (Exception)
			{
				this.WriteLine("Error: Can't connect to server " + server);
				// The password hint is shown only when the failing server is not the configured
				// local database server.
				if (server != configuration.databaseServer)
				{
					this.WriteLine("Make sure administrator password is the same on all servers.");
				}
				throw;
			}

			return db;
		}

		/// <summary>
		/// Returns the levels sorted by LevelNo. Later code depends on this order:
		/// MappingOfMovedUserLevels takes the first match by name, which is the lowest number.
		/// </summary>
		private static IList<UserLevel> GetUserLevels(SqlConnection db)
		{
			using (var cmd = new SqlCommand(
@"select [LevelNo], [Description], [OEMPassword], [LegacyPassword] from [DicomWebDB].[dbo].[UserLevel] order by [LevelNo]", db))
			{
				cmd.CommandType = CommandType.Text;
				using (var reader = cmd.ExecuteReader())
				{
					var list = new List<UserLevel>();
					while (reader.Read())
					{
						list.Add(new UserLevel()
							{
								LevelNo = reader.GetInt32(0),
								Description = reader.GetString(1),
								OEMPassword = reader.IsDBNull(2) ? null : reader.GetString(2),
								LegacyPassword = reader.IsDBNull(3) ? null: reader.GetString(3)
							});
					}
					return list;
				}
			}
		}

		/// <summary>
		/// Walks the local and remote UserLevel tables in lockstep, both sorted by LevelNo, pairing
		/// the i-th local row with the i-th remote row. For example, local 1,2,3 with remote 1,2
		/// adds a third remote level; local 1,2,4 with remote 1,2,3 throws at the third pair.
		/// Remote rows beyond the local count are never read.
		/// </summary>
		private void PushUserLevel(string server)
		{
			if (!configuration.copyUserLevels) return;

			// select * relies on LevelNo, Description and OEMPassword being the first three
			// columns in both databases.
			string sqlCmd = "select * from UserLevel order by LevelNo";

			SqlCommand cmd1 = new SqlCommand(sqlCmd, mLocalDB);
			cmd1.CommandType = CommandType.Text;

			SqlCommand cmd2 = new SqlCommand(sqlCmd, mRemoteDB);
			cmd2.CommandType = CommandType.Text;

			// Both readers stay open for the whole loop. That is only possible because they use
			// different connections, and updates go through the third one.
			SqlDataReader reader1 = cmd1.ExecuteReader();
			SqlDataReader reader2 = cmd2.ExecuteReader();
			mUserLevelIds = new List<int>();
			List<string> localNames = new List<string>();
			List<string> remoteNames = new List<string>();
			while (reader1.Read())
			{

				int localLevelNo = reader1.GetInt32(0);
				string localDescription = reader1.GetString(1);
				string localOemPassword = null;
				// GetString throws on a NULL OEMPassword. The empty catch turns that case into a
				// null password.
				try
				{
					localOemPassword = reader1.GetString(2);
				}
				catch (Exception) { }

				// When no remote row exists, the remote values default to the local ones, so the
				// id and name checks below pass for a freshly added level.
				int remoteLevelNo = localLevelNo;
				string remoteDescription = localDescription;
				string remoteOemPassword = null;

				if (!reader2.Read())
				{
					WriteLine(string.Format("Adding an extra user level id={0} name={1} to remote.", localLevelNo, localDescription));

					if (!configuration.dryrun)
					{
						// We want to make the remote level number be always one greater than the maximal already:
						var remoteCmd = new SqlCommand(
@"DECLARE @maxLev int
SET @maxLev = (SELECT MAX(LevelNo) FROM DicomWebDB.dbo.UserLevel)
INSERT INTO DicomWebDB.dbo.UserLevel(LevelNo, Description) VALUES(@maxLev + 1, @Description)", mRemoteWriteDB)
						{
							CommandType = CommandType.Text
						};
						remoteCmd.Parameters.AddWithValue("Description", localDescription);
						remoteCmd.ExecuteNonQuery();

						// Grand rights like the base user:
						var assignmentsCmd = new SqlCommand(
@"DECLARE @maxLev int
SET @maxLev = (SELECT MAX(LevelNo) FROM DicomWebDB.dbo.UserLevel)
INSERT INTO DicomWebDB.dbo.LevelAssignment ([LevelNo] ,[FunktionId] ,[Flags] ,[Value] ,[DefaultFlags]) SELECT @maxLev, [FunktionId] ,[Flags] ,[Value] ,[DefaultFlags] FROM DicomWebDB.dbo.LevelAssignment WHERE [LevelNo] = 1", mRemoteWriteDB)
						{
							CommandType = CommandType.Text
						};
						// MAX(LevelNo) is read again and now finds the row just inserted, so the
						// copied permissions of level 1 attach to the new level.
						assignmentsCmd.ExecuteNonQuery();
					}
					mChanged = true;
				}
				else
				{
					remoteLevelNo = reader2.GetInt32(0);
					remoteDescription = reader2.GetString(1);
					remoteOemPassword = null;
					try
					{
						remoteOemPassword = reader2.GetString(2);
					}
					catch (Exception) { }
				}

				// Two real rows with different numbers mean the lists are out of step. Continuing
				// would update the wrong levels, so the sync stops.
				if (localLevelNo != remoteLevelNo)
				{
					throw new ApplicationException(String.Format("Unexpected user level ID on remote server {0}, expected {1}, found {2}", server,
																localLevelNo, remoteLevelNo));
				}

				// mUserLevelIds is filled here and nowhere else, so PushLevelAssignment only sees
				// levels that passed the id check.
				mUserLevelIds.Add(localLevelNo);
				localNames.Add(localDescription);
				remoteNames.Add(remoteDescription);

				if (localDescription != remoteDescription)
				{
					WriteLine(string.Format("User level {0}: {1} -> {2}", localLevelNo, remoteDescription, localDescription));

					if (!configuration.dryrun)
					{
						var remoteCmd = new SqlCommand("update UserLevel set Description=@Description where LevelNo=@LevelNo", mRemoteWriteDB)
						{
							CommandType = CommandType.Text
						};
						remoteCmd.Parameters.AddWithValue("Description", localDescription);
						remoteCmd.Parameters.AddWithValue("LevelNo", localLevelNo);
						remoteCmd.ExecuteNonQuery();
					}
					mChanged = true;
				}

				// A null local password clears the remote one. A non-null password is copied
				// unless the hash format check below blocks it.
				if (localOemPassword != remoteOemPassword)
				{
					if (localOemPassword == null)
					{
						WriteLine(string.Format("User level {0}: Unsetting OEM password", localLevelNo));
						if (!configuration.dryrun)
						{
							var remoteCmd = new SqlCommand("update UserLevel set OEMPassword=null where LevelNo=@LevelNo", mRemoteWriteDB)
							{
								CommandType = CommandType.Text
							};
							remoteCmd.Parameters.AddWithValue("LevelNo", localLevelNo);
							remoteCmd.ExecuteNonQuery();
						}
					}
					else if (this.mLocalVersion.HasValue && this.mLocalVersion.Value >= 7001016 
						&& this.mRemoteVersion.HasValue && this.mRemoteVersion.Value < 7001016
						&& localOemPassword.StartsWith("?"))
					{
						WriteLine($"WARNING: Cannot update password for user level {localLevelNo}: Remote backend uses incompatible password hash format.");
					}
					else
					{
						WriteLine(string.Format("User level {0}: Updating OEM password", localLevelNo));
						if (!configuration.dryrun)
						{
							var remoteCmd = new SqlCommand("update UserLevel set OEMPassword=@OEMPassword where LevelNo=@LevelNo", mRemoteWriteDB)
							{
								CommandType = CommandType.Text
							};
							remoteCmd.Parameters.AddWithValue("OEMPassword", localOemPassword);
							remoteCmd.Parameters.AddWithValue("LevelNo", localLevelNo);
							remoteCmd.ExecuteNonQuery();
						}
					}
					// Set in all three branches, so a blocked password update also counts as a
					// difference.
					mChanged = true;
				}
			}

			reader2.Close();
			reader1.Close();
		}

		/// <summary>
		/// Finds remote levels whose name now belongs to a different local level number. For
		/// example, local {1:"Admin", 2:"User"} and remote {1:"User", 2:"Admin"} give {1→2, 2→1}.
		/// Remote levels with no local counterpart number, the same name, or a name unknown locally
		/// are left out. If a name occurs twice locally, the lowest level number wins, because the
		/// list is sorted.
		/// </summary>
		private static Dictionary<int, int> MappingOfMovedUserLevels(IList<UserLevel> localUserLevels, IList<UserLevel> remoteUserLevels)
		{
			if (localUserLevels == null) throw new ArgumentNullException(nameof(localUserLevels));
			if (remoteUserLevels == null) throw new ArgumentNullException(nameof(remoteUserLevels));

			var localUsersDict = localUserLevels.ToDictionary(e => e.LevelNo, e => e);
			return remoteUserLevels
				.Where(e => localUsersDict.ContainsKey(e.LevelNo))
				.Where(e => e.Description != localUsersDict[e.LevelNo].Description)
				.Where(e => localUserLevels.Where(le => le.Description == e.Description).Count() > 0)
				.ToDictionary(
					e => e.LevelNo, 
					e => localUserLevels.Where(le => le.Description == e.Description).First().LevelNo
				);
		}

		/// <summary>
		/// True only when both lists have the same count, the same set of level numbers, and the
		/// same description for each number. Two empty lists return true through the Aggregate
		/// seed.
		/// </summary>
		private static bool CheckIfUserLevelsMatch(IList<UserLevel> localUserLevels, IList<UserLevel> remoteUserLevels)
		{
			if (localUserLevels == null) throw new ArgumentNullException(nameof(localUserLevels));
			if (remoteUserLevels == null) throw new ArgumentNullException(nameof(remoteUserLevels));

			if (localUserLevels.Count == remoteUserLevels.Count)
			{
				var localUserLevelIds = localUserLevels.Select(e => e.LevelNo).ToHashSet();
				var remoteUserLevelIds = remoteUserLevels.Select(e => e.LevelNo).ToHashSet();

				if (localUserLevelIds.SetEquals(remoteUserLevelIds))
				{
					return localUserLevels.Select(e => e.LevelNo).Aggregate(true,
						(result, levelNo) =>
							result && 
							localUserLevels.First(e => e.LevelNo == levelNo).Description == remoteUserLevels.First(e => e.LevelNo == levelNo).Description
					);
				}
			}
			return false;
		}

		/// <summary>
		/// Probes the schema through sysobjects/syscolumns. ExecuteScalar returns null when no row
		/// matches, meaning the DefaultFlags column is absent.
		/// </summary>
		private bool HasDefaultFlags(SqlConnection connection)
		{
			SqlCommand cmd = new SqlCommand(
				"SELECT SO.id FROM sysobjects SO join syscolumns SC on SO.id = SC.id WHERE SO.name = 'LevelAssignment' and SC.name = 'DefaultFlags'", connection);
			cmd.CommandType = CommandType.Text;

			return cmd.ExecuteScalar() != null;
		}

		/// <summary>
		/// Loads all remote level permissions into memory, then queries local permissions level by
		/// level and compares Flags and DefaultFlags. It updates remote rows that differ and never
		/// inserts or deletes assignment rows. It depends on mUserLevelIds from PushUserLevel,
		/// which runs under the same copyUserLevels condition.
		/// </summary>
		private void PushLevelAssignment(string server)
		{
			if (!configuration.copyUserLevels)
			{
				return;
			}

			bool localHasDefault = HasDefaultFlags(mLocalDB);
			bool remoteHasDefault = HasDefaultFlags(mRemoteDB);

			if (localHasDefault && !remoteHasDefault)
			{
				WriteLine("WARNING: Remote database has no user level default values defined.");
			}
			if (!localHasDefault && remoteHasDefault)
			{
				WriteLine("WARNING: Local database has no user level default values defined.");
			}

			// The DefaultFlags slot is replaced by null when the column is absent, so column 5
			// exists in every case and reads as NULL.
			SqlCommand remoteCmd = new SqlCommand(
				"select LevelNo, L.FunktionId, B.Text, L.Flags, L.Value, " + 
					(remoteHasDefault ? "L.DefaultFlags " : "null as DefaultFlags ") + 
				"from LevelAssignment L join ButtonAssignment B on L.FunktionId = B.FunktionId", mRemoteDB);
			remoteCmd.CommandType = CommandType.Text;

			// Gather remote bits
			var remoteUserLevelAssignments = new Dictionary<int, LevelAssignment>();
			SqlDataReader remoteReader;
			using (remoteReader = remoteCmd.ExecuteReader())
			{
				while (remoteReader.Read())
				{
					int levelNo = remoteReader.GetInt32(0);
					int remoteFunktionId = remoteReader.GetInt32(1);
					LevelAssignment assignment = new LevelAssignment();
					assignment.mText = remoteReader.GetString(2);
					assignment.mFlags = remoteReader.GetInt32(3);
					assignment.mValue = remoteReader.IsDBNull(4) ? null : remoteReader.GetString(4);
					assignment.mHasDefaultFlags = !remoteReader.IsDBNull(5);
					if (assignment.mHasDefaultFlags)
					{
						assignment.mDefaultFlags = remoteReader.GetInt32(5);
					}

					// Combines level and function id into one key. Level 3 with function 12 gives
					// 3*5000+12 = 15012. Keys stay distinct only while function ids are below
					// 5000. A repeated key makes Add throw.
					remoteUserLevelAssignments.Add((levelNo * 5000) + remoteFunktionId, assignment);
				}
				remoteReader.Close();
			}

			// Compare with local bits
			string sqlCmd = "select L.FunktionId, B.Text, L.Flags, L.Value, ";
			sqlCmd += localHasDefault ? "L.DefaultFlags " : "null as DefaultFlags ";
			sqlCmd += "from LevelAssignment L join ButtonAssignment B on L.FunktionId = B.FunktionId where LevelNo=@LevelNo order by L.FunktionId";

			// Only levels that PushUserLevel matched on both sides are compared here.
			foreach (int levelNo in mUserLevelIds)
			{
				SqlCommand localCmd = new SqlCommand(sqlCmd, mLocalDB);
				localCmd.CommandType = CommandType.Text;
				localCmd.Parameters.AddWithValue("LevelNo", levelNo);

				SqlDataReader localReader;
				using (localReader = localCmd.ExecuteReader())
				{
					while (localReader.Read())
					{
						int funktionId = localReader.GetInt32(0);
						string text = localReader.GetString(1);
						int flags = localReader.GetInt32(2);

						_ = localReader.IsDBNull(3) ? null : localReader.GetString(3);
						bool hasDefaultFlags = !localReader.IsDBNull(4);
						int defaultFlags = hasDefaultFlags ? localReader.GetInt32(4) : 0;

						LevelAssignment remote = null;
						// A local permission with no remote row is skipped after one warning per
						// function id. The remote row is not created.
						if (!remoteUserLevelAssignments.TryGetValue(levelNo * 5000 + funktionId, out remote))
						{
							if (!mMissingEntries.ContainsKey(funktionId))
							{
								WriteLine(string.Format("WARNING: User level permission '{0}' [{1}] not found on remote server", text, funktionId));
								mMissingEntries.Add(funktionId, true);
							}
							continue;
						}

						string remoteText = remote.mText;
						int remoteFlags = remote.mFlags;
						string remoteValue = remote.mValue;
						int remoteDefaultFlags = remote.mDefaultFlags;


						// Differing permission names are only reported. Matching is by function
						// id, so flags are still synced.
						if (text != remoteText)
						{
							WriteLine(string.Format("WARNING: Name of user level permission '{0}' [{1}] differs", text, funktionId));
							WriteLine("Local server: " + text);
							WriteLine("Remote server: " + remoteText);
						}

						if (flags != remoteFlags)
						{
							WriteLine(string.Format("User level {0}: {1} {2} -> {3}", levelNo, text, remoteFlags, flags));

							if (!configuration.dryrun)
							{
								// remoteCmd is reused for the updates. Its reader has already been
								// consumed and closed above.
								remoteCmd = new SqlCommand(
"update LevelAssignment set Flags=@Flags where LevelNo=@LevelNo and FunktionId=@FunktionId", mRemoteWriteDB);
								remoteCmd.CommandType = CommandType.Text;
								remoteCmd.Parameters.AddWithValue("Flags", flags);
								remoteCmd.Parameters.AddWithValue("LevelNo", levelNo);
								remoteCmd.Parameters.AddWithValue("FunktionId", funktionId);
								remoteCmd.ExecuteNonQuery();
							}
							mChanged = true;
						}

						// Default flags are compared only when both databases have the column. A
						// remote NULL reads as 0 here, so a local 5 against a remote NULL causes
						// an update.
						bool updateDefault = hasDefaultFlags && remoteHasDefault && (defaultFlags != remoteDefaultFlags);
						if (updateDefault)
						{
							WriteLine(string.Format("User level {0}: {1} default value {2} -> {3}", levelNo, text, remote.mDefaultFlags, defaultFlags));
							if (!configuration.dryrun)
							{
								remoteCmd = new SqlCommand(
"update LevelAssignment set DefaultFlags=@DefaultFlags where LevelNo=@LevelNo and FunktionId=@FunktionId", mRemoteWriteDB);
								remoteCmd.CommandType = CommandType.Text;
								remoteCmd.Parameters.AddWithValue("DefaultFlags", defaultFlags);
								remoteCmd.Parameters.AddWithValue("LevelNo", levelNo);
								remoteCmd.Parameters.AddWithValue("FunktionId", funktionId);
								remoteCmd.ExecuteNonQuery();
							}
							mChanged = true;
						}
					}

					localReader.Close();
				}
			}
		}

		/// <summary>
		/// Schema probe for the optional Department.Priority column. GetAllGroups, InsertGroup and
		/// UpdateGroup include the column only when it exists.
		/// </summary>
		private bool HasDepartmentPriority(SqlConnection connection)
		{
			using (SqlCommand cmd = new SqlCommand(
				"SELECT SO.id FROM sysobjects SO join syscolumns SC on SO.id = SC.id WHERE SO.name = 'Department' and SC.name = 'Priority'", connection))
			{
				cmd.CommandType = CommandType.Text;

				return cmd.ExecuteScalar() != null;
			}
		}

		private bool HasDepartmentManagedByAd(SqlConnection connection)
		{
			using (SqlCommand cmd = new SqlCommand(
				"SELECT SO.id FROM sysobjects SO join syscolumns SC on SO.id = SC.id WHERE SO.name = 'Department' and SC.name = 'ManagedByAD'", connection))
			{
				cmd.CommandType = CommandType.Text;

				return cmd.ExecuteScalar() != null;
			}
		}

		/// <summary>
		/// Checks that the DeptAssignment table itself exists. Department permissions are synced
		/// only when both databases have it.
		/// </summary>
		private bool HasDeptAssignmentTable(SqlConnection connection)
		{
			if (connection is null)
			{
				throw new ArgumentNullException(nameof(connection));
			}

			using (SqlCommand cmd = new SqlCommand(
				"SELECT SO.id FROM sysobjects SO WHERE SO.name = 'DeptAssignment'", connection))
			{
				cmd.CommandType = CommandType.Text;

				return cmd.ExecuteScalar() != null;
			}
		}

		/// <summary>
		/// Reads every Department row and keys it by name, which is case-sensitive as the
		/// dictionary is built here. The optional columns are appended to the select in a fixed
		/// order and then read with a running index, so the read checks must stay in the same order
		/// as the appends. A repeated name makes Add throw.
		/// </summary>
		private Dictionary<string, UserGroup> GetAllGroups(SqlConnection db)
		{
			bool hasDepartmentPriority = HasDepartmentPriority(db);
			bool hasDepartmentManagedByAd = HasDepartmentManagedByAd(db);
			bool hasDepartmentSubspecialty = HasDepartmentSubspecialty(db);
			bool hasDepartmentRole = HasDepartmentRole(db);
			bool hasDepartmentLocation = HasDepartmentLocation(db);

			string cmdText = "SELECT DepartmentID, Department, Description, MaxNumUsers, ReservedLicenses";
			if (hasDepartmentPriority)
			{
				cmdText += ", Priority";
			}
			if (hasDepartmentManagedByAd)
			{
				cmdText += ", ManagedByAD";
			}
			if (hasDepartmentSubspecialty)
			{
				cmdText += ", Subspecialty";
			}
			if (hasDepartmentRole)
			{
				cmdText += ", Role";
			}
			if (hasDepartmentLocation)
			{
				cmdText += ", Location";
			}
			cmdText += " FROM Department";

			SqlCommand cmd = new SqlCommand(cmdText, db);

			cmd.CommandType = CommandType.Text;
			
			SqlDataReader reader = cmd.ExecuteReader();
			var res = new Dictionary<string, UserGroup>();
			while (reader.Read())
			{
				UserGroup group = new UserGroup();

				// Running column index. After the five fixed columns it is 5, and it advances only
				// past optional columns that were selected.
				int param = 0;
				group.mDepartmentID = reader.GetInt32(param++);
				try
				{
					// NULL Department and Description become empty strings, so the group still
					// gets a usable dictionary key.
					group.mDepartment = reader.IsDBNull(param) ? string.Empty : reader.GetString(param);
					param++;
					group.mDescription = reader.IsDBNull(param) ? string.Empty : reader.GetString(param);
					param++;
					group.mMaxNumUsers = reader.GetInt32(param++);
					group.mReservedLicenses = reader.GetInt32(param++);
					if (hasDepartmentPriority)
					{
						if (reader.IsDBNull(param))
						{
							group.mPriority = null;
						}
						else
						{
							group.mPriority = reader.GetInt32(param);
						}
						param++;
					}
					if (hasDepartmentManagedByAd)
					{
						group.mManagedByAD = reader.GetBoolean(param++);
					}
					if (hasDepartmentSubspecialty)
					{
						if (reader.IsDBNull(param))
						{
							group.mSubspecialty = null;
						}
						else
						{
							group.mSubspecialty = reader.GetString(param);
						}
						param++;
					}
					if (hasDepartmentRole)
					{
						if (reader.IsDBNull(param))
						{
							group.mRole = null;
						}
						else
						{
							group.mRole = reader.GetString(param);
						}
						param++;
					}
					if (hasDepartmentLocation)
					{
						if (reader.IsDBNull(param))
						{
							group.mLocation = null;
						}
						else
						{
							group.mLocation = reader.GetString(param);
						}
						param++;
					}
				}
				catch (Exception)
				{
					WriteLine(string.Format("Failed reading database values for department with ID {0}", group.mDepartmentID));
					throw;
				}

				res.Add(group.mDepartment, group);
			}
			reader.Close();

			return res;
		}

		/// <summary>
		/// Returns every department permission joined with its ButtonAssignment text. Because the
		/// join is inner, assignments with no ButtonAssignment row are left out.
		/// </summary>
		private List<DeptAssignment> GetDeptAssignments(SqlConnection db)
		{
			if (db is null)
			{
				throw new ArgumentNullException(nameof(db));
			}

			string cmdText = "select [DepartmentID], [DeptAssignment].[FunktionId], [Flags], [ButtonAssignment].[Text]" +
				" from [DicomWebDB].[dbo].[DeptAssignment]" +
				" join [DicomWebDB].[dbo].[ButtonAssignment] on [DeptAssignment].FunktionId= [ButtonAssignment].[FunktionId]";

			var res = new List<DeptAssignment>();
			using (SqlCommand cmd = new SqlCommand(cmdText, db))
			{
				cmd.CommandType = CommandType.Text;

				using (SqlDataReader reader = cmd.ExecuteReader())
				{

					while (reader.Read())
					{
						res.Add(
							new DeptAssignment
							{
								DepartmentID = reader.GetInt32(0),
								FunktionId = reader.GetInt32(1),
								Flags = reader.GetInt32(2),
								Description = reader.GetString(3)
							}
							);
					}

					return res;
				}
			}
		}

		private bool HasUserDescriptionSignatureFields(SqlConnection connection)
		{
			return CheckColumnExistance(connection, "UserDescription", "Signature");
		}

		private bool HasDepartmentSubspecialty(SqlConnection connection)
		{
			return CheckColumnExistance(connection, "Department", "Subspecialty");
		}

		private bool HasDepartmentRole(SqlConnection connection)
		{
			return CheckColumnExistance(connection, "Department", "Role");
		}

		private bool HasDepartmentLocation(SqlConnection connection)
		{
			return CheckColumnExistance(connection, "Department", "Location");
		}

		/// <summary>
		/// Probes sysobjects/syscolumns with the table and column names passed as parameters. A
		/// non-null scalar means the column exists.
		/// </summary>
		private bool CheckColumnExistance(SqlConnection connection, string table, string column)
		{
			SqlCommand cmd = new SqlCommand(
				"SELECT SO.id FROM sysobjects SO join syscolumns SC on SO.id = SC.id WHERE SO.name = @Table and SC.name = @Column", connection);
			cmd.Parameters.Add("Table", SqlDbType.VarChar).Value = table;
			cmd.Parameters.Add("Column", SqlDbType.VarChar).Value = column;
			cmd.CommandType = CommandType.Text;
			return cmd.ExecuteScalar() != null;
		}

		/// <summary>
		/// Returns the ids of users with no UserDescription row. UpdateUser uses it to choose
		/// between insert and update, and to skip local users without a description.
		/// </summary>
		private HashSet<int> GetIdsWhereDescriptionIsMissing(SqlConnection db)
		{
			using (var cmd = new SqlCommand(
@"select UserEntries.UserId from UserEntries left outer join UserDescription on UserEntries.UserID = UserDescription.UserID where UserDescription.UserID is null", db))
			{
				cmd.CommandType = CommandType.Text;
				using (var reader = cmd.ExecuteReader())
				{
					var res = new HashSet<int>();
					while (reader.Read())
					{
						res.Add(reader.GetInt32(0));
					}
					return res;
				}
			}
		}
		
		/// <summary>
		/// Reads all users with their optional description fields. Groups and hosts are collapsed
		/// with FOR XML PATH('') into comma-terminated lists such as "Radiology,Cardiology,", whose
		/// trailing empty entry the consumers drop after Split. The result is keyed by lower-cased
		/// login, and the first row for a login wins.
		/// </summary>
		private Dictionary<string, User> GetUserEntries(SqlConnection db)
		{
			var users = new Dictionary<string, User>();

			var hasSignatureFields = HasUserDescriptionSignatureFields(db);

			// Signature columns are selected only when present, which shifts the positions of
			// Groups and Hosts by two.
			using (var cmd = new SqlCommand("select U.UserID, UserName, Login, Password, PasswordLifeTime, PasswordExpiry, Account, LifeTime, Rights, WrongInputCounter, Description, LevelNo, ReservedViewer, ReservedBasic, ReservedExpert, Reserved3D, AutoLogoffTime, ADUserType, (select login from UserEntries where UserId=U.ADUserTemplateRef) as ADUserTemplateLogin, Title, Institute, Street1, Street2, Zip, Town, Country, Phone, Fax, Email, " +
(hasSignatureFields ? "Signature, SignatureFunction, ":"") +
"(select distinct (cast(Department as VARCHAR(MAX)) + ',')  " +
"from UserDept UD join Department DE on UD.departmentid = DE.departmentid where UD.UserID = U.UserID for xml path('')) as Groups, " +
"(select distinct(cast(Host as VARCHAR(MAX)) + ',') from UserHosts UH where UH.UserID = U.UserID for xml path('')) as Hosts " +
"from UserEntries U left outer join UserDescription D on U.UserId = D.UserId", db))
			{
				cmd.CommandType = CommandType.Text;
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var user = new User();
						// Column positions run from UserID at 0 to ADUserType at 17. When the
						// signature columns exist, Groups and Hosts land at 31 and 32, otherwise
						// at 29 and 30.
						int param = 0;
						user.mUserID = reader.GetInt32(param++);
						try
						{
							user.mUserName = reader.IsDBNull(param) ? string.Empty : reader.GetString(param);
							param++;
							user.mLogin = reader.GetString(param++);
							user.mPassword = reader.IsDBNull(param) ? string.Empty : reader.GetString(param);
							param++;
							user.mPasswordLifeTime = reader.GetInt32(param++);
							user.mPasswordExpiry = reader.GetDateTime(param++);

							user.mAccount = reader.GetInt32(param++);
							user.mLifeTime = reader.GetInt32(param++);
							user.mRights = reader.GetInt32(param++);
							user.mWrongInputCounter = reader.GetInt32(param++);
							user.mDescription = reader.IsDBNull(param) ? string.Empty : reader.GetString(param);
							param++;
							user.mLevelNo = reader.GetInt32(param++);
							user.mReservedViewer = reader.GetInt32(param++);
							user.mReservedBasic = reader.GetInt32(param++);
							user.mReservedExpert = reader.GetInt32(param++);
							user.mReserved3D = reader.GetInt32(param++);
							user.mAutoLogoffTime = reader.GetInt32(param++);
							user.mADUserType = reader.GetInt32(param++);

							// param is 18 here and is not advanced, because each following line
							// pre-increments it: Title reads 19, Institute 20, up to Email at 28.
							user.mADUserTemplateLogin = reader.IsDBNull(param) ? string.Empty : reader.GetString(param);
							user.mTitle = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mInstitute = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mStreet1 = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mStreet2 = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mZip = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mTown = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mCountry = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mPhone = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mFax = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mEmail = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							if (hasSignatureFields)
							{
								user.mSignature = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
								user.mSignatureFunction = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							}
							user.mGroups = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
							user.mHosts = reader.IsDBNull(++param) ? string.Empty : reader.GetString(param);
						}
						catch (Exception)
						{
							WriteLine(string.Format("Failed reading database values for user with ID {0}", user.mUserID));
							throw;
						}

						// Logins that differ only by case count as duplicates. Later rows are
						// logged and dropped.
						if (users.ContainsKey(user.mLogin.ToLower()))
						{
							string format = "Warning: User '{0}' defined multiple times on {1} server. Ignoring entry with UserId {2}.";
							// Reference comparison with the local connection tells which side the
							// warning is about.
							string instance = (db == mLocalDB) ? "local" : "remote";
							WriteLine(string.Format(format, user.mLogin, instance, user.mUserID));
						}
						else
						{
							users.Add(user.mLogin.ToLower(), user);
						}
					}

					return users;
				}
			}
		}

		/// <summary>
		/// Maps each user id to the set of department names it belongs to. Users with no membership
		/// are absent from the map.
		/// </summary>
		internal Dictionary<int, HashSet<string>> GetUserDepartments(SqlConnection db)
		{
			using (var cmd = new SqlCommand(
@"select UserID, Department from UserDept join Department on UserDept.DepartmentID = Department.DepartmentID", db))
			{
				cmd.CommandType = CommandType.Text;
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					var userDepartments = new Dictionary<int, HashSet<string>>();

					while (reader.Read())
					{
						int userId = reader.GetInt32(0);
						string department = reader.GetString(1);
						if (userDepartments.ContainsKey(userId))
						{
							userDepartments[userId].Add(department);
						}
						else
						{
							userDepartments[userId] = new HashSet<string> { department };
						}
					}

					return userDepartments;
				}
			}
		}

		/// <summary>
		/// Binds the local value as the statement parameter in every case, so the update always has
		/// all its parameters. It logs and sets mTestResult only when the values differ. The log
		/// shows the remote value first, then the local one.
		/// </summary>
		private void Test<T>(string param, T localValue, T remoteValue, SqlCommand query)
			where T : IEquatable<T>
		{
			if (!localValue.Equals(remoteValue))
			{
				WriteLine(mTestInfo + param + " " + remoteValue + " -> " + localValue);
				mTestResult = true;
			}
			query.Parameters.AddWithValue(param, localValue);
		}

		/// <summary>
		/// Brings one existing remote user in line with the local user. It updates the UserEntries
		/// row, inserts or updates UserDescription, syncs the host restrictions, and adds missing
		/// group memberships. Each statement runs only when its Test batch found a difference and
		/// dryrun is off.
		/// </summary>
		private void UpdateUser(SqlConnection db, User localUser, User remoteUser, Dictionary<int, HashSet<string>> userDepartments, HashSet<int> localUsersWithoutDescription, HashSet<int> remoteUsersWithoutDescription, bool syncSignatureFields)
		{
			if (!configuration.copyUserEntries)
			{
				return;
			}
			bool doNotUpdatePassword = false;
			// Users with ADUserType 2 are exempt. For others, a local "?" hash is held back from a
			// remote server older than 7.1.16, as in PushUserLevel.
			if (remoteUser.mPassword != localUser.mPassword
			 && localUser.mADUserType != 2
			 && localUser.mPassword.StartsWith("?")
			 && this.mLocalVersion.HasValue && this.mLocalVersion.Value >= 7001016
			 && this.mRemoteVersion.HasValue && this.mRemoteVersion.Value < 7001016
			 )
			{
				WriteLine("WARNING: User " + localUser.mLogin + ": Password will not be updated. Remote backend uses an incompatible password hash format (older than 7.1.16).");
				doNotUpdatePassword = true;
			}

			mTestInfo = "User " + localUser.mLogin + ": ";

			// A single statement rewrites every column when any one differs. The row is found by
			// login, and the template reference is resolved by login on the same database.
			string query = "update UserEntries set Login=@Login, UserName=@UserName, Password=@Password, PasswordLifeTime=@PasswordLifeTime, PasswordExpiry=@PasswordExpiry, Account=@Account, LifeTime=@LifeTime, Rights=@Rights, WrongInputCounter=@WrongInputCounter, Description=@Description, LevelNo=@LevelNo, ReservedViewer=@ReservedViewer, ReservedBasic=@ReservedBasic, ReservedExpert=@ReservedExpert, Reserved3D=@Reserved3D, AutoLogoffTime=@AutoLogoffTime, ADUserType=@ADUserType, ADUserTemplateRef=(select UserID from UserEntries where Login=@ADUserTemplateLogin) where Login=@Login";

			using (SqlCommand cmd = new SqlCommand(query, db))
			{
				cmd.CommandType = CommandType.Text;

				mTestResult = false;
				Test("Login", localUser.mLogin, remoteUser.mLogin, cmd);
				Test("UserName", localUser.mUserName, remoteUser.mUserName, cmd);
				// Passing the remote password as the local value makes Test see no change and
				// binds the existing password, so it is kept.
				Test("Password", doNotUpdatePassword ? remoteUser.mPassword : localUser.mPassword, remoteUser.mPassword, cmd);
				Test("PasswordLifeTime", localUser.mPasswordLifeTime, remoteUser.mPasswordLifeTime, cmd);
				Test("PasswordExpiry", localUser.mPasswordExpiry, remoteUser.mPasswordExpiry, cmd);
				Test("Account", localUser.mAccount, remoteUser.mAccount, cmd);
				Test("LifeTime", localUser.mLifeTime, remoteUser.mLifeTime, cmd);
				Test("Rights", localUser.mRights, remoteUser.mRights, cmd);
				Test("WrongInputCounter", localUser.mWrongInputCounter, remoteUser.mWrongInputCounter, cmd);
				Test("Description", localUser.mDescription, remoteUser.mDescription, cmd);
				Test("LevelNo", localUser.mLevelNo, remoteUser.mLevelNo, cmd);
				Test("ReservedViewer", localUser.mReservedViewer, remoteUser.mReservedViewer, cmd);
				Test("ReservedBasic", localUser.mReservedBasic, remoteUser.mReservedBasic, cmd);
				Test("ReservedExpert", localUser.mReservedExpert, remoteUser.mReservedExpert, cmd);
				Test("Reserved3D", localUser.mReserved3D, remoteUser.mReserved3D, cmd);
				Test("AutoLogoffTime", localUser.mAutoLogoffTime, remoteUser.mAutoLogoffTime, cmd);
				Test("ADUserType", localUser.mADUserType, remoteUser.mADUserType, cmd);
				Test("ADUserTemplateLogin", localUser.mADUserTemplateLogin, remoteUser.mADUserTemplateLogin, cmd);

				// Both operands are plain booleans, so & gives the same result as &&.
				if (!configuration.dryrun & mTestResult)
				{
					cmd.ExecuteNonQuery();
				}
				mChanged |= mTestResult;
			}

			// The description is synced only when the local user has one. It is inserted by remote
			// UserID when the remote user lacks one, and otherwise updated through the login.
			if(!localUsersWithoutDescription.Contains(localUser.mUserID))
			{
				if (remoteUsersWithoutDescription.Contains(remoteUser.mUserID))
				{
					query = "insert into UserDescription (UserID, Title, Institute, Street1, Street2, Zip, Town, Country, Phone, Fax, Email" +
						(syncSignatureFields ? ", Signature, SignatureFunction" : "") +
						") values (@UserID, @Title, @Institute, @Street1, @Street2, @Zip, @Town, @Country, @Phone, @Fax, @Email" +
						(syncSignatureFields ? ", @Signature, @SignatureFunction" : "") +
						")";
				}
				else
				{
					query = "update UserDescription set Title=@Title, Institute=@Institute, Street1=@Street1, Street2=@Street2, Zip=@Zip, Town=@Town, Country=@Country, Phone=@Phone, Fax=@Fax, Email=@Email" +
						(syncSignatureFields ? ", Signature=@Signature, SignatureFunction=@SignatureFunction" : "") +
						" where UserID in (select UserID from UserEntries where Login=@Login)";
				}

				using (SqlCommand cmd2 = new SqlCommand(query, db))
				{
					cmd2.CommandType = CommandType.Text;

					mTestResult = false;
					Test("Title", localUser.mTitle, remoteUser.mTitle, cmd2);
					Test("Institute", localUser.mInstitute, remoteUser.mInstitute, cmd2);
					Test("Street1", localUser.mStreet1, remoteUser.mStreet1, cmd2);
					Test("Street2", localUser.mStreet2, remoteUser.mStreet2, cmd2);
					Test("Zip", localUser.mZip, remoteUser.mZip, cmd2);
					Test("Town", localUser.mTown, remoteUser.mTown, cmd2);
					Test("Country", localUser.mCountry, remoteUser.mCountry, cmd2);
					Test("Phone", localUser.mPhone, remoteUser.mPhone, cmd2);
					Test("Fax", localUser.mFax, remoteUser.mFax, cmd2);
					Test("Email", localUser.mEmail, remoteUser.mEmail, cmd2);
					if (syncSignatureFields)
					{
						Test("Signature", localUser.mSignature, remoteUser.mSignature, cmd2);
						Test("SignatureFunction", localUser.mSignatureFunction, remoteUser.mSignatureFunction, cmd2);
					}

					if (remoteUsersWithoutDescription.Contains(remoteUser.mUserID))
					{
						cmd2.Parameters.AddWithValue("UserID", remoteUser.mUserID);
					}
					else
					{
						cmd2.Parameters.AddWithValue("Login", localUser.mLogin);
					}

					if (!configuration.dryrun & mTestResult)
					{
						cmd2.ExecuteNonQuery();
					}
					mChanged |= mTestResult;
				}
			}

			// Each split list keeps a trailing empty entry. UpdateRemoteUserHosts removes it.
			string[] localHosts = localUser.mHosts.Split(',');
			string[] remoteHosts = remoteUser.mHosts.Split(',');

			UpdateRemoteUserHosts(remoteUser.mLogin, remoteUser.mUserID, localHosts, remoteHosts, db);

			// Group memberships follow only when groups are copied as well. They are only ever
			// added, never removed.
			if (!configuration.copyGroups)
			{
				return;
			}

			string[] localGroups = localUser.mGroups.Split(',');

			SetRemoteUserGroupReference(remoteUser.mLogin, remoteUser.mUserID, localGroups, userDepartments, db);
		}

		/// <summary>
		/// Creates a remote department from a local one. The IF NOT EXISTS guard makes a repeated
		/// insert of the same name a no-op. Optional columns are probed on the target database, so
		/// local values for columns the remote side lacks are dropped. The log line and mChanged
		/// appear even in dry-run mode.
		/// </summary>
		private void InsertGroup(SqlConnection db, UserGroup group)
		{
			if (!configuration.copyGroups)
			{
				return;
			}

			WriteLine("Adding group '" + group.mDepartment + "'.");
			mChanged = true;

			if (configuration.dryrun)
			{
				return;
			}

			bool hasDepartmentPriority = HasDepartmentPriority(db);
			bool hasDepartmentManagedByAd = HasDepartmentManagedByAd(db);
			bool hasDepartmentSubspecialty = HasDepartmentSubspecialty(db);
			bool hasDepartmentRole = HasDepartmentRole(db);
			bool hasDepartmentLocation = HasDepartmentLocation(db);

			string cmdText = "IF NOT EXISTS (SELECT * FROM Department WHERE Department = @Department) BEGIN INSERT INTO Department (Department, Description, MaxNumUsers, ReservedLicenses";
			if (hasDepartmentPriority)
			{
				cmdText += ", Priority";
			}
			if (hasDepartmentManagedByAd)
			{
				cmdText += ", ManagedByAD";
			}
			if (hasDepartmentSubspecialty)
			{
				cmdText += ", Subspecialty";
			}
			if (hasDepartmentRole)
			{
				cmdText += ", Role";
			}
			if (hasDepartmentLocation)
			{
				cmdText += ", Location";
			}
			cmdText += ") VALUES (@Department, @Description, @MaxNumUsers, @ReservedLicenses";
			if (hasDepartmentPriority)
			{
				cmdText += ", @Priority";
			}
			if (hasDepartmentManagedByAd)
			{
				cmdText += ", @ManagedByAD";
			}
			if (hasDepartmentSubspecialty)
			{
				cmdText += ", @Subspecialty";
			}
			if (hasDepartmentRole)
			{
				cmdText += ", @Role";
			}
			if (hasDepartmentLocation)
			{
				cmdText += ", @Location";
			}
			cmdText += ") END";

			using (SqlCommand remoteCmd = new SqlCommand(cmdText, db))
			{
				remoteCmd.CommandType = CommandType.Text;
				remoteCmd.Parameters.AddWithValue("Department", group.mDepartment);
				remoteCmd.Parameters.AddWithValue("Description", group.mDescription);
				remoteCmd.Parameters.AddWithValue("MaxNumUsers", group.mMaxNumUsers);
				remoteCmd.Parameters.AddWithValue("ReservedLicenses", group.mReservedLicenses);
				if (hasDepartmentPriority)
				{
					if (group.mPriority == null)
					{
						remoteCmd.Parameters.AddWithValue("Priority", DBNull.Value);
					}
					else
					{
						remoteCmd.Parameters.AddWithValue("Priority", group.mPriority);
					}
				}
				if (hasDepartmentManagedByAd)
				{
					// A null value, which comes from a local database without the column, is
					// written as false.
					if (group.mManagedByAD == null)
					{
						remoteCmd.Parameters.AddWithValue("ManagedByAD", false);
					}
					else
					{
						remoteCmd.Parameters.AddWithValue("ManagedByAD", group.mManagedByAD.Value);
					}
				}
				if (hasDepartmentSubspecialty)
				{
					if (group.mSubspecialty == null)
					{
						remoteCmd.Parameters.AddWithValue("Subspecialty", DBNull.Value);
					}
					else
					{
						remoteCmd.Parameters.AddWithValue("Subspecialty", group.mSubspecialty);
					}
				}
				if (hasDepartmentRole)
				{
					if (group.mRole == null)
					{
						remoteCmd.Parameters.AddWithValue("Role", DBNull.Value);
					}
					else
					{
						remoteCmd.Parameters.AddWithValue("Role", group.mRole);
					}
				}
				if (hasDepartmentLocation)
				{
					if (group.mLocation == null)
					{
						remoteCmd.Parameters.AddWithValue("Location", DBNull.Value);
					}
					else
					{
						remoteCmd.Parameters.AddWithValue("Location", group.mLocation);
					}
				}

				remoteCmd.ExecuteNonQuery();
			}

		}

		/// <summary>
		/// Updates a remote department to match the local one. Every parameter named in the
		/// statement is bound either by Test or directly, so the SET list and the bindings must
		/// stay in step. A local null optional value is bound as NULL without a Test. It is written
		/// only when another field differs.
		/// </summary>
		private void UpdateGroup(SqlConnection db, UserGroup localGroup, UserGroup remoteGroup)
		{
			if (!configuration.copyGroups)
			{
				return;
			}

			mTestInfo = "Group " + localGroup.mDepartment + ": ";

			bool hasDepartmentPriority = HasDepartmentPriority(db);
			bool hasDepartmentManagedByAd = HasDepartmentManagedByAd(db);
			bool hasDepartmentSubspecialty = HasDepartmentSubspecialty(db);
			bool hasDepartmentRole = HasDepartmentRole(db);
			bool hasDepartmentLocation = HasDepartmentLocation(db);

			string cmdText = "UPDATE Department     SET Description = @Description, MaxNumUsers = @MaxNumUsers, ReservedLicenses = @ReservedLicenses ";
			if (hasDepartmentPriority)
			{
				cmdText += ", Priority = @Priority ";
			}
			// ManagedByAD is left untouched when the local database has no such column.
			if (hasDepartmentManagedByAd && localGroup.mManagedByAD != null)
			{
				cmdText += ", ManagedByAD = @ManagedByAD ";
			}
			if (hasDepartmentSubspecialty)
			{
				cmdText += ", Subspecialty = @Subspecialty ";
			}
			if (hasDepartmentRole)
			{
				cmdText += ", Role = @Role ";
			}
			if (hasDepartmentLocation)
			{
				cmdText += ", Location = @Location ";
			}
			cmdText += "    WHERE Department = @Department ";

			using (SqlCommand remoteCmd = new SqlCommand(cmdText, db))
			{
				mTestResult = false;
				remoteCmd.CommandType = CommandType.Text;
				Test("Department", localGroup.mDepartment, remoteGroup.mDepartment, remoteCmd);
				Test("Description", localGroup.mDescription, remoteGroup.mDescription, remoteCmd);
				Test("MaxNumUsers", localGroup.mMaxNumUsers, remoteGroup.mMaxNumUsers, remoteCmd);
				Test("ReservedLicenses", localGroup.mReservedLicenses, remoteGroup.mReservedLicenses, remoteCmd);
				if (hasDepartmentPriority)
				{
					if (localGroup.mPriority == null)
					{
						remoteCmd.Parameters.AddWithValue("Priority", DBNull.Value);
					}
					else
					{
						// A remote NULL priority is compared as 0. A local 0 against a remote NULL
						// therefore counts as equal.
						Test("Priority", localGroup.mPriority.Value, remoteGroup.mPriority.HasValue ? remoteGroup.mPriority.Value : 0, remoteCmd);
					}
				}
				if (hasDepartmentManagedByAd && localGroup.mManagedByAD != null)
				{
					Test("ManagedByAD", localGroup.mManagedByAD.Value, remoteGroup.mManagedByAD.Value, remoteCmd);
				}
				if (hasDepartmentSubspecialty)
				{
					if (localGroup.mSubspecialty == null)
					{
						remoteCmd.Parameters.AddWithValue("Subspecialty", DBNull.Value);
					}
					else
					{
						Test("Subspecialty", localGroup.mSubspecialty, remoteGroup.mSubspecialty, remoteCmd);
					}
				}
				if (hasDepartmentRole)
				{
					if (localGroup.mRole == null)
					{
						remoteCmd.Parameters.AddWithValue("Role", DBNull.Value);
					}
					else
					{
						Test("Role", localGroup.mRole, remoteGroup.mRole, remoteCmd);
					}
				}
				if (hasDepartmentLocation)
				{
					if (localGroup.mLocation == null)
					{
						remoteCmd.Parameters.AddWithValue("Location", DBNull.Value);
					}
					else
					{
						Test("Location", localGroup.mLocation, remoteGroup.mLocation, remoteCmd);
					}
				}

				if (!configuration.dryrun & mTestResult)
				{
					remoteCmd.ExecuteNonQuery();
				}
				mChanged |= mTestResult;
			}
		}

		/// <summary>
		/// Creates a remote user from a local one and then its description, host rows and group
		/// memberships. The wrong-input counter starts at 0 and the insertion time is now. The new
		/// user id is read back by login because the later inserts need it.
		/// </summary>
		private void InsertUser(SqlConnection db, User user, Dictionary<int, HashSet<string>> userDepartments, bool syncSignatureFields)
		{
			if (!configuration.copyUserEntries)
			{
				return;
			}

			// The user is not created at all when its "?" hash can't be stored by a remote server
			// older than 7.1.16. Later steps treat it like any other missing user.
			if (user.mADUserType != 2
			 && user.mPassword.StartsWith("?")
			 && mLocalVersion.HasValue && mLocalVersion.Value >= 7001016
			 && mRemoteVersion.HasValue && mRemoteVersion.Value < 7001016)
			{
				WriteLine("WARNING: Cannot add user " + user.mLogin + ": Remote backend uses an incompatible password hash format (older than 7.1.16).");
				return;
			}

			WriteLine("Adding user '" + user.mLogin + "'.");

			mChanged = true;

			if (configuration.dryrun)
			{
				return;
			}

			using (SqlCommand cmd = new SqlCommand("insert into UserEntries (UserName, Login, Password, PasswordLifeTime, PasswordExpiry, Insertion, Account, LifeTime, Rights, WrongInputCounter, Description, LevelNo, ReservedViewer, ReservedBasic, ReservedExpert, Reserved3D, AutoLogoffTime, ADUserType, ADUserTemplateRef) select @UserName, @Login, @Password, @PasswordLifeTime, @PasswordExpiry, @Insertion, @Account, @LifeTime, @Rights, @WrongInputCounter, @Description, @LevelNo, @ReservedViewer, @ReservedBasic, @ReservedExpert, @Reserved3D, @AutoLogoffTime, @ADUserType, (select UserID from UserEntries where Login=@ADUserTemplateLogin)", db))
			{
				cmd.CommandType = CommandType.Text;
				cmd.Parameters.AddWithValue("UserName", user.mUserName);
				cmd.Parameters.AddWithValue("Login", user.mLogin);
				cmd.Parameters.AddWithValue("Password", user.mPassword);
				cmd.Parameters.AddWithValue("PasswordLifeTime", user.mPasswordLifeTime);
				cmd.Parameters.AddWithValue("PasswordExpiry", user.mPasswordExpiry);
				cmd.Parameters.AddWithValue("Insertion", DateTime.Now);
				cmd.Parameters.AddWithValue("Account", user.mAccount);
				cmd.Parameters.AddWithValue("LifeTime", user.mLifeTime);
				cmd.Parameters.AddWithValue("Rights", user.mRights);
				cmd.Parameters.AddWithValue("WrongInputCounter", 0);
				cmd.Parameters.AddWithValue("Description", user.mDescription);
				cmd.Parameters.AddWithValue("LevelNo", user.mLevelNo);
				cmd.Parameters.AddWithValue("ReservedViewer", user.mReservedViewer);
				cmd.Parameters.AddWithValue("ReservedBasic", user.mReservedBasic);
				cmd.Parameters.AddWithValue("ReservedExpert", user.mReservedExpert);
				cmd.Parameters.AddWithValue("Reserved3D", user.mReserved3D);
				cmd.Parameters.AddWithValue("AutoLogoffTime", user.mAutoLogoffTime);
				cmd.Parameters.AddWithValue("ADUserType", user.mADUserType);
				cmd.Parameters.AddWithValue("ADUserTemplateLogin", user.mADUserTemplateLogin);

				cmd.ExecuteNonQuery();
			}

			// The template reference and the description row both depend on this lookup. If the
			// insert left no row, the sync stops.
			int userID = 0;

			using (SqlCommand cmd = new SqlCommand("select UserID from UserEntries where Login=@Login", db))
			{
				cmd.CommandType = CommandType.Text;
				cmd.Parameters.AddWithValue("Login", user.mLogin);

				SqlDataReader reader = cmd.ExecuteReader();

				if (!reader.Read())
				{
					throw new ApplicationException("Newly inserted user " + user.mLogin + " not found.");
				}

				userID = reader.GetInt32(0);
				reader.Close();
			}

			using (SqlCommand cmd = new SqlCommand("insert into UserDescription (UserID, Title, Institute, Street1, Street2, Zip, Town, Country, Phone, Fax, Email" + (syncSignatureFields ? ", Signature, SignatureFunction" : "") + ") values (@UserID, @Title, @Institute, @Street1, @Street2, @Zip, @Town, @Country, @Phone, @Fax, @Email" + (syncSignatureFields ? ", @Signature, @SignatureFunction" : "") + ")", db))
			{
				cmd.CommandType = CommandType.Text;
				cmd.Parameters.AddWithValue("UserID", userID);
				cmd.Parameters.AddWithValue("Title", user.mTitle);
				cmd.Parameters.AddWithValue("Institute", user.mInstitute);
				cmd.Parameters.AddWithValue("Street1", user.mStreet1);
				cmd.Parameters.AddWithValue("Street2", user.mStreet2);
				cmd.Parameters.AddWithValue("Zip", user.mZip);
				cmd.Parameters.AddWithValue("Town", user.mTown);
				cmd.Parameters.AddWithValue("Country", user.mCountry);
				cmd.Parameters.AddWithValue("Phone", user.mPhone);
				cmd.Parameters.AddWithValue("Fax", user.mFax);
				cmd.Parameters.AddWithValue("Email", user.mEmail);
				if (syncSignatureFields)
				{
					cmd.Parameters.AddWithValue("Signature", user.mSignature);
					cmd.Parameters.AddWithValue("SignatureFunction", user.mSignatureFunction);
				}

				cmd.ExecuteNonQuery();
			}

			string[] localHosts = user.mHosts.Split(',');
			// A new user has no hosts yet, so every local host is added.
			string[] remoteHosts = new string[0];
			UpdateRemoteUserHosts(user.mLogin, userID, localHosts, remoteHosts, db);

			if (!configuration.copyGroups)
			{
				return;
			}

			string[] groups = user.mGroups.Split(',');
			SetRemoteUserGroupReference(user.mLogin, userID, groups, userDepartments, db);
		}

		/// <summary>
		/// Makes the remote host list equal to the local one using set differences. For example,
		/// local "a,b," and remote "b,c," become {a,b} and {b,c}, so a is added and c is removed.
		/// </summary>
		private void UpdateRemoteUserHosts(string remoteLogin, int remoteID, string[] local, string[] remote, SqlConnection db)
		{
			// As both local and remote hosts may contain invalid/duplicate entries, we sanitize first:
			var localhs = new HashSet<string>(local);
			localhs.Remove(null);
			localhs.Remove("");

			var remoteHs = new HashSet<string>(remote);
			remoteHs.Remove(null);
			remoteHs.Remove("");

			// Add missing ones to remote:
			var toAdd = new HashSet<string>(localhs);
			toAdd.ExceptWith(remoteHs);
			var insertCmdText = "INSERT INTO UserHosts(UserID, Host) VALUES(@UserID, @Host);";
			foreach (var h in toAdd)
			{
				WriteLine("Adding restricted host '" + h + "' for User '" + remoteLogin + "'.");
				mChanged = true;
				using (SqlCommand cmd = new SqlCommand(insertCmdText, db))
				{
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("UserID", remoteID);
					cmd.Parameters.AddWithValue("Host", h);
					if (!configuration.dryrun)
					{
						cmd.ExecuteNonQuery();
					}
				}
			}

			// Remove outdated ones from remote:
			var toRemove = new HashSet<string>(remoteHs);
			toRemove.ExceptWith(localhs);
			var deleteCmdText = "Delete From UserHosts where UserID = @UserID and Host = @Host;";
			foreach (var h in toRemove)
			{
				WriteLine("Remove restricted host '" + h + "' for User '" + remoteLogin + "'.");
				mChanged = true;
				using (SqlCommand cmd = new SqlCommand(deleteCmdText, db))
				{
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("UserID", remoteID);
					cmd.Parameters.AddWithValue("Host", h);
					if (!configuration.dryrun)
					{
						cmd.ExecuteNonQuery();
					}
				}
			}
		}

		/// <summary>
		/// Adds each listed department the user is not yet in. The department id is looked up by
		/// name on the target database at insert time. A newly inserted user has no entry in
		/// userDepartments, so every group is added.
		/// </summary>
		private void SetRemoteUserGroupReference(string remoteLogin, int remoteID, string[] groups, Dictionary<int, HashSet<string>> userDepartments, SqlConnection db)
		{
			string group = string.Empty;

			for (int i = 0; i < groups.Length; ++i)
			{
				group = groups[i];

				if (string.IsNullOrEmpty(group)) continue;

				if (userDepartments.ContainsKey(remoteID) && userDepartments[remoteID].Contains(group))
				{
					continue;
				}

				WriteLine("Set user reference of User '" + remoteLogin + "' with Group '" + group + "'.");
				mChanged = true;
				using (SqlCommand cmd = new SqlCommand(
					"DECLARE @DepID int " +
					"SET @DepID = (SELECT Department.DepartmentID FROM Department WHERE Department.Department = @Department) " +
					"INSERT INTO UserDept (UserID, DepartmentID) VALUES (@UserID, @DepID) ", db))
				{
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("UserID", remoteID);
					cmd.Parameters.AddWithValue("Department", group);
					if (!configuration.dryrun)
					{
						cmd.ExecuteNonQuery();
					}
				}
			}
		}

		/// <summary>
		/// Syncs departments in three phases. It first renames remote groups whose names differ
		/// from a local one only by case, then inserts or updates each local group, and finally
		/// mirrors department permissions when both databases have a DeptAssignment table.
		/// </summary>
		private void PushUserGroups(string server)
		{
			if (!configuration.copyGroups)
			{
				return;
			}

			if (mLocalGroups == null)
			{
				mLocalGroups = GetAllGroups(mLocalDB);
			}

			//Compare results with remote Database

			Dictionary<string, UserGroup> remoteGroups = GetAllGroups(mRemoteDB);

			// Upper-cased keys find case-only renames. Each side needs names that are unique
			// ignoring case, or ToDictionary throws.
			var localGroupsUpperCaseDict = mLocalGroups.ToDictionary(e => e.Key.ToUpperInvariant(), e => e.Value);
			var remoteGroupsUpperCaseDict = remoteGroups.ToDictionary(e => e.Key.ToUpperInvariant(), e => e.Value);
			foreach (var localGroupCase in localGroupsUpperCaseDict)
			{
				// Local "Radiology" against remote "RADIOLOGY" renames the remote row by its id.
				// The local name is then added to remoteGroups, so the next loop updates the group
				// instead of inserting a second one.
				if(remoteGroupsUpperCaseDict.ContainsKey(localGroupCase.Key)
				&& localGroupCase.Value.mDepartment != remoteGroupsUpperCaseDict[localGroupCase.Key].mDepartment)
				{
					WriteLine("Updating name of remote group " + remoteGroupsUpperCaseDict[localGroupCase.Key].mDepartment + " to " + localGroupCase.Value.mDepartment + ".");
					remoteGroups.Add(localGroupCase.Value.mDepartment, localGroupCase.Value);
					remoteGroupsUpperCaseDict[localGroupCase.Key].mDepartment = localGroupCase.Value.mDepartment;
					mChanged = true;
					if (!configuration.dryrun)
					{
						using (SqlCommand cmd = new SqlCommand("UPDATE Department Set  Department = @Department where DepartmentID = @DepartmentID", mRemoteDB))
						{
							cmd.CommandType = CommandType.Text;
							cmd.Parameters.Add("Department", SqlDbType.NVarChar).Value = localGroupCase.Value.mDepartment;
							cmd.Parameters.Add("DepartmentID", SqlDbType.Int).Value = remoteGroupsUpperCaseDict[localGroupCase.Key].mDepartmentID;
							cmd.ExecuteNonQuery();
						}
					}
				}
			}

			foreach (var localGroup in mLocalGroups)
			{
				UserGroup local = localGroup.Value;

				//Standard groups don't need to be moved to the remote server
				if (local.mDepartment.ToLower() == "standard" || local.mDepartment.ToLower() == "no access")
				{
					continue;
				}

				UserGroup remote;
				if (remoteGroups.TryGetValue(local.mDepartment, out remote))
				{
					UpdateGroup(mRemoteWriteDB, local, remote);
				}
				else
				{
					InsertGroup(mRemoteWriteDB, local);
				}
			}

			// Add permissions
			if (HasDeptAssignmentTable(mLocalDB) && HasDeptAssignmentTable(mRemoteDB))
			{
				var localPermissions = this.GetDeptAssignments(mLocalDB);
				var remotePermissions = this.GetDeptAssignments(mRemoteDB);

				// Groups are read again after the inserts above, so departments just created
				// remotely have ids. In dry-run mode they don't exist, and their permissions are
				// skipped.
				var localDepartments = GetAllGroups(mLocalDB).ToDictionary(e => e.Value.mDepartmentID, e => e.Value);
				var remoteDepartments = GetAllGroups(mRemoteDB);

				// Add permissions in one direction;
				localPermissions.ToList().ForEach(localDeptAssignment =>
				{
					if (!localDepartments.ContainsKey(localDeptAssignment.DepartmentID))
					{
						return;
					}
					var departmentName = localDepartments[localDeptAssignment.DepartmentID].mDepartment;
					if (!remoteDepartments.ContainsKey(departmentName))
					{
						return;
					}
					var remoteDepartmentId = remoteDepartments[departmentName].mDepartmentID;
					// Remote permissions are matched by function id and the remote id of the
					// department with the same name, because department ids differ between
					// databases.
					var remoteDeptAssigmnent = remotePermissions.Where(remoteDeptAssignment =>
					   remoteDeptAssignment.FunktionId == localDeptAssignment.FunktionId &&
					   remoteDeptAssignment.DepartmentID == remoteDepartmentId).FirstOrDefault();
					if (remoteDeptAssigmnent == null)
					{
						WriteLine("Adding permission \"" + localDeptAssignment.Description + "\" for department " + departmentName + ".");
						mChanged = true;
						this.InsertDeptAssignment(mRemoteDB, localDeptAssignment.FunktionId, remoteDepartmentId, localDeptAssignment.Flags);
					}
					else
					{
						if (localDeptAssignment.Flags != remoteDeptAssigmnent.Flags)
						{
							WriteLine($"Updating flag for permission \"{localDeptAssignment.Description}\" for department {departmentName}: {remoteDeptAssigmnent.Flags} -> {localDeptAssignment.Flags}.");
							mChanged = true;
							this.UpdateDeptAssignment(mRemoteDB, localDeptAssignment.FunktionId, remoteDepartmentId, localDeptAssignment.Flags);
						}
					}
					return;
				});


				// And delete in the other
				localPermissions = this.GetDeptAssignments(mLocalDB);
				remotePermissions = this.GetDeptAssignments(mRemoteDB);

				var localLocalDepartments = GetAllGroups(mLocalDB);
				var remoteRemoteDepartments = GetAllGroups(mRemoteDB).ToDictionary(e => e.Value.mDepartmentID, e => e.Value);

				foreach (var remoteDeptAssignment in remotePermissions)
				{
					if (!remoteRemoteDepartments.ContainsKey(remoteDeptAssignment.DepartmentID))
					{
						continue;
					}

					var departmentName = remoteRemoteDepartments[remoteDeptAssignment.DepartmentID].mDepartment;
					if (!localLocalDepartments.ContainsKey(departmentName))
					{
						continue;
					}

					var localDepartmentId = localLocalDepartments[departmentName].mDepartmentID;


					var localDeptAssigmnentsCount = localPermissions.Where(localDeptAssigment =>
					   localDeptAssigment.FunktionId == remoteDeptAssignment.FunktionId &&
					   localDeptAssigment.DepartmentID == localDepartmentId).Count();
					if (localDeptAssigmnentsCount == 0)
					{
						WriteLine("Delete permission \"" + remoteDeptAssignment.Description + "\" for department " + departmentName + ".");
						mChanged = true;
						this.DeleteDeptAssignment(mRemoteDB, remoteDeptAssignment.FunktionId, remoteDeptAssignment.DepartmentID);
					}
				}

			}
		}

		/// <summary>
		/// Inserts one permission row. The dryrun check lives here, so callers log and set mChanged
		/// themselves.
		/// </summary>
		private void InsertDeptAssignment(SqlConnection db, int functionId, int departmentId, int flags)
		{
			if (db is null)
			{
				throw new ArgumentNullException(nameof(db));
			}

			if (!this.configuration.dryrun)
			{
				using (SqlCommand cmd = new SqlCommand("insert into DeptAssignment (DepartmentID, FunktionId, Flags) values (@departmentId, @funktionId, @flags)", db))
				{
					cmd.Parameters.AddWithValue("departmentId", departmentId);
					cmd.Parameters.AddWithValue("funktionId", functionId);
					cmd.Parameters.AddWithValue("flags", flags);
					cmd.ExecuteNonQuery();
				}
			}
		}

		private void UpdateDeptAssignment(SqlConnection db, int functionId, int departmentId, int flags)
		{
			if (db is null)
			{
				throw new ArgumentNullException(nameof(db));
			}

			if (!this.configuration.dryrun)
			{
				using (SqlCommand cmd = new SqlCommand("update DeptAssignment set Flags = @flags where DepartmentID = @departmentId and FunktionId = @funktionId", db))
				{
					cmd.Parameters.AddWithValue("departmentId", departmentId);
					cmd.Parameters.AddWithValue("funktionId", functionId);
					cmd.Parameters.AddWithValue("flags", flags);
					cmd.ExecuteNonQuery();
				}
			}
		}

		private void DeleteDeptAssignment(SqlConnection db, int functionId, int departmentId)
		{
			if (db is null)
			{
				throw new ArgumentNullException(nameof(db));
			}

			if (!this.configuration.dryrun)
			{
				using (SqlCommand cmd = new SqlCommand("delete from DeptAssignment where DepartmentID = @departmentId and FunktionId = @funktionId", db))
				{
					cmd.Parameters.AddWithValue("departmentId", departmentId);
					cmd.Parameters.AddWithValue("funktionId", functionId);
					cmd.ExecuteNonQuery();
				}
			}
		}

		private int? GetVisagePacsVersion(SqlConnection db)
		{
			using (var cmd = new SqlCommand("select [Value] from [DICOMWebConfig] where [Domain] = 'Common' and [Name] = 'Version'", db))
			{
				var result = cmd.ExecuteScalar();
				if (result == null || result == DBNull.Value) return null;

				var elems = result.ToString().Split('.', StringSplitOptions.RemoveEmptyEntries);
				if (elems.Length != 4) return null;
				if (!int.TryParse(elems[0], out var major)) return null;
				if (!int.TryParse(elems[1], out var minor)) return null;
				if (!int.TryParse(elems[2], out var build)) return null;

				return major * 1000000 + minor * 1000 + build;
			}
		}

		/// <summary>
		/// Pushes all local users to the remote server, then handles users that exist only
		/// remotely. Remote users are matched by lower-cased login, and each match is removed from
		/// remoteUsers. Whatever is left in remoteUsers after both passes exists only on the remote
		/// server.
		/// </summary>
		private void PushUserEntries(string server)
		{
			if (!configuration.copyUserEntries)
			{
				return;
			}

			var hasSignatureLocal = HasUserDescriptionSignatureFields(mLocalDB);
			var hasSignatureRemote = HasUserDescriptionSignatureFields(mRemoteDB);
			// Signature fields are synced only when both databases have them.
			var hasSignature = hasSignatureLocal && hasSignatureRemote;

			if (mLocalUsers == null)
			{
				mLocalUsers = GetUserEntries(mLocalDB);
			}

			Dictionary<string, User> remoteUsers = GetUserEntries(mRemoteDB);
			Dictionary<int, HashSet<string>> remoteUserDepartments = GetUserDepartments(mRemoteDB);

			HashSet<int> localIdsWithoutDescription = GetIdsWhereDescriptionIsMissing(mLocalDB);
			HashSet<int> remoteIdsWithoutDescription = GetIdsWhereDescriptionIsMissing(mRemoteDB);

			// Users with ADUserType 1 are pushed in a first pass. The ADUserTemplateRef subquery
			// of users in the second pass can then find any user pushed in the first.
			foreach (var localUser in mLocalUsers)
			{
				User local = localUser.Value;
				User remote = null;

				if (local.mADUserType == 1)
				{
					if (remoteUsers.TryGetValue(local.mLogin.ToLower(), out remote))
					{
						UpdateUser(mRemoteWriteDB, local, remote, remoteUserDepartments, localIdsWithoutDescription, remoteIdsWithoutDescription, hasSignature);
						remoteUsers.Remove(local.mLogin.ToLower());
					}
					else
					{
						InsertUser(mRemoteWriteDB, local, remoteUserDepartments, hasSignature);
					}
				}
			}

			foreach (var localUser in mLocalUsers)
			{
				User local = localUser.Value;
				User remote = null;

				if (local.mADUserType != 1)
				{
					if (remoteUsers.TryGetValue(local.mLogin.ToLower(), out remote))
					{
						UpdateUser(mRemoteWriteDB, local, remote, remoteUserDepartments, localIdsWithoutDescription, remoteIdsWithoutDescription, hasSignature);
						remoteUsers.Remove(local.mLogin.ToLower());
					}
					else
					{
						InsertUser(mRemoteWriteDB, local, remoteUserDepartments, hasSignature);
					}
				}
			}

			// With noDelete, remote-only users are kept, but a level that was renamed to another
			// number is moved. With mapping {1→2}, a remote user on level 1 is set to level 2.
			if (configuration.noDelete)
			{
				foreach (var remoteUser in remoteUsers)
				{
					User remote = remoteUser.Value;
					if (mUserLevelMapping.ContainsKey(remote.mLevelNo))
					{
						var newLevelNo = mUserLevelMapping[remote.mLevelNo];
						string line = string.Format("Changing user level of remote user {0} from {1} to {2}.", remote.mLogin, remote.mLevelNo, newLevelNo);
						WriteLine(line);
						mChanged = true;
						if (!configuration.dryrun)
						{
							using (SqlCommand cmd = new SqlCommand("update UserEntries set LevelNo=@LevelNo where UserID=@UserID", mRemoteWriteDB))
							{
								cmd.CommandType = CommandType.Text;
								cmd.Parameters.AddWithValue("UserID", remote.mUserID);
								cmd.Parameters.AddWithValue("LevelNo", newLevelNo);
								cmd.ExecuteNonQuery();
							}
						}
					}
				}
			}
			else
			{
				foreach (var remoteUser in remoteUsers)
				{
					User remote = remoteUser.Value;

					WriteLine("Deleting remote user " + remote.mLogin + " (" + remote.mUserName + ")");
					mChanged = true;

					if (!configuration.dryrun)
					{
						// Deletion goes through the ua_DeleteUser stored procedure on the remote
						// server, keyed by the remote user id.
						using (SqlCommand cmd = new SqlCommand("ua_DeleteUser", mRemoteWriteDB))
						{
							cmd.CommandType = CommandType.StoredProcedure;
							cmd.Parameters.AddWithValue("UserID", remote.mUserID);
							cmd.ExecuteNonQuery();
						}
					}
				}
			}
		}

		/// <summary>
		/// Syncs AD-group-to-template-user mappings. It first checks that every mapping on each
		/// side points at a known AD domain, and that each domain used locally exists remotely with
		/// the same name and LDAP server; a failed check logs and stops this step. Domain keys and
		/// user ids differ between databases, so mappings are compared as (server, domain, group,
		/// login) tuples and translated back to remote keys for writing.
		/// </summary>
		private void PushAdUserTemplateMapping()
		{
			if (!configuration.syncAdMapping)
			{
				return;
			}

			var localDomainMapping = ADDomain.ReadFromDatabase(this.mLocalDB);
			var remoteDomainMapping = ADDomain.ReadFromDatabase(this.mRemoteDB);

			var localTemplateMapping = ADUserTemplateMapping.ReadFromDatabase(this.mLocalDB);
			var remoteTemplateMapping = ADUserTemplateMapping.ReadFromDatabase(this.mRemoteDB);

			var domainKeysLocal = localDomainMapping.Select(ad => ad.ADDomainKey).Distinct().ToHashSet();
			var templateKeyLocal = localTemplateMapping.Select(adm => adm.ADDomainKey).Distinct().ToHashSet();
			if (!templateKeyLocal.IsSubsetOf(domainKeysLocal))
			{
				WriteLine("The local database is inconsistent. There are AD template user mappings, that refer to a non-existing AD Domain! Keys are:");
				WriteLine(string.Join(",", templateKeyLocal.Except(domainKeysLocal).ToList()));
				return;
			}

			var domainKeysRemote = remoteDomainMapping.Select(ad => ad.ADDomainKey).Distinct().ToHashSet();
			var templateKeyRemote = remoteTemplateMapping.Select(adm => adm.ADDomainKey).Distinct().ToHashSet();
			if (!templateKeyRemote.IsSubsetOf(domainKeysRemote))
			{
				WriteLine("The remote database is inconsistent. There are AD template user mappings, that refer to a non-existing AD Domain! Keys are:");
				WriteLine(string.Join(",", templateKeyRemote.Except(domainKeysRemote).ToList()));
				return;
			}

			var localKeyToName = localDomainMapping.ToDictionary(e => e.ADDomainKey, e => (e.DomainName, e.LDAPServer));
			var remoteKeyToName = remoteDomainMapping.ToDictionary(e => e.ADDomainKey, e => (e.DomainName, e.LDAPServer));
			var remoteNameToKey = remoteDomainMapping.ToDictionary(e => (e.DomainName, e.LDAPServer), e => e.ADDomainKey);

			// Compares domains by (name, LDAP server), not by key. Any local domain without a
			// remote counterpart stops the mapping sync.
			var missingLocalDomainOnRemote = templateKeyLocal.Select(key => localKeyToName[key]).Distinct().ToHashSet().Except(remoteNameToKey.Keys.ToHashSet()).ToHashSet();
			if (missingLocalDomainOnRemote.Count > 0)
			{
				WriteLine("The remote system is missing the following connection to AD Domains:");
				missingLocalDomainOnRemote.ToList().ForEach(e => WriteLine("Domain " + e.DomainName + " on Server " + e.LDAPServer));
				return;
			}

			// Keyed by user id so mapping rows can be turned into logins. Users dropped as
			// duplicate logins by GetUserEntries are not in these maps.
			var localUser = GetUserEntries(this.mLocalDB).ToDictionary(e => e.Value.mUserID, e => e.Value);
			var remoteUser = GetUserEntries(this.mRemoteDB).ToDictionary(e => e.Value.mUserID, e => e.Value);
			var remoteUserLoginNameToId = remoteUser.ToDictionary(e => e.Value.mLogin, e => e.Value.mUserID);

			// Priority per mapping tuple, looked up when adding and when comparing priorities.
			var localPriorities = localTemplateMapping.Select(e => (localKeyToName[e.ADDomainKey], e.ADGroup, localUser[e.UserId].mLogin, e.Priority)).Select(e => new { ServerName = e.Item1.LDAPServer, DomainName = e.Item1.DomainName, ADGroup = e.ADGroup, UserName = e.mLogin, Priority = e.Priority }).ToDictionary(e => (e.ServerName, e.DomainName, e.ADGroup, e.UserName), e => e.Priority);
			var remotePriorities = remoteTemplateMapping.Select(e => (remoteKeyToName[e.ADDomainKey], e.ADGroup, remoteUser[e.UserId].mLogin, e.Priority)).Select(e => new { ServerName = e.Item1.LDAPServer, DomainName = e.Item1.DomainName, ADGroup = e.ADGroup, UserName = e.mLogin, Priority = e.Priority }).ToDictionary(e => (e.ServerName, e.DomainName, e.ADGroup, e.UserName), e => e.Priority);

			// Equality of the tuples here is decided by TemplateUserTupleComparer, so Except and
			// Intersect below follow that comparer.
			var localEntries = localTemplateMapping.Select(e => (localKeyToName[e.ADDomainKey], e.ADGroup, localUser[e.UserId].mLogin)).Select(e => (ServerName: e.Item1.LDAPServer, DomainName: e.Item1.DomainName, ADGroup: e.ADGroup, UserName: e.mLogin)).ToHashSet<(string ServerName, string DomainName, string ADGroup, string UserName)>(new TemplateUserTupleComparer());
			var remoteEntries = remoteTemplateMapping.Select(e => (remoteKeyToName[e.ADDomainKey], e.ADGroup, remoteUser[e.UserId].mLogin)).Select(e => (ServerName: e.Item1.LDAPServer, DomainName: e.Item1.DomainName, ADGroup: e.ADGroup, UserName: e.mLogin)).ToHashSet<(string ServerName, string DomainName, string ADGroup, string UserName)>(new TemplateUserTupleComparer());



			// Mappings present only locally are inserted. The template user's remote id is found
			// by login, so the user must already exist remotely, which PushUserEntries runs
			// earlier to ensure.
			localEntries.Except(remoteEntries).ToList().ForEach(e =>
			{
				WriteLine("Adding mapping for for template user " + e.UserName + " for AD group " + e.ADGroup + " in domain " + e.DomainName + " on server " + e.ServerName + " to user " + e.UserName + ".");
				mChanged = true;
				if (!this.configuration.dryrun)
				{
					using (SqlCommand cmd = new SqlCommand("insert into ADUserTemplateMapping (ADGroup, UserID, Priority, ADDomainKey) values (@adGroup, @userID, @priority, @adDomainKey)", mRemoteDB))
					{
						cmd.CommandType = CommandType.Text;
						cmd.Parameters.Add("@adGroup", SqlDbType.NVarChar).Value = e.ADGroup;
						cmd.Parameters.Add("@userID", SqlDbType.Int).Value = remoteUserLoginNameToId[e.UserName];
						cmd.Parameters.Add("@priority", SqlDbType.Int).Value = localPriorities[e];
						cmd.Parameters.Add("@adDomainKey", SqlDbType.Int).Value = remoteNameToKey[(e.DomainName, e.ServerName)];
						cmd.ExecuteNonQuery();
					}
				}
			});

			// Mappings on both sides keep their remote row, and only the priority is rewritten
			// when it differs.
			localEntries.Intersect(remoteEntries).Where(e => localPriorities[e] != remotePriorities[e]).ToList().ForEach(e =>
			{
				WriteLine($"Updating priority for AD template user mapping for group {e.ADGroup} in domain {e.DomainName} on server {e.ServerName} from {remotePriorities[e]} to {localPriorities[e]}.");
				mChanged = true;
				if (!this.configuration.dryrun)
				{
					using (SqlCommand cmd = new SqlCommand("update ADUserTemplateMapping set [Priority] = @priority where ADGroup = @adGroup and UserId = @userId and ADDomainKey = @adDomainKey", mRemoteDB))
					{
						cmd.CommandType = CommandType.Text;
						cmd.Parameters.Add("@adGroup", SqlDbType.NVarChar).Value = e.ADGroup;
						cmd.Parameters.Add("@userID", SqlDbType.Int).Value = remoteUserLoginNameToId[e.UserName];
						cmd.Parameters.Add("@priority", SqlDbType.Int).Value = localPriorities[e];
						cmd.Parameters.Add("@adDomainKey", SqlDbType.Int).Value = remoteNameToKey[(e.DomainName, e.ServerName)];
						cmd.ExecuteNonQuery();
					}
				}
			});

			// Mappings present only remotely are deleted using the remote user id and domain key.
			remoteEntries.Except(localEntries).ToList().ForEach(e =>
			{
				WriteLine("Deleting mapping for template user " + e.UserName + " for group " + e.ADGroup + " in domain " + e.DomainName + " on server " + e.ServerName + ".");
				mChanged = true;
				if (!this.configuration.dryrun)
				{
					using (SqlCommand cmd = new SqlCommand("delete from ADUserTemplateMapping where ADGroup = @adGroup and ADDomainKey = @adDomainKey and UserID = @userId", mRemoteDB))
					{
						cmd.CommandType = CommandType.Text;
						cmd.Parameters.Add("@userId", SqlDbType.Int).Value = remoteUserLoginNameToId[e.UserName];
						cmd.Parameters.Add("@adGroup", SqlDbType.NVarChar).Value = e.ADGroup;
						cmd.Parameters.Add("@adDomainKey", SqlDbType.Int).Value = remoteNameToKey[(e.DomainName, e.ServerName)];
						cmd.ExecuteNonQuery();
					}
				}
			});
		}

		/// <summary>
		/// Syncs AD-group-to-department mappings with the same checks and tuple comparison as
		/// PushAdUserTemplateMapping, identifying each mapping by (server, domain, group,
		/// department name). Departments are resolved to remote ids by name. It runs after
		/// PushUserGroups, so departments inserted there can be mapped.
		/// </summary>
		private void PushAdDepartmentMapping()
		{
			if (!configuration.syncAdMapping)
			{
				return;
			}

			var localDomainMapping = ADDomain.ReadFromDatabase(this.mLocalDB);
			var remoteDomainMapping = ADDomain.ReadFromDatabase(this.mRemoteDB);

			var localDepartmentMapping = ADDepartmentMapping.ReadFromDatabase(this.mLocalDB);
			var remoteDepartmentMapping = ADDepartmentMapping.ReadFromDatabase(this.mRemoteDB);

			var domainKeysLocal = localDomainMapping.Select(ad => ad.ADDomainKey).Distinct().ToHashSet();
			var departmentMappingKeyLocal = localDepartmentMapping.Select(adm => adm.ADDomainKey).Distinct().ToHashSet();
			if (!departmentMappingKeyLocal.IsSubsetOf(domainKeysLocal))
			{
				WriteLine("The local database is inconsistent. There are group department mappings, that refer to a non-existing AD Domain! Keys are:");
				WriteLine(string.Join(",", departmentMappingKeyLocal.Except(domainKeysLocal).ToList()));
				return;
			}

			var domainKeysRemote = remoteDomainMapping.Select(ad => ad.ADDomainKey).Distinct().ToHashSet();
			var departmentMappingKeyRemote = remoteDepartmentMapping.Select(adm => adm.ADDomainKey).Distinct().ToHashSet();
			if (!departmentMappingKeyRemote.IsSubsetOf(domainKeysRemote))
			{
				WriteLine("The remote database is inconsistent. There are group department mappings, that refer to a non-existing AD Domain! Keys are:");
				WriteLine(string.Join(",", departmentMappingKeyRemote.Except(domainKeysRemote).ToList()));
				return;
			}

			var localKeyToName = localDomainMapping.ToDictionary(e => e.ADDomainKey, e => (e.DomainName, e.LDAPServer));
			var remoteKeyToName = remoteDomainMapping.ToDictionary(e => e.ADDomainKey, e => (e.DomainName, e.LDAPServer));
			var remoteNameToKey = remoteDomainMapping.ToDictionary(e => (e.DomainName, e.LDAPServer), e => e.ADDomainKey);

			var missingLocalDomainOnRemote = departmentMappingKeyLocal.Select(key => localKeyToName[key]).Distinct().ToHashSet().Except(remoteNameToKey.Keys.ToHashSet()).ToHashSet();
			if (missingLocalDomainOnRemote.Count > 0)
			{
				WriteLine("The remote system is missing the following connection to AD Domains:");
				missingLocalDomainOnRemote.ToList().ForEach(e => WriteLine("Domain " + e.DomainName + " on Server " + e.LDAPServer));
				return;
			}

			// Department ids differ between databases, so mapping rows are turned into department
			// names here.
			var localDepartments = GetAllGroups(this.mLocalDB).ToDictionary(e => e.Value.mDepartmentID, e => e.Value);
			var remoteDepartments = GetAllGroups(this.mRemoteDB).ToDictionary(e => e.Value.mDepartmentID, e => e.Value);
			var remoteDepartmentNameToId = remoteDepartments.ToDictionary(e => e.Value.mDepartment, e => e.Value.mDepartmentID);

			var localEntries = localDepartmentMapping.Select(e => (localKeyToName[e.ADDomainKey], e.ADGroup, localDepartments[e.DepartmentID].mDepartment)).Select(e => (ServerName: e.Item1.LDAPServer, DomainName: e.Item1.DomainName, ADGroup: e.ADGroup, DepartmentName: e.mDepartment)).ToHashSet<(string ServerName, string DomainName, string ADGroup, string DepartmentName)>(new DepartmentTupleComparer());
			var remoteEntries = remoteDepartmentMapping.Select(e => (remoteKeyToName[e.ADDomainKey], e.ADGroup, remoteDepartments[e.DepartmentID].mDepartment)).Select(e => (ServerName: e.Item1.LDAPServer, DomainName: e.Item1.DomainName, ADGroup: e.ADGroup, DepartmentName: e.mDepartment)).ToHashSet<(string ServerName, string DomainName, string ADGroup, string DepartmentName)>(new DepartmentTupleComparer());

			// Only additions and deletions are needed, because a department mapping carries no
			// value besides its key tuple.
			localEntries.Except(remoteEntries).ToList().ForEach(e =>
			{
				WriteLine("Adding mapping for group " + e.ADGroup + " in domain " + e.DomainName + " on server " + e.ServerName + " to " + e.DepartmentName + ".");
				mChanged = true;
				if (!this.configuration.dryrun)
				{
					using (SqlCommand cmd = new SqlCommand("insert into ADDepartmentMapping (ADGroup, ADDomainKey, DepartmentID) values (@adGroup, @adDomainKey, @departmentId)", mRemoteDB))
					{
						cmd.CommandType = CommandType.Text;
						cmd.Parameters.Add("@departmentId", SqlDbType.Int).Value = remoteDepartmentNameToId[e.DepartmentName];
						cmd.Parameters.Add("@adGroup", SqlDbType.NVarChar).Value = e.ADGroup;
						cmd.Parameters.Add("@adDomainKey", SqlDbType.Int).Value = remoteNameToKey[(e.DomainName, e.ServerName)];
						cmd.ExecuteNonQuery();
					}
				}
			});

			remoteEntries.Except(localEntries).ToList().ForEach(e =>
			{
				WriteLine("Deleting mapping for group " + e.ADGroup + " in domain " + e.DomainName + " on server " + e.ServerName + ".");
				mChanged = true;
				if (!this.configuration.dryrun)
				{
					using (SqlCommand cmd = new SqlCommand("delete from ADDepartmentMapping where ADGroup = @adGroup and ADDomainKey = @adDomainKey and DepartmentID = @departmentId", mRemoteDB))
					{
						cmd.CommandType = CommandType.Text;
						cmd.Parameters.Add("@departmentId", SqlDbType.Int).Value = remoteDepartmentNameToId[e.DepartmentName];
						cmd.Parameters.Add("@adGroup", SqlDbType.NVarChar).Value = e.ADGroup;
						cmd.Parameters.Add("@adDomainKey", SqlDbType.Int).Value = remoteNameToKey[(e.DomainName, e.ServerName)];
						cmd.ExecuteNonQuery();
					}
				}
			});
		}
	}
}
