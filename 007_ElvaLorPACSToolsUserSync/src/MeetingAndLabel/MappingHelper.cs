/*
 * Translates record keys from one database to another so that meetings, tags, users, departments
 * and studies can be synced. The mapping builders return from-key to to-key dictionaries. They
 * match records on lowercased login or department name, on GUID, on a tuple of owner login and
 * record fields, or on a patient info string. The Adjust extension methods then rebuild Meeting
 * and Tag records with user IDs or meeting keys swapped through those dictionaries. The Adjust
 * methods are deferred LINQ, so the dictionaries passed to them are read only when the results are
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.UserSync.MeetingAndLabel
{
    public static class MappingHelper
    {
        /// <summary>
        /// A meeting whose base tag user ID has no entry in the mapping is dropped rather than
        /// failing. A meeting with no user passes through unchanged. Each kept meeting is rebuilt
        /// with only that ID replaced. A mapping from CreateUserIdMapping has an entry for every
        /// source user, so unmatched users are kept with ID 0 instead of being dropped.
        /// </summary>
        public static IEnumerable<Meeting> AdjustBaseTagUserIDs(this IEnumerable<Meeting> meetings, IDictionary<int, int> userIdMapping)
        {
            return
                meetings.Where(m => !m.BaseTagUserID.HasValue || userIdMapping.ContainsKey(m.BaseTagUserID.Value))
                        .Select(
                            m =>
                            new Meeting(m.OriginDatabase, m.Key, m.BaseTagName,
                                        m.BaseTagUserID.HasValue ? userIdMapping[m.BaseTagUserID.Value] : m.BaseTagUserID,
                                        m.StartDate, m.Duration,
                                        m.Recurrence, m.ReccurenceEndDate,
                                        m.Color, m.Guid, m.Timestamp));
        }

        /// <summary>
        /// Uses the same filter-and-rebuild scheme as AdjustBaseTagUserIDs, applied to a tag's own
        /// UserID.
        /// </summary>
        public static IEnumerable<Tag> AdjustUserIDs(this IEnumerable<Tag> tags, IDictionary<int, int> userIdMapping)
        {
            return
                tags.Where(t => !t.UserID.HasValue || userIdMapping.ContainsKey(t.UserID.Value))
                    .Select(
                        t =>
                        new Tag(t.OriginDatabase, t.Key, t.TagName, t.UserID.HasValue ? userIdMapping[t.UserID.Value] : t.UserID, t.MeetingKey, t.Guid, t.Timestamp));
        }

        /// <summary>
        /// There is no filter here: a meeting key missing from the mapping throws
        /// KeyNotFoundException once the sequence is enumerated. Tags with no meeting key keep
        /// null.
        /// </summary>
        public static IEnumerable<Tag> AdjustMeetingKeys(this IEnumerable<Tag> tags, IDictionary<int, int> localToRemoteMeetingKey)
        {
            return
                tags.Select(t => new Tag(t.OriginDatabase, t.Key, t.TagName, t.UserID, t.MeetingKey.HasValue ? localToRemoteMeetingKey[t.MeetingKey.Value] : t.MeetingKey, t.Guid, t.Timestamp));
        }

        /// <summary>
        /// Users are matched by login compared case-insensitively through ToLower. Every source
        /// user gets an entry. For example, from {5,"Ann"} and to {12,"ann"} give 5→12, while a
        /// source user "bob" with no match gives 6→0. Two target users with the same lowercased
        /// login, or duplicate source IDs, make ToDictionary throw.
        /// </summary>
        public static Dictionary<int /* from */ , int /* to */ > CreateUserIdMapping(List<ShortUser> from, List<ShortUser> to)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");

            var toUserMap = to.ToDictionary(u => u.Login.ToLower(), u => u.UserID);

            return from.ToDictionary(u => u.UserID, u => !toUserMap.ContainsKey(u.Login.ToLower()) ? 0 : toUserMap[u.Login.ToLower()]);
        }

        /// <summary>
        /// Uses the same scheme as CreateUserIdMapping, keyed on the lowercased department name,
        /// and unmatched departments map to 0.
        /// </summary>
        public static Dictionary<int /* from */ , int /* to */ > CreateDepartmentIdMapping(List<ShortDepartment> from, List<ShortDepartment> to)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");

            var toDepartmentMap = to.ToDictionary(d => d.Department.ToLower(), d => d.DepartmentID);

            return from.ToDictionary(u => u.DepartmentID, u => !toDepartmentMap.ContainsKey(u.Department.ToLower()) ? 0 : toDepartmentMap[u.Department.ToLower()]);
        }

        /// <summary>
        /// Tags are matched on the pair (owner login, tag name), where the login is null for a tag
        /// without a user. Tag names compare case-sensitively here. Tags whose user ID is missing
        /// from their side's login map are skipped on both sides. Source tags with no counterpart
        /// are left out rather than mapped to 0. Two target tags with the same pair make
        /// ToDictionary throw.
        /// </summary>
        public static Dictionary<int /* from */, int /* to */> MapTagKeys(List<Tag> @from, List<Tag> to, Dictionary<int /* userID */, string /* login */> fromUserIdToLogin, Dictionary<int /* userID */, string /* login */> toUserIdToLogin)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");
            if (fromUserIdToLogin == null) throw new ArgumentNullException("fromUserIdToLogin");
            if (toUserIdToLogin == null) throw new ArgumentNullException("toUserIdToLogin");

            var toUserIdsAndTagNames = to
                .Where(tag => !tag.UserID.HasValue || toUserIdToLogin.ContainsKey(tag.UserID.Value))
                .ToDictionary(tag => new Tuple<string, string>(tag.UserID.HasValue ? toUserIdToLogin[tag.UserID.Value] : null, tag.TagName), tag => tag.Key);

            return from
                .Where(tag => !tag.UserID.HasValue || fromUserIdToLogin.ContainsKey(tag.UserID.Value))
                .Where(tag => toUserIdsAndTagNames.ContainsKey(new Tuple<string, string>(tag.UserID.HasValue ? fromUserIdToLogin[tag.UserID.Value] : null, tag.TagName)))
                .ToDictionary(tag => tag.Key, tag => toUserIdsAndTagNames[new Tuple<string, string>(tag.UserID.HasValue ? fromUserIdToLogin[tag.UserID.Value] : null, tag.TagName)]);
        }

        /// <summary>
        /// Equality looks only at the GUID value. Reading Guid.Value on a null GUID throws, so
        /// MapKeysByGUID rejects such elements before this comparer is used.
        /// </summary>
        private class CompareByGuid<T> : IEqualityComparer<T> where T : IByGuidIdentifiable
        {
            public bool Equals(T x, T y)
            {
                return x.Guid.Value == y.Guid.Value;
            }

            public int GetHashCode(T obj)
            {
                return obj.Guid.Value.GetHashCode();
            }
        }

        /// <summary>
        /// Both sides are deduplicated by GUID, and Distinct keeps the first element of each GUID.
        /// As a result, repeated GUIDs in the target cannot make ToDictionary throw. Source
        /// elements whose GUID is absent from the target are left out of the result.
        /// </summary>
        public static IDictionary<int, int> MapKeysByGUID<T>(IEnumerable<T> from, IEnumerable<T> to) where T : IByKeyIdentifiable, IByGuidIdentifiable
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");

            // Checked up front because the comparer and both dictionaries dereference Guid.Value.
            if (from.Where(e => !e.Guid.HasValue).Count() > 0) throw new ArgumentException("At least one meeting in from has no GUID.");
            if (to.Where(e => !e.Guid.HasValue).Count() > 0) throw new ArgumentException("At least one meeting in to has no GUID.");

            var remoteGuidToKey = to.Distinct(new CompareByGuid<T>()).ToDictionary(m => m.Guid.Value, m => m.Key);
            return from.Distinct(new CompareByGuid<T>()).Where(m => remoteGuidToKey.ContainsKey(m.Guid.Value)).ToDictionary(m => m.Key, m => remoteGuidToKey[m.Guid.Value]);
        }

        /// <summary>
        /// GUID matching is used only when both flags are true. Otherwise meetings are matched on
        /// their fields and owner login. The login maps are required to be non-null even on the
        /// GUID path, where they go unused.
        /// </summary>
        public static IDictionary<int, int> MapKeys(IEnumerable<Meeting> from, IEnumerable<Meeting> to, bool fromPost7_1_14, bool toPost7_1_14, IDictionary<int /* userID */, string /* login */> fromUserIdToLogin, IDictionary<int /* userID */, string /* login */> toUserIdToLogin)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");
            if (fromUserIdToLogin == null) throw new ArgumentNullException("fromUserIdToLogin");
            if (toUserIdToLogin == null) throw new ArgumentNullException("toUserIdToLogin");

            if (fromPost7_1_14 && toPost7_1_14)
                return MapKeysByGUID(from, to);
            else
                return MapMeetingKeysWithoutGUID(from, to, fromUserIdToLogin, toUserIdToLogin);
        }

        /// <summary>
        /// Two meetings count as equal when owner login, base tag name, recurrence and start date
        /// all match. Key, duration, color and the other fields are ignored. The login lookup uses
        /// the indexer, so it throws for a user ID that is not in the map.
        /// </summary>
        private class CompareMeetingsWithoutGuid : IEqualityComparer<Meeting>
        {
            private IDictionary<int, string> userIdToLogin;

            public CompareMeetingsWithoutGuid(IDictionary<int, string> userIdToLogin)
            {
                this.userIdToLogin = userIdToLogin;
            }

            public bool Equals(Meeting x, Meeting y)
            {
                var xs = new Tuple<string, string, string, DateTime>(x.BaseTagUserID.HasValue ? userIdToLogin[x.BaseTagUserID.Value] : null, x.BaseTagName, x.Recurrence, x.StartDate);
                var ys = new Tuple<string, string, string, DateTime>(y.BaseTagUserID.HasValue ? userIdToLogin[y.BaseTagUserID.Value] : null, y.BaseTagName, y.Recurrence, y.StartDate);
                return xs.Equals(ys);
            }

            public int GetHashCode(Meeting obj)
            {
                return new Tuple<string, string, string, DateTime>(obj.BaseTagUserID.HasValue ? userIdToLogin[obj.BaseTagUserID.Value] : null, obj.BaseTagName, obj.Recurrence, obj.StartDate).GetHashCode();
            }
        }

        /// <summary>
        /// Each side filters out unknown users before Distinct runs, since the comparer would
        /// otherwise throw on the login lookup. Distinct keeps the first of any duplicate meetings,
        /// so ToDictionary does not fail on them. For example, source meeting 3 owned by user 7
        /// ("ann"), named "Weekly", with recurrence R and start D, and target meeting 40 owned by
        /// user 2 ("ann") with the same fields, give 3→40.
        /// </summary>
        public static IDictionary<int, int> MapMeetingKeysWithoutGUID(IEnumerable<Meeting> from, IEnumerable<Meeting> to, IDictionary<int /* user ID */, string /* login */> fromUserIdToLogin, IDictionary<int /* user ID */, string /* login */> toUserIdToLogin)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");
            if (fromUserIdToLogin == null) throw new ArgumentNullException("fromUserIdToLogin");
            if (toUserIdToLogin == null) throw new ArgumentNullException("toUserIdToLogin");

            var remoteUsernameAndMeetingNameToKey = to
                .Where(m => !m.BaseTagUserID.HasValue || toUserIdToLogin.ContainsKey(m.BaseTagUserID.Value))
                .Distinct(new CompareMeetingsWithoutGuid(toUserIdToLogin))
                .ToDictionary(m => new Tuple<string, string, string, DateTime>(m.BaseTagUserID.HasValue ? toUserIdToLogin[m.BaseTagUserID.Value] : null, m.BaseTagName, m.Recurrence, m.StartDate), m => m.Key);

            return from
                .Where(m => !m.BaseTagUserID.HasValue || fromUserIdToLogin.ContainsKey(m.BaseTagUserID.Value))
                .Where(m => remoteUsernameAndMeetingNameToKey.ContainsKey(new Tuple<string, string, string, DateTime>(m.BaseTagUserID.HasValue ? fromUserIdToLogin[m.BaseTagUserID.Value] : null, m.BaseTagName, m.Recurrence, m.StartDate)))
                .Distinct(new CompareMeetingsWithoutGuid(fromUserIdToLogin))
                .ToDictionary(m => m.Key, m => remoteUsernameAndMeetingNameToKey[new Tuple<string, string, string, DateTime>(m.BaseTagUserID.HasValue ? fromUserIdToLogin[m.BaseTagUserID.Value] : null, m.BaseTagName, m.Recurrence, m.StartDate)]);
        }

        /// <summary>
        /// Studies are matched by exact patient info string. Reversing the target throws if two
        /// target studies share the same info. Source studies that share a string all map to the
        /// same target key, and unmatched source studies are omitted.
        /// </summary>
        public static IDictionary<int, int> MapStudyKeys(IDictionary<int /* StudyID */, string /* PatientInfo */> from, IDictionary<int /* StudyID */, string /* PatientInfo  */> to)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");

            var toReversed = to.ToDictionary(e => e.Value, e => e.Key);

            return from.Where(e => toReversed.ContainsKey(e.Value)).ToDictionary(e => e.Key, e => toReversed[e.Value]);
        }
    }
}
