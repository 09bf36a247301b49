/*
 * Deletes meeting and label rows from one connection, one ReadHelper.Execute command per
 * statement. The per-item RemoveFrom overloads delete in dependency order, clearing every row that
 * names a meeting or tag before that meeting or tag. Only the meeting and tag overloads honour
 * dryrun; with it they print the count and return their input without touching the database. The
 * RemoveAll methods each clear a whole category with one statement and find meeting tags through
 * Tag.MeetingKey, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.MeetingsAndLabels.Database
{
    /// <summary>
    /// Deletes labels, meetings and what refers to them from a database; the RemoveFrom methods
    /// for meetings and tags give back what they removed.
    /// </summary>
    public static class RemoveHelper
    {
        /// <summary>
        /// The tags of a removed meeting stay, without their meeting; the meeting's shares go.
        /// </summary>
        public static List<Meeting> RemoveFrom(IEnumerable<Meeting> meetings, SqlConnection db, string server, bool dryrun)
        {
            // The input is materialized once, so the printed count, the deletes and the returned
            // list see the same items and a lazy query is not run twice.
            var toRemove = meetings.ToList();
            Console.WriteLine("Removing " + toRemove.Count + " meetings from " + server + ".");
            if (!dryrun)
            {
                foreach (Meeting m in toRemove)
                {
                    // Tags are detached and shares deleted first, so no Tag or UserShare row still
                    // names the key when the meeting row goes.
                    ReadHelper.Execute(db, "update Tag set MeetingKey = null where MeetingKey = @Key", ("Key", m.Key));
                    ReadHelper.Execute(db, "delete from UserShare where KeyType = 'M' and [Key] = @Key", ("Key", m.Key));
                    ReadHelper.Execute(db, "delete from Meeting where MeetingKey = @Key", ("Key", m.Key));
                }
            }
            return toRemove;
        }

        /// <summary>A removed tag takes its assignments, offline assignments and shares with it.</summary>
        public static List<Tag> RemoveFrom(IEnumerable<Tag> tags, SqlConnection db, bool dryrun)
        {
            var toRemove = tags.ToList();
            Console.WriteLine("Removing " + toRemove.Count + " tags.");
            if (!dryrun)
            {
                // The table is probed once per call. Without it the TagOffline delete is skipped,
                // since that delete would fail on the missing table.
                bool hasTagOffline = ReadHelper.HasTagOfflineTable(db);
                foreach (Tag t in toRemove)
                {
                    ReadHelper.Execute(db, "delete from TagAssignment where TagKey = @Key", ("Key", t.Key));
                    if (hasTagOffline)
                    {
                        ReadHelper.Execute(db, "delete from TagOffline where TagKey = @Key", ("Key", t.Key));
                    }
                    ReadHelper.Execute(db, "delete from UserShare where KeyType = 'T' and [Key] = @Key", ("Key", t.Key));
                    ReadHelper.Execute(db, "delete from Tag where TagKey = @Key", ("Key", t.Key));
                }
            }
            return toRemove;
        }

        public static void RemoveFrom(List<TagAssignment> tagAssignments, SqlConnection db)
        {
            foreach (TagAssignment a in tagAssignments)
            {
                ReadHelper.Execute(db, "delete from TagAssignment where StudyKey = @StudyKey and TagKey = @TagKey", ("StudyKey", a.StudyKey), ("TagKey", a.TagKey));
            }
        }

        public static void RemoveFrom(List<TagOffline> tagsOffline, SqlConnection db)
        {
            foreach (TagOffline o in tagsOffline)
            {
                ReadHelper.Execute(db, "delete from TagOffline where StudyInstanceUID = @StudyInstanceUID and TagKey = @TagKey", ("StudyInstanceUID", o.StudyInstanceUID), ("TagKey", o.TagKey));
            }
        }

        public static void RemoveFrom(List<UserShare> userShares, SqlConnection db)
        {
            foreach (UserShare s in userShares)
            {
                // The char fields are sent as one-letter strings, matching how they are read. All
                // four columns must match, so only that one share is removed.
                ReadHelper.Execute(db, "delete from UserShare where KeyType = @KeyType and [Key] = @Key and Type = @Type and ID = @ID",
                    ("KeyType", s.KeyType.ToString()), ("Key", s.Key), ("Type", s.Type.ToString()), ("ID", s.ID));
            }
        }

        /// <summary>
        /// The next three select meeting tags through Tag.MeetingKey and find nothing once
        /// RemoveAllTagsOfMeetings has run, so they belong before it, with RemoveAllMeetings last.
        /// This one does not check for the TagOffline table, unlike the tag overload of RemoveFrom.
        /// </summary>
        public static void RemoveAllOfflineTagAssignmentsOfMeetings(SqlConnection db)
        {
            ReadHelper.Execute(db, "delete from TagOffline where TagKey in (select TagKey from Tag where MeetingKey is not null)");
        }

        public static void RemoveAllTagAssignmentsOfMeetings(SqlConnection db)
        {
            ReadHelper.Execute(db, "delete from TagAssignment where TagKey in (select TagKey from Tag where MeetingKey is not null)");
        }

        public static void RemoveAllUserSharesOfMeetings(SqlConnection db)
        {
            // Covers the shares of every meeting and of every tag attached to a meeting; shares of
            // tags without a meeting stay.
            ReadHelper.Execute(db, "delete from UserShare where KeyType = 'M' or (KeyType = 'T' and [Key] in (select TagKey from Tag where MeetingKey is not null))");
        }

        public static void RemoveAllTagsOfMeetings(SqlConnection db)
        {
            ReadHelper.Execute(db, "delete from Tag where MeetingKey is not null");
        }

        public static void RemoveAllMeetings(SqlConnection db)
        {
            ReadHelper.Execute(db, "delete from Meeting");
        }
    }
}
