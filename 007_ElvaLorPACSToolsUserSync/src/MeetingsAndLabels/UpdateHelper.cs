/*
 * Writes meetings and tags back to one connection, matching rows by Guid rather than by the key
 * the object carries, and overwrites every other column, including Timestamp. With dryrun the
 * methods only print the count. The two creator methods take (row, new creator) pairs and run each
 * update on the row's OriginDatabase, so a list may span several connections, each of which must
 * still be open.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.MeetingsAndLabels.Database
{
    /// <summary>
    /// Updates meetings and tags matched by GUID, and the creators of assignments through the
    /// connection each was read from.
    /// </summary>
    public static class UpdateHelper
    {
        public static void UpdateIn(IEnumerable<Meeting> meetings, SqlConnection db, string server, bool dryrun)
        {
            var toUpdate = meetings.ToList();
            Console.WriteLine("Updating " + toUpdate.Count + " meetings on " + server + ".");
            if (dryrun)
            {
                return;
            }
            foreach (Meeting m in toUpdate)
            {
                // A meeting with a null Guid, as read from a database before 7.1.14, sends NULL
                // here; Guid = NULL matches no row, so nothing changes for it. Other null fields
                // are written as SQL NULL.
                ReadHelper.Execute(db, "update Meeting set BaseTagName = @BaseTagName, BaseTagUserID = @BaseTagUserID, StartDate = @StartDate, Duration = @Duration, " +
                    "Recurrence = @Recurrence, ReccurenceEndDate = @ReccurenceEndDate, Color = @Color, [Timestamp] = @Timestamp where Guid = @Guid",
                    ("BaseTagName", m.BaseTagName), ("BaseTagUserID", m.BaseTagUserID), ("StartDate", m.StartDate), ("Duration", m.Duration), ("Recurrence", m.Recurrence),
                    ("ReccurenceEndDate", m.ReccurenceEndDate), ("Color", m.Color), ("Timestamp", m.Timestamp), ("Guid", m.Guid));
            }
        }

        public static void UpdateIn(IEnumerable<Tag> tags, SqlConnection db, string server, bool dryrun)
        {
            var toUpdate = tags.ToList();
            Console.WriteLine("Updating " + toUpdate.Count + " tags on " + server + ".");
            if (dryrun)
            {
                return;
            }
            foreach (Tag t in toUpdate)
            {
                // Rows are matched by Guid, as for meetings. MeetingKey is written unchanged, so
                // it has to name a meeting of this database.
                ReadHelper.Execute(db, "update Tag set TagName = @TagName, UserID = @UserID, MeetingKey = @MeetingKey, [Timestamp] = @Timestamp where Guid = @Guid",
                    ("TagName", t.TagName), ("UserID", t.UserID), ("MeetingKey", t.MeetingKey), ("Timestamp", t.Timestamp), ("Guid", t.Guid));
            }
        }

        public static void UpdateCreatorOfTagAssignments(List<(TagAssignment, int)> tagAssignments)
        {
            foreach (var (a, creator) in tagAssignments)
            {
                // Rows are matched by the StudyKey and TagKey pair, and Creator is the only column
                // changed.
                ReadHelper.Execute(a.OriginDatabase, "update TagAssignment set Creator = @Creator where StudyKey = @StudyKey and TagKey = @TagKey",
                    ("Creator", creator), ("StudyKey", a.StudyKey), ("TagKey", a.TagKey));
            }
        }

        public static void UpdateCreatorOfTagOfflines(List<(TagOffline, int)> tagsOffline)
        {
            foreach (var (o, creator) in tagsOffline)
            {
                ReadHelper.Execute(o.OriginDatabase, "update TagOffline set Creator = @Creator where StudyInstanceUID = @StudyInstanceUID and TagKey = @TagKey",
                    ("Creator", creator), ("StudyInstanceUID", o.StudyInstanceUID), ("TagKey", o.TagKey));
            }
        }
    }
}
