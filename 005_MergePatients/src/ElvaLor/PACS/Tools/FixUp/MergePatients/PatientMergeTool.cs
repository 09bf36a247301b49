/*
 * Connects to DicomWebDB with Windows integrated security and runs up to three cleanup passes over
 * Patient rows, chosen by the public flags and always run in a fixed order: give patients with a
 * null PatientID a placeholder ID, merge patients that share a PatientID, then rename and merge
 * patients according to Migration.dbo.PatientMapping. All passes share the single open connection
 * mDB and log progress through WriteLine. Merges go through the stored procedure oma_mergePatient,
 * which takes a source and a target patient key. DryRun makes each pass log its merges and updates
 * without executing them, though a missing mapping table is still created. BirthDateMustMatch
 * stops a merge or update when two non-empty birth dates differ.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace ElvaLor.PACS.Tools.FixUp.MergePatients
{
	class PatientMergeTool
	{
		/// <summary>
		/// Opened once in the constructor and used by every command; each reader is closed before
		/// the next command runs on this same connection.
		/// </summary>
		private SqlConnection mDB;
		private TextWriter mLog = Console.Out;

		/// <summary>
		/// One entry per distinct OldIPID:OldPatientID pair from the mapping pass; other holds any
		/// further Patient rows with that old pair and stays null when there are none.
		/// </summary>
		private class Info
		{
			public int PatientKey;
			public string OldIPID, OldPatientID, OldPatientName, OldPatientBirthDate, OldPatientSex;
			public string NewIPID, NewPatientID, NewPatientName, NewPatientBirthDate, NewPatientSex;
			public List<ExistingPatient> other;
		}

		/// <summary>
		/// A Patient row that is a candidate to be merged into another; the birth date is a
		/// yyyyMMdd string so it compares directly with other dates.
		/// </summary>
		private class ExistingPatient
		{
			public int PatientKey;
			public string PatientName, PatientBirthDate, PatientSex;
		}

		/// <summary>
		/// These flags are read only inside run() and the passes it calls, so set them before
		/// calling it.
		/// </summary>
		public bool BirthDateMustMatch = false;
		public bool FixMissingPID = false;
		public bool MergeSamePID = false;
		public bool UseMappingTable = false;
		public bool DryRun = false;

		public PatientMergeTool(string databaseServer)
		{
			mDB = ConnectDB(databaseServer);
		}

		private SqlConnection ConnectDB(string server)
		{
			// A server of "." means the local default instance.
			SqlConnection db = new SqlConnection(string.Format("Server={0};Database=DicomWebDB;integrated security=SSPI", server));
			try
			{
				db.Open();
			}
			catch (Exception)
			{
				WriteLine("Error: Can't connect to server " + server);
				if (server != ".")
					WriteLine("Make sure administrator password is the same on all servers.");
				// Rethrown after logging so the caller sees the failure and no pass runs on an
				// unopened connection.
				throw;
			}

			return db;
		}

		private void WriteLine(string msg)
		{
			mLog.WriteLine(msg);
			// Flushing after each line keeps the log current even if a later database call throws.
			mLog.Flush();
		}

		/// <summary>
		/// When several flags are set, the passes run in this order, each finishing before the next
		/// starts.
		/// </summary>
		public void run()
		{
			if (FixMissingPID)
				UpdateMissingPatientIDs();
			if (MergeSamePID)
				MergePatientsWithSamePatientID();
			if (UseMappingTable)
				ProcessPatientMappingTable();
		}

		/// <summary>
		/// On the first run the table does not exist, so it is created empty and the process exits
		/// with code 0; the table must be filled before a rerun does any mapping. This happens even
		/// under DryRun.
		/// </summary>
		private void CreateMappingTableIfNotExists()
		{
			SqlCommand cmd, cmd2;
			cmd = new SqlCommand("select case when object_id('Migration.dbo.PatientMapping') is not null then 1 else 0 end", mDB);
			cmd.CommandType = CommandType.Text;
			if ((int)cmd.ExecuteScalar() > 0)
				return;

			WriteLine("Creating table Migration.dbo.PatientMapping...");
			cmd2 = new SqlCommand(@"create table Migration.dbo.PatientMapping (
OldIPID varchar(64),
OldPatientID varchar(64),
NewIPID varchar(64),
NewPatientID varchar(64),
NewPatientName varchar(324),
NewPatientBirthDate datetime,
NewPatientSex varchar(16),
Status varchar(50))", mDB);
			cmd2.CommandType = CommandType.Text;
			cmd2.ExecuteNonQuery();
			WriteLine("Done.");
			Environment.Exit(0);
		}

		/// <summary>
		/// Loads pending mapping rows, merges duplicate patients that carry the old ID, merges
		/// patients that already carry the new ID, then rewrites the target patient's IDs and
		/// demographics and records a Status on the mapping row.
		/// </summary>
		private void ProcessPatientMappingTable()
		{
			SqlCommand cmd;
			SqlDataReader reader;
			int num = 0;
			Info info;

			CreateMappingTableIfNotExists();

			WriteLine("Retrieving patients to be merged...");
			var patients = new Dictionary<string,Info>();
			// Only rows with a null Status are returned, so a rerun skips rows already marked.
			// Several Patient rows can match one old issuer and ID pair, and each one comes back
			// as a separate row.
			cmd = new SqlCommand(@"select PatientKey, OldIPID, OldPatientID, P.PatientName as OldPatientName,
CONVERT(varchar(50), P.PatientBirthDate, 112) as OldPatientBirthDate, P.PatientSex as OldPatientSex,
NewIPID, NewPatientID, NewPatientName, NewPatientBirthDate, NewPatientSex
from Migration.dbo.PatientMapping M join DicomWebDB.dbo.Patient P
    on M.OldIPID = P.IssuerOfPatientID and M.OldPatientID = P.PatientID
where Status is null", mDB);
			cmd.CommandType = CommandType.Text;
			reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				string key, OldIPID, OldPatientID, NewIPID, NewPatientID;
				OldIPID = reader.GetString(1);
				OldPatientID = reader.GetString(2);
				key = OldIPID + ":" + OldPatientID;
				// Counts joined rows, not distinct keys, so the logged number can be larger than
				// the number of patients processed.
				num++;

				// The first row for a key becomes the target patient, and its New values are the
				// only ones kept; later rows with the same key are only recorded as patients to
				// merge into it.
				if (patients.TryGetValue(key, out info))
				{
					if (info.other == null)
						info.other = new List<ExistingPatient>();
					ExistingPatient other = new ExistingPatient();
					other.PatientKey = reader.GetInt32(0);
					other.PatientName = (reader.IsDBNull(3)) ? null : reader.GetString(3);
					other.PatientBirthDate = (reader.IsDBNull(4)) ? null : reader.GetString(4);
					other.PatientSex = (reader.IsDBNull(5)) ? null : reader.GetString(5);
					info.other.Add(other);
				}
				else
				{
					info = new Info();
					info.PatientKey = reader.GetInt32(0);
					info.OldIPID = OldIPID;
					info.OldPatientID = OldPatientID;
					info.OldPatientName = (reader.IsDBNull(3)) ? null : reader.GetString(3);
					info.OldPatientBirthDate = (reader.IsDBNull(4)) ? null : reader.GetString(4);
					info.OldPatientSex = (reader.IsDBNull(5)) ? null : reader.GetString(5);
					info.NewIPID = reader.GetString(6);
					info.NewPatientID = reader.GetString(7);
					info.NewPatientName = (reader.IsDBNull(8)) ? null : reader.GetString(8);
					// The column may come back as datetime, as in the created table, or as a
					// string. Both are normalised to yyyyMMdd, for example "1970-05-03" becomes
					// "19700503". Any other type leaves the value null.
					Type birthDateType = reader.GetFieldType(9);
					if (reader.IsDBNull(9))
						info.NewPatientBirthDate = null;
					else if (birthDateType == typeof(DateTime))
						info.NewPatientBirthDate = reader.GetDateTime(9).ToString("yyyyMMdd");
					else if (birthDateType == typeof(string))
						info.NewPatientBirthDate = reader.GetString(9).Replace("-", "");
					info.NewPatientSex = (reader.IsDBNull(10)) ? null : reader.GetString(10);

					patients[key] = info;
				}
			}
			reader.Close();
			WriteLine("Found " + num.ToString() + " patients with an old patient ID.");

			foreach (var mapping in patients)
			{
				info = mapping.Value;
				
				// Merges the extra old-ID rows into info.PatientKey first. A false result means a
				// birth-date conflict, and that mapping is marked "DOB OLD" and left without an
				// update.
				if (!MergeExistingPatients(info))
				{
					if (!DryRun)
						SetStatus(info, "DOB OLD");
					continue; // birth dates did not match
				}
				
				// now update the patient
				var otherPersons = new List<ExistingPatient>();
				// Finds Patient rows that already hold the new issuer and ID; these are merged
				// into the renamed patient below.
				cmd = new SqlCommand(@"select PatientKey, PatientName, convert(varchar(50),PatientBirthDate,112),
PatientSex from DicomWebDB.dbo.Patient where IssuerOfPatientID = @IPID and PatientID = @PatientID", mDB);
				cmd.CommandType = CommandType.Text;
				cmd.Parameters.AddWithValue("IPID", info.NewIPID);
				cmd.Parameters.AddWithValue("PatientID", info.NewPatientID);
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					ExistingPatient other = new ExistingPatient();
					other.PatientKey = reader.GetInt32(0);
					other.PatientName = (reader.IsDBNull(1)) ? null : reader.GetString(1);
					other.PatientBirthDate = (reader.IsDBNull(2)) ? null : reader.GetString(2);
					other.PatientSex = (reader.IsDBNull(3)) ? null : reader.GetString(3);
					otherPersons.Add(other);
				}
				reader.Close();
				// see if we have a more recent version of name/birth date/sex in the file
				var pName = info.NewPatientName;
				var bDate = info.NewPatientBirthDate;
				var pSex = info.NewPatientSex;
				// we don't want to use a blank entry when we actually have something to use instead
				foreach (var other in otherPersons) 
				{
					if (!string.IsNullOrEmpty(other.PatientName))
						pName = other.PatientName;
					if (!string.IsNullOrEmpty(other.PatientBirthDate))
						bDate = other.PatientBirthDate;
					if (!string.IsNullOrEmpty(other.PatientSex))
						pSex = other.PatientSex;
				}
				// but last resort we use our existing blank entry. Needed to get the dates/sex to NULL in db
				if (string.IsNullOrEmpty(pName))
					pName = info.OldPatientName;
				if (string.IsNullOrEmpty(bDate))
					bDate = info.OldPatientBirthDate;
				if (string.IsNullOrEmpty(pSex))
					pSex = info.OldPatientSex;

				// Compares the old birth date, which MergeExistingPatients may have filled in,
				// with the chosen one. On a mismatch nothing is merged or renamed, and the row is
				// marked "DIFFERENT DOB".
				if (BirthDateMustMatch && !string.IsNullOrEmpty(info.OldPatientBirthDate) && !string.IsNullOrEmpty(bDate) && info.OldPatientBirthDate != bDate)
				{ // birth dates did not match, leave the old patient
					WriteLine(string.Format("Birth dates differ ({0} {1}), did not update patient ID {2} to {3}.", info.OldPatientBirthDate, bDate, info.OldPatientID, info.NewPatientID));
					if (!DryRun)
						SetStatus(info, "DIFFERENT DOB");
					continue;
				}

				foreach (var other in otherPersons)
				{
					// A conflicting new-ID row is only skipped here; the remaining rows are still
					// merged and the target is still updated.
					if (BirthDateMustMatch && !string.IsNullOrEmpty(other.PatientBirthDate) && !string.IsNullOrEmpty(bDate) && other.PatientBirthDate != bDate)
					{ // birth dates did not match
						WriteLine(string.Format("Birth dates differ ({0} {1}), did not merge patient {2} to {3}.", other.PatientBirthDate, bDate, other.PatientKey, info.PatientKey));
						continue;
					}
					WriteLine(string.Format("Merging patient {0} to {1}.", other.PatientKey, info.PatientKey));
					if (!DryRun)
					{
						cmd = new SqlCommand("oma_mergePatient", mDB);
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("SourcePatKey", other.PatientKey);
						cmd.Parameters.AddWithValue("TargetPatKey", info.PatientKey);
						cmd.ExecuteNonQuery();
					}
				}

				WriteLine("Updating patient " + info.OldIPID + ":" + info.OldPatientID + " to " + info.NewIPID + ":" + info.NewPatientID);
				if (!DryRun)
				{
					// Every demographic field is overwritten, and null values are sent as DBNull.
					// bDate is a yyyyMMdd string passed for a date column.
					cmd = new SqlCommand(@"update DicomWebDB.dbo.Patient set IssuerOfPatientID=@IPID, PatientID=@PatientID, PatientName=@PatientName, PatientBirthDate=@PatientBirthDate, PatientSex=@PatientSex where PatientKey=@PatientKey", mDB);
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("IPID", info.NewIPID);
					cmd.Parameters.AddWithValue("PatientID", info.NewPatientID);
					cmd.Parameters.AddWithValue("PatientName", (object)pName ?? DBNull.Value);
					cmd.Parameters.AddWithValue("PatientBirthDate", (object)bDate ?? DBNull.Value);
					cmd.Parameters.AddWithValue("PatientSex", (object)pSex ?? DBNull.Value);
					cmd.Parameters.AddWithValue("PatientKey", info.PatientKey);
					cmd.ExecuteNonQuery();

					// Status is written only outside DryRun, so a dry run leaves the rows pending
					// for the next run.
					SetStatus(info, "UPDATED");
				}
			}
		}

		/// <summary>
		/// Matches all four ID columns, so every mapping row with this old and new pair gets the
		/// status.
		/// </summary>
		private void SetStatus(Info info, string status)
		{
			var cmd = new SqlCommand(
				@"update Migration.dbo.PatientMapping set Status=@Status
where OldIPID=@OldIPID and OldPatientID=@OldPatientID and NewIPID=@NewIPID and NewPatientID=@NewPatientID", mDB);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("Status", status);
			cmd.Parameters.AddWithValue("OldIPID", info.OldIPID);
			cmd.Parameters.AddWithValue("OldPatientID", info.OldPatientID);
			cmd.Parameters.AddWithValue("NewIPID", info.NewIPID);
			cmd.Parameters.AddWithValue("NewPatientID", info.NewPatientID);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Fills empty old demographics from the duplicates in list order, then merges each
		/// duplicate into info.PatientKey. It returns false at the first birth-date conflict, and
		/// duplicates earlier in the list stay merged. It returns true when there are no
		/// duplicates.
		/// </summary>
		private bool MergeExistingPatients(Info info)
		{
			SqlCommand cmd;

			if (info.other == null)
				return true;

			foreach (var other in info.other)
			{
				if (string.IsNullOrEmpty(info.OldPatientName))
					info.OldPatientName = other.PatientName;
				if (string.IsNullOrEmpty(info.OldPatientBirthDate))
					info.OldPatientBirthDate = other.PatientBirthDate;
				if (string.IsNullOrEmpty(info.OldPatientSex))
					info.OldPatientSex = other.PatientSex;
				if (BirthDateMustMatch && !string.IsNullOrEmpty(other.PatientBirthDate) && !string.IsNullOrEmpty(info.OldPatientBirthDate) && info.OldPatientBirthDate != other.PatientBirthDate)
				{ // birth dates did not match
					WriteLine(string.Format("Birth dates differ ({0} {1}), did not merge patient {2} to {3}.", other.PatientBirthDate, info.OldPatientBirthDate, other.PatientKey, info.PatientKey));
					return false;
				}
				else
				{ // merge patient
					WriteLine(string.Format("Merging patients with old patient ID: {0} -> {1}", other.PatientKey, info.PatientKey));
					if (!DryRun)
					{
						cmd = new SqlCommand("oma_mergePatient", mDB);
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("SourcePatKey", other.PatientKey);
						cmd.Parameters.AddWithValue("TargetPatKey", info.PatientKey);
						cmd.ExecuteNonQuery();
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Each patient gets the placeholder "NULL.&lt;key&gt;"; for example, key 42 becomes
		/// "NULL.42", which is unique because PatientKey is.
		/// </summary>
		private void UpdateMissingPatientIDs()
		{
			WriteLine("Looking for patients with missing patient ID...");

			string cmdText;
			SqlCommand cmd;

			// All keys are read and the reader is closed before any update runs on the shared
			// connection.
			var patientKeys = new List<int>();
			cmdText = "select PatientKey from Patient where PatientID is null";
			cmd = new SqlCommand(cmdText, mDB);
			cmd.CommandType = CommandType.Text;
			var reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				var patientKey = (int)reader[0];
				patientKeys.Add(patientKey);
			}
			reader.Close();
			var num = patientKeys.Count;
			WriteLine(string.Format("Found {0} patient(s) with missing patient ID.", num));

			foreach (var patientKey in patientKeys)
			{
				var newPatientId = string.Format("NULL.{0}", patientKey);
				WriteLine(string.Format("Patient with key {0} -> patient ID {1}.", patientKey, newPatientId));
				if (!DryRun)
				{
					cmdText = "update Patient set PatientID=@PatientID where PatientKey=@PatientKey";
					cmd = new SqlCommand(cmdText, mDB);
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("PatientID", newPatientId);
					cmd.Parameters.AddWithValue("PatientKey", patientKey);
					cmd.ExecuteNonQuery();
				}
			}

			WriteLine("");
		}

		/// <summary>
		/// Groups by PatientID alone, ignoring IssuerOfPatientID. It picks the best demographics
		/// across each group, merges the group into its first kept patient, and updates that
		/// patient inside one transaction.
		/// </summary>
		private void MergePatientsWithSamePatientID()
		{
			WriteLine("Looking for patients same patient ID...");

			string cmdText;
			SqlCommand cmd;

			var duplicatePatientIds = new List<string>();
			// count(PatientID) ignores nulls; the IsDBNull check below also drops a null group.
			cmdText = "select PatientID from Patient group by PatientID having count(PatientID)>1";
			cmd = new SqlCommand(cmdText, mDB);
			cmd.CommandType = CommandType.Text;
			var reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				if (!reader.IsDBNull(0))
				{
					duplicatePatientIds.Add(reader[0].ToString());
				}
			}
			reader.Close();
			var num = duplicatePatientIds.Count;
			WriteLine(string.Format("Found {0} patient(s) with duplicate patient ID.", num));

			foreach (var patientId in duplicatePatientIds)
			{
				var newPatientName = string.Empty;
				string newPatientBirthDate = null, newPatientSex = null;
				long bestNameTs = 0, bestBirthDateTs = 0, bestSexTs = 0;
				// Insertion becomes the latest insertion time among the kept rows, and never
				// earlier than this starting value.
				var recentDate = new DateTime(1980, 1, 1);
				var patientKeys = new List<int>();

				// The inner join with Study leaves out patients that have no studies, so those
				// patients are never merged.
				cmdText =
@"select P.PatientKey, PatientName, CONVERT(varchar(50), PatientBirthDate, 112), PatientSex, P.Insertion, max(StudyDate) as MaxStudyDate, count(1) as NumStudies
from Patient P join Study S on P.PatientKey=S.PatientKey
where PatientID=@PatientID
group by P.PatientKey, PatientName, PatientBirthDate, PatientSex, P.Insertion";
				cmd = new SqlCommand(cmdText, mDB);
				cmd.CommandType = CommandType.Text;
				cmd.Parameters.AddWithValue("PatientID", patientId);
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					var patientKey = (int)reader[0];
					var patientName = reader.IsDBNull(1) ? string.Empty : reader[1].ToString();
					var patientBirthDate = reader.IsDBNull(2) ? null : reader[2].ToString();
					var patientSex = reader.IsDBNull(3) ? null : reader[3].ToString();
					var insertTime = (DateTime)reader[4];
					var mostRecentStudy = reader.IsDBNull(5) ? 0 : (int)reader[5];
					var numStudies = reader.IsDBNull(6) ? 0 : (int)reader[6];

					// Compares with the birth date chosen from earlier rows; a conflicting row is
					// dropped from the merge entirely.
					if (BirthDateMustMatch && !string.IsNullOrEmpty(newPatientBirthDate) && !string.IsNullOrEmpty(patientBirthDate)
						&& newPatientBirthDate != patientBirthDate)
					{
						WriteLine(string.Format("Birth dates differ ({0}<>{1}), skipping patient {2} with patient ID {3}.", patientBirthDate, newPatientBirthDate, patientKey, patientId));
						continue;
					}

					patientKeys.Add(patientKey);

					if (insertTime > recentDate)
						recentDate = insertTime;

					// Score: the study count dominates and the latest study date breaks ties. For
					// example, 3 studies with the latest 20150601 scores 320150601, which beats 2
					// studies with the latest 20201231 at 220201231.
					var nameTs = (long)numStudies * 100000000 + mostRecentStudy;
					// Resetting the best score lets a name with "^" components replace a chosen
					// name without them, whatever this row scores.
					if (newPatientName.Length > 0 && !newPatientName.Contains("^") && patientName.Contains("^"))
					{
						bestNameTs = 0; // we insert over names with no component delimiters
					}
					// Once the chosen name has "^", a name without "^" can no longer replace it.
					if (newPatientName.Contains("^") && !patientName.Contains("^"))
					{
						patientName = string.Empty; // not as good as our choice, so we blank this one out.
					}
					if (!string.IsNullOrEmpty(patientName) && nameTs > bestNameTs)
					{
						newPatientName = patientName;
						bestNameTs = nameTs;
					}
					// Birth date and sex are picked separately, each from the highest-scoring row
					// that has a value for it.
					if (!string.IsNullOrEmpty(patientBirthDate) && nameTs > bestBirthDateTs)
					{
						newPatientBirthDate = patientBirthDate;
						bestBirthDateTs = nameTs;
					}
					if (!string.IsNullOrEmpty(patientSex) && nameTs > bestSexTs)
					{
						newPatientSex = patientSex;
						bestSexTs = nameTs;
					}
				}
				reader.Close();

				// No rows to merge, either because every row was skipped or because none had
				// studies.
				if (patientKeys.Count == 0)
					continue;

				var tran = mDB.BeginTransaction(IsolationLevel.ReadCommitted);
				// The first kept key is the target. The query has no ORDER BY, so which patient
				// that is depends on row order.
				for (int i = 1; i < patientKeys.Count; i++)
				{
					WriteLine(string.Format("Merging patient {0} -> {1}.", patientKeys[i], patientKeys[0]));
					if (!DryRun)
					{
						cmdText = "oma_mergePatient";
						cmd = new SqlCommand(cmdText, mDB, tran);
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("SourcePatKey", patientKeys[i]);
						cmd.Parameters.AddWithValue("TargetPatKey", patientKeys[0]);
						cmd.ExecuteNonQuery();
					}
				}

				WriteLine(string.Format("Updating patient {0}.", patientKeys[0]));
				if (!DryRun)
				{
					// A field is set only when a non-empty value was found, so a field with no
					// value anywhere keeps the target's current value.
					cmdText = "update DicomWebDB.dbo.Patient set Insertion=@Insertion";
					if (!string.IsNullOrEmpty(newPatientName))
						cmdText += ",PatientName=@PatientName";
					if (!string.IsNullOrEmpty(newPatientBirthDate))
						cmdText += ",PatientBirthDate=@PatientBirthDate";
					if (!string.IsNullOrEmpty(newPatientSex))
						cmdText += ",PatientSex=@PatientSex";
					cmdText += " where PatientKey=@PatientKey";
					cmd = new SqlCommand(cmdText, mDB, tran);
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("Insertion", recentDate);
					if (!string.IsNullOrEmpty(newPatientName))
						cmd.Parameters.AddWithValue("PatientName", newPatientName);
					if (!string.IsNullOrEmpty(newPatientBirthDate))
						cmd.Parameters.AddWithValue("PatientBirthDate", newPatientBirthDate);
					if (!string.IsNullOrEmpty(newPatientSex))
						cmd.Parameters.AddWithValue("PatientSex", newPatientSex);
					cmd.Parameters.AddWithValue("PatientKey", patientKeys[0]);
					cmd.ExecuteNonQuery();
				}

				tran.Commit();
			}

			WriteLine("");
		}
	}
}
