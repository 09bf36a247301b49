/*
 * Checks labels and meetings data and returns findings as lines of text without changing the data.
 * Single-site checks look in one database for references to missing users, meetings, tags, studies
 * or departments, and for duplicates. The cross-site check compares tag GUIDs across all databases
 * in a sync. The duplicate checks share Duplicates.Of, and the user checks share
 * ConfiguredCheck.UserExists, which treats a null user as valid. Each check builds its list when
 * it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.MeetingsAndLabels.Consistency
{
    /// <summary>
    /// How the consistency checks run. In CHECK_ONLY mode they only report; the department and
    /// login for auto-preserve name who would take over what a repair keeps.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// CHECK_ONLY is the only mode defined.
        /// </summary>
        public enum ExecutionMode
        {
            CHECK_ONLY,
        }

        public ExecutionMode Mode { get; set; }
        public string DepartmentForAutoPreserve { get; set; }
        public string UserLoginForAutoPreserve { get; set; }
    }
}

namespace ElvaLor.PACS.Tools.MeetingsAndLabels.Consistency.Checks
{
    /// <summary>A check of one database's labels and meetings; each finding is a line of text.</summary>
    public interface ISingleSiteCheckable
    {
        IEnumerable<string> PerformCheck(MeetingsAndLabelData data);
    }

    /// <summary>A check across all databases taking part in a sync.</summary>
    public interface ICrossSiteCheckable
    {
        IEnumerable<string> PerformCheck(List<MeetingsAndLabelData> data);
    }

    /// <summary>
    /// Base of the checks that are given the consistency configuration. The sync runs them in
    /// CHECK_ONLY mode, where a check only reports, so they need nothing of it.
    /// </summary>
    public abstract class ConfiguredCheck : ISingleSiteCheckable
    {
        /// <summary>
        /// The configuration is accepted but not stored.
        /// </summary>
        protected ConfiguredCheck(Configuration configuration)
        {
        }

        public abstract IEnumerable<string> PerformCheck(MeetingsAndLabelData data);

        /// <summary>
        /// A null ID means no owner and counts as present. Example: UserID null gives true; UserID
        /// 7 with no user 7 in data.Users gives false.
        /// </summary>
        protected static bool UserExists(MeetingsAndLabelData data, int? userID)
        {
            return !userID.HasValue || data.Users.Any(u => u.UserID == userID.Value);
        }
    }

    /// <summary>Duplicate findings: every key held by more than one element.</summary>
    static class Duplicates
    {
        public static IEnumerable<string> Of<T, K>(IEnumerable<T> elements, Func<T, K> key, string what)
        {
            // Groups by the key's equality, so tuple keys compare field by field, and there is one
            // line per key held by two or more elements. Example: three tags with GUID G give "3
            // tags share G".
            return elements.GroupBy(key).Where(g => g.Count() > 1).Select(g => $"{g.Count()} {what} share {g.Key}").ToList();
        }
    }

    public class CheckForOrphanedTag : ConfiguredCheck
    {
        public CheckForOrphanedTag(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Tags with no owner are never reported.
            return data.Tags.Where(t => !UserExists(data, t.UserID)).Select(t => $"Tag {t.Key} belongs to the missing user {t.UserID}").ToList();
        }
    }

    public class CheckForDuplicateTagsByGUID : ConfiguredCheck
    {
        public CheckForDuplicateTagsByGUID(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Tags without a GUID are left out, so missing GUIDs are not counted as duplicates of
            // one another.
            return Duplicates.Of(data.Tags.Where(t => t.Guid.HasValue), t => t.Guid.Value, "tags");
        }
    }

    public class CheckForDuplicateTagsByNameAndOwner : ConfiguredCheck
    {
        public CheckForDuplicateTagsByNameAndOwner(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Names are compared with default string equality, which is case sensitive. Tags with
            // a null owner group together.
            return Duplicates.Of(data.Tags, t => (t.TagName, t.UserID), "tags");
        }
    }

    public class CheckForTagWithDeletedMeeting : ConfiguredCheck
    {
        public CheckForTagWithDeletedMeeting(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Tags with no meeting key are skipped. Each remaining tag scans the whole meeting
            // list.
            return data.Tags.Where(t => t.MeetingKey.HasValue && !data.Meetings.Any(m => m.Key == t.MeetingKey.Value))
                .Select(t => $"Tag {t.Key} belongs to the missing meeting {t.MeetingKey}").ToList();
        }
    }

    public class CheckForOrphanedMeeting : ConfiguredCheck
    {
        public CheckForOrphanedMeeting(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Meetings whose BaseTagUserID is null pass.
            return data.Meetings.Where(m => !UserExists(data, m.BaseTagUserID)).Select(m => $"Meeting {m.Key} belongs to the missing user {m.BaseTagUserID}").ToList();
        }
    }

    public class CheckForDuplicateMeetingsByGuid : ConfiguredCheck
    {
        public CheckForDuplicateMeetingsByGuid(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            return Duplicates.Of(data.Meetings.Where(m => m.Guid.HasValue), m => m.Guid.Value, "meetings");
        }
    }

    public class CheckForDuplicateMeetingsByAttributes : ConfiguredCheck
    {
        public CheckForDuplicateMeetingsByAttributes(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Duration, ReccurenceEndDate and Color are not part of the key, so meetings that
            // differ only in those count as duplicates.
            return Duplicates.Of(data.Meetings, m => (m.BaseTagName, m.BaseTagUserID, m.Recurrence, m.StartDate), "meetings");
        }
    }

    public class CheckForTagAssignmentWhereStudyDoesNotExist : ISingleSiteCheckable
    {
        public IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // A study exists when its key is a key of StudKeysToUIDs.
            return data.TagAssignments.Where(a => !data.StudKeysToUIDs.ContainsKey(a.StudyKey)).Select(a => $"Tag {a.TagKey} is assigned to the missing study {a.StudyKey}").ToList();
        }
    }

    public class CheckForTagAssignmentWhereTagDoesNotExist : ISingleSiteCheckable
    {
        public IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            return data.TagAssignments.Where(a => !data.Tags.Any(t => t.Key == a.TagKey)).Select(a => $"The missing tag {a.TagKey} is assigned to study {a.StudyKey}").ToList();
        }
    }

    public class CheckForTagAssignmentWhereCreatorDoesNotExist : ConfiguredCheck
    {
        public CheckForTagAssignmentWhereCreatorDoesNotExist(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            return data.TagAssignments.Where(a => !UserExists(data, a.Creator)).Select(a => $"Tag {a.TagKey} on study {a.StudyKey} was assigned by the missing user {a.Creator}").ToList();
        }
    }

    public class CheckForDuplicateTagAssignment : ISingleSiteCheckable
    {
        public IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Flags the same study and tag pair assigned more than once.
            return Duplicates.Of(data.TagAssignments, a => (a.StudyKey, a.TagKey), "tag assignments");
        }
    }

    public class CheckForTagOfflineWhereTagDoesNotExist : ISingleSiteCheckable
    {
        public IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Offline assignments name the study by instance UID, so only the tag reference is
            // checked.
            return data.OfflineTagAssignments.Where(o => !data.Tags.Any(t => t.Key == o.TagKey)).Select(o => $"The missing tag {o.TagKey} is assigned offline to study {o.StudyInstanceUID}").ToList();
        }
    }

    public class CheckForTagOfflineWhereCreatorDoesNotExist : ConfiguredCheck
    {
        public CheckForTagOfflineWhereCreatorDoesNotExist(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            return data.OfflineTagAssignments.Where(o => !UserExists(data, o.Creator)).Select(o => $"Tag {o.TagKey} on study {o.StudyInstanceUID} was assigned by the missing user {o.Creator}").ToList();
        }
    }

    public class CheckForDuplicateTagOffline : ISingleSiteCheckable
    {
        public IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            return Duplicates.Of(data.OfflineTagAssignments, o => (o.StudyInstanceUID, o.TagKey), "offline tag assignments");
        }
    }

    public class CheckForUserShareWhereUserDoesNotExist : ConfiguredCheck
    {
        public CheckForUserShareWhereUserDoesNotExist(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Type 'U' means the ID is a user. Every other Type is tested against departments in
            // the next check, so each share is tested by exactly one of the two.
            return data.UserShares.Where(s => s.Type == 'U' && !UserExists(data, s.ID)).Select(s => $"{s.KeyType} {s.Key} is shared with the missing user {s.ID}").ToList();
        }
    }

    public class CheckForUserShareWhereDepartmentDoesNotExist : ConfiguredCheck
    {
        public CheckForUserShareWhereDepartmentDoesNotExist(Configuration configuration) : base(configuration)
        {
        }

        public override IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            return data.UserShares.Where(s => s.Type != 'U' && !data.Departments.Any(d => d.DepartmentID == s.ID)).Select(s => $"{s.KeyType} {s.Key} is shared with the missing department {s.ID}").ToList();
        }
    }

    public class CheckForUserShareWhereTagDoesNotExist : ISingleSiteCheckable
    {
        public IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            // Only KeyType 'T' is checked here and only 'M' in the next check; any other key type
            // is checked by neither.
            return data.UserShares.Where(s => s.KeyType == 'T' && !data.Tags.Any(t => t.Key == s.Key)).Select(s => $"The missing tag {s.Key} is shared").ToList();
        }
    }

    public class CheckForUserShareWhereMeetingDoesNotExist : ISingleSiteCheckable
    {
        public IEnumerable<string> PerformCheck(MeetingsAndLabelData data)
        {
            return data.UserShares.Where(s => s.KeyType == 'M' && !data.Meetings.Any(m => m.Key == s.Key)).Select(s => $"The missing meeting {s.Key} is shared").ToList();
        }
    }

    /// <summary>
    /// One GUID must name the same tag, by owner login and name, in every database that holds it.
    /// </summary>
    public class CrossCheckForInconsistentTagGuid : ICrossSiteCheckable
    {
        public IEnumerable<string> PerformCheck(List<MeetingsAndLabelData> data)
        {
            // Builds a (GUID, (login, name)) entry for every tag with a GUID in every database,
            // looking up the owner's login in that same database. Logins are lowercased, so they
            // compare without case while tag names keep case. No owner, or an owner missing there,
            // gives a null login. Example: G as ("user1","Urgent") and ("USER1","Urgent") gives
            // one distinct pair and no finding. "urgent" in the second gives two pairs and one
            // line for G. Differing tags sharing G within one database are reported too.
            return data.SelectMany(d => d.Tags.Where(t => t.Guid.HasValue).Select(t => (Guid: t.Guid.Value,
                    Tag: (Login: t.UserID.HasValue ? d.Users.FirstOrDefault(u => u.UserID == t.UserID.Value)?.Login.ToLower() : null, t.TagName))))
                .GroupBy(e => e.Guid)
                .Where(g => g.Select(e => e.Tag).Distinct().Count() > 1)
                .Select(g => $"Tag GUID {g.Key} names different tags").ToList();
        }
    }
}
