/*
 * Copies meetings, tags, tag assignments, offline assignments and shares into a target database,
 * one insert per element. The two AddTo overloads return new Meeting and Tag objects that carry
 * the key each row got in the target, or in a dry run the source key. The other three methods
 * insert elements exactly as given, have no dry-run option and return nothing. Two version flags
 * decide whether Guid and Timestamp columns are written and where their values come from.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.MeetingsAndLabels.Database
{
    /// <summary>
    /// Inserts labels, meetings and what refers to them into a database. The meetings and tags
    /// added are given back with the keys they got there (in a dry run, with the keys they had).
    /// </summary>
    public static class AddHelper
    {
        /// <summary>
        /// A hard replace keeps the meetings' keys. A remote that keeps GUIDs gets the local GUID
        /// and timestamp, or new ones when the local database has none.
        /// </summary>
        public static List<Meeting> AddTo(IEnumerable<Meeting> meetings, SqlConnection db, string server, bool localPost7_1_14, bool remotePost7_1_14, bool hardReplace, bool dryrun)
        {
            var toAdd = meetings.ToList();
            Console.WriteLine("Adding " + toAdd.Count + " meetings on " + server + ".");
            var added = new List<Meeting>();
            foreach (Meeting m in toAdd)
            {
                // Example: if the remote has the columns but the local does not, a new GUID and
                // the current time are used. If both have them, the local values are copied. If
                // the remote lacks them, both values are null and the columns are left out of the
                // insert.
                Guid? guid = remotePost7_1_14 ? (localPost7_1_14 ? m.Guid : Guid.NewGuid()) : null;
                DateTime? timestamp = remotePost7_1_14 ? (localPost7_1_14 ? m.Timestamp : DateTime.Now) : null;
                // In a dry run the key stays the source key and no SQL is sent.
                int key = m.Key;
                if (!dryrun)
                {
                    string columns = (hardReplace ? "MeetingKey, " : "") + "BaseTagName, BaseTagUserID, StartDate, Duration, Recurrence, ReccurenceEndDate, Color" + (remotePost7_1_14 ? ", Guid, [Timestamp]" : "");
                    string values = (hardReplace ? "@MeetingKey, " : "") + "@BaseTagName, @BaseTagUserID, @StartDate, @Duration, @Recurrence, @ReccurenceEndDate, @Color" + (remotePost7_1_14 ? ", @Guid, @Timestamp" : "");
                    // The trailing select returns the identity just generated, which becomes the
                    // new key.
                    string insert = "insert into Meeting (" + columns + ") values (" + values + "); select cast(SCOPE_IDENTITY() as int)";
                    if (hardReplace)
                    {
                        // Example: with m.Key 42, IDENTITY_INSERT lets 42 be written into
                        // MeetingKey. The select then returns cast(@MeetingKey as int), which is
                        // 42, since no identity is generated. It is turned off again in the same
                        // batch.
                        insert = "set identity_insert Meeting on; " + insert.Replace("SCOPE_IDENTITY()", "@MeetingKey") + "; set identity_insert Meeting off";
                    }
                    // All ten name/value pairs are passed whatever the flags are, but the text
                    // names only those present in the column list. The [0] takes the single row of
                    // the trailing select.
                    key = ReadHelper.Read(db, insert, r => r.GetInt32(0),
                        ("MeetingKey", m.Key), ("BaseTagName", m.BaseTagName), ("BaseTagUserID", m.BaseTagUserID), ("StartDate", m.StartDate), ("Duration", m.Duration),
                        ("Recurrence", m.Recurrence), ("ReccurenceEndDate", m.ReccurenceEndDate), ("Color", m.Color), ("Guid", guid), ("Timestamp", timestamp))[0];
                }
                // The returned meeting is bound to the target connection and carries the target
                // key together with the GUID and timestamp actually used.
                added.Add(new Meeting(db, key, m.BaseTagName, m.BaseTagUserID, m.StartDate, m.Duration, m.Recurrence, m.ReccurenceEndDate, m.Color, guid, timestamp));
            }
            return added;
        }

        public static List<Tag> AddTo(IEnumerable<Tag> tags, SqlConnection db, string server, bool localPost7_1_14, bool remotePost7_1_14, bool dryrun)
        {
            var toAdd = tags.ToList();
            Console.WriteLine("Adding " + toAdd.Count + " tags on " + server + ".");
            var added = new List<Tag>();
            foreach (Tag t in toAdd)
            {
                Guid? guid = remotePost7_1_14 ? (localPost7_1_14 ? t.Guid : Guid.NewGuid()) : null;
                DateTime? timestamp = remotePost7_1_14 ? (localPost7_1_14 ? t.Timestamp : DateTime.Now) : null;
                int key = t.Key;
                if (!dryrun)
                {
                    // Tags have no hard-replace path, so outside a dry run the key always comes
                    // from SCOPE_IDENTITY. MeetingKey is written unchanged; it is not translated
                    // here.
                    key = ReadHelper.Read(db, "insert into Tag (TagName, UserID, MeetingKey" + (remotePost7_1_14 ? ", Guid, [Timestamp]" : "") +
                        ") values (@TagName, @UserID, @MeetingKey" + (remotePost7_1_14 ? ", @Guid, @Timestamp" : "") + "); select cast(SCOPE_IDENTITY() as int)", r => r.GetInt32(0),
                        ("TagName", t.TagName), ("UserID", t.UserID), ("MeetingKey", t.MeetingKey), ("Guid", guid), ("Timestamp", timestamp))[0];
                }
                added.Add(new Tag(db, key, t.TagName, t.UserID, t.MeetingKey, guid, timestamp));
            }
            return added;
        }

        public static void AddTagAssignments(SqlConnection db, List<TagAssignment> tagAssignments)
        {
            // Each assignment is inserted as given and no key is read back.
            foreach (TagAssignment a in tagAssignments)
            {
                ReadHelper.Execute(db, "insert into TagAssignment (StudyKey, TagKey, Creator, CreationDate) values (@StudyKey, @TagKey, @Creator, @CreationDate)",
                    ("StudyKey", a.StudyKey), ("TagKey", a.TagKey), ("Creator", a.Creator), ("CreationDate", a.CreationDate));
            }
        }

        public static void AddTagsOffline(SqlConnection db, List<TagOffline> tagsOffline)
        {
            foreach (TagOffline o in tagsOffline)
            {
                ReadHelper.Execute(db, "insert into TagOffline (StudyInstanceUID, TagKey, Creator, CreationDate) values (@StudyInstanceUID, @TagKey, @Creator, @CreationDate)",
                    ("StudyInstanceUID", o.StudyInstanceUID), ("TagKey", o.TagKey), ("Creator", o.Creator), ("CreationDate", o.CreationDate));
            }
        }

        public static void AddUserShares(SqlConnection db, List<UserShare> userShares)
        {
            foreach (UserShare s in userShares)
            {
                // KeyType and Type are converted with ToString before binding.
                ReadHelper.Execute(db, "insert into UserShare (KeyType, [Key], Type, ID) values (@KeyType, @Key, @Type, @ID)",
                    ("KeyType", s.KeyType.ToString()), ("Key", s.Key), ("Type", s.Type.ToString()), ("ID", s.ID));
            }
        }
    }
}
