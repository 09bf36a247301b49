/*
 * Reads the meetings, labels and related rows of one open connection into lists in a single call
 * to LoadFrom, all through ReadHelper.Read. The schema is probed first: a Guid column on Meeting
 * decides whether Guid and [Timestamp] are appended to the Meeting and Tag queries, and the
 * presence of the TagOffline table decides whether offline assignments are read at all. Each row
 * object keeps the connection it came from. StudKeysToUIDs is filled last, and only for studies
 * that carry a tag assignment.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using ElvaLor.PACS.Tools.MeetingsAndLabels.Database;

namespace ElvaLor.PACS.Tools.MeetingsAndLabels.Model
{
    /// <summary>
    /// The labels (tags) and meetings of one database, with the users, departments and studies
    /// they refer to.
    /// </summary>
    public class MeetingsAndLabelData
    {
        public List<ShortUser> Users { get; set; }
        public List<ShortDepartment> Departments { get; set; }
        public List<Meeting> Meetings { get; set; }
        public List<Tag> Tags { get; set; }
        public List<TagAssignment> TagAssignments { get; set; }
        public List<TagOffline> OfflineTagAssignments { get; set; }
        public List<UserShare> UserShares { get; set; }
        /// <summary>Key and UID of the studies that the tag assignments name.</summary>
        public Dictionary<int, string> StudKeysToUIDs { get; set; }
        /// <summary>The database keeps GUIDs and timestamps on meetings and tags.</summary>
        public bool IsPost7_1_14 { get; private set; }
        /// <summary>The database has the table of offline tag assignments.</summary>
        public bool IsPost7_1_14d { get; private set; }

        /// <summary>
        /// Each query is read to the end and its reader closed before the next one starts, so the
        /// connection never holds two open readers.
        /// </summary>
        public static MeetingsAndLabelData LoadFrom(SqlConnection db, string serverName)
        {
            var data = new MeetingsAndLabelData();
            // The probe returns one row when the column exists and none otherwise. The lambda's
            // value is unused; only the count matters.
            data.IsPost7_1_14 = ReadHelper.Read(db, "select COLUMN_NAME from INFORMATION_SCHEMA.columns where TABLE_NAME = 'Meeting' and COLUMN_NAME = 'Guid'", r => true).Count > 0;
            data.IsPost7_1_14d = ReadHelper.HasTagOfflineTable(db);
            // These columns are appended after the fixed ones, so Guid and Timestamp sit at
            // indexes 8 and 9 in the Meeting query and at 4 and 5 in the Tag query. The readers
            // touch those indexes only when the flag is set.
            string guidColumns = data.IsPost7_1_14 ? ", Guid, [Timestamp]" : "";
            data.Users = ReadHelper.Read(db, "select UserID, Login from UserEntries", r => new ShortUser { UserID = r.GetInt32(0), Login = r.GetString(1) });
            data.Departments = ReadHelper.Read(db, "select DepartmentID, Department from Department", r => new ShortDepartment { DepartmentID = r.GetInt32(0), Department = r.GetString(1) });
            // Recurrence and ReccurenceEndDate may be null. StartDate, Duration and Color are read
            // without a null check, so a NULL in those columns throws.
            data.Meetings = ReadHelper.Read(db, "select MeetingKey, BaseTagName, BaseTagUserID, StartDate, Duration, Recurrence, ReccurenceEndDate, Color" + guidColumns + " from Meeting",
                r => new Meeting(db, r.GetInt32(0), r.GetString(1), NullableInt(r, 2), r.GetDateTime(3), r.GetInt32(4), r.IsDBNull(5) ? null : r.GetString(5),
                    r.IsDBNull(6) ? (DateTime?)null : r.GetDateTime(6), r.GetInt32(7), data.IsPost7_1_14 ? NullableGuid(r, 8) : null, data.IsPost7_1_14 ? NullableDateTime(r, 9) : null));
            data.Tags = ReadHelper.Read(db, "select TagKey, TagName, UserID, MeetingKey" + guidColumns + " from Tag",
                r => new Tag(db, r.GetInt32(0), r.GetString(1), NullableInt(r, 2), NullableInt(r, 3), data.IsPost7_1_14 ? NullableGuid(r, 4) : null, data.IsPost7_1_14 ? NullableDateTime(r, 5) : null));
            data.TagAssignments = ReadHelper.Read(db, "select StudyKey, TagKey, Creator, CreationDate from TagAssignment",
                r => new TagAssignment(db, r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetDateTime(3)));
            // Without the table this is an empty list rather than null, so callers can iterate it
            // either way.
            data.OfflineTagAssignments = !data.IsPost7_1_14d ? new List<TagOffline>() : ReadHelper.Read(db, "select StudyInstanceUID, TagKey, Creator, CreationDate from TagOffline",
                r => new TagOffline(db, r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetDateTime(3)));
            // KeyType and Type arrive as strings, and only their first character is kept, such as
            // 'M' for a meeting share.
            data.UserShares = ReadHelper.Read(db, "select KeyType, [Key], Type, ID from UserShare",
                r => new UserShare(db, r.GetString(0)[0], r.GetInt32(1), r.GetString(2)[0], r.GetInt32(3)));
            data.StudKeysToUIDs = new Dictionary<int, string>();
            // The join limits this to tagged studies. The indexer below keeps one entry per
            // StudyKey, where Add would throw on a repeat.
            foreach (var study in ReadHelper.Read(db, "select distinct S.StudyKey, S.StudyInstanceUID from Study S join TagAssignment A on A.StudyKey = S.StudyKey",
                r => new KeyValuePair<int, string>(r.GetInt32(0), r.GetString(1))))
            {
                data.StudKeysToUIDs[study.Key] = study.Value;
            }
            return data;
        }

        /// <summary>
        /// These three turn DBNull into null; the bare Get calls used elsewhere in LoadFrom throw
        /// on DBNull instead.
        /// </summary>
        static int? NullableInt(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? (int?)null : r.GetInt32(i);
        }

        static Guid? NullableGuid(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? (Guid?)null : (Guid)r[i];
        }

        static DateTime? NullableDateTime(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? (DateTime?)null : r.GetDateTime(i);
        }
    }
}
