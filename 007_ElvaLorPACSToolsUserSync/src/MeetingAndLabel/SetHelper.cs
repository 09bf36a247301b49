/*
 * Compares records from a source and a target system and returns the source records that have no
 * counterpart in the target, or the pairs whose counterpart differs. Records are matched by GUID,
 * by key tuples, or by study instance UID plus mapped tag key. In the key tuples, numeric user IDs
 * are replaced by logins. The caller supplies the lookup dictionaries: user ID to login,
 * department ID to name, study key to UID, and source key to target key. Each method builds its
 * target-side lookup at call time but returns a deferred LINQ query over the source. That query
 * reads the passed dictionaries and re-runs its filters each time it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.UserSync.MeetingAndLabel
{
    static internal class SetHelper
    {
        /// <summary>
        /// Returns the source elements whose GUID occurs in no target element. Both inputs must be
        /// non-null and every element must carry a GUID. Otherwise ArgumentException is thrown
        /// before any result exists.
        /// </summary>
        internal static IEnumerable<T> DetermineByGuidElementsThatAreMissingIn<T>(this IEnumerable<T> source, IEnumerable<T> target)
            where T : IByGuidIdentifiable
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));

            // The GUID checks enumerate source and target once each, and the returned query
            // enumerates source again. Inputs should therefore be repeatable sequences, such as
            // lists.
            if (source.Where(e => !e.Guid.HasValue).Count() > 0) throw new ArgumentException($"source contains elements without GUID");
            if (target.Where(e => !e.Guid.HasValue).Count() > 0) throw new ArgumentException($"target contains elements without GUID");

            // ToDictionary throws ArgumentException if two target elements share a GUID. The
            // dictionary is used only as a fast membership set.
            Dictionary<Guid, T> guidToTargetElement = target.ToDictionary(e => e.Guid.Value, e => e);
            return source.Where(sourceElement => !guidToTargetElement.ContainsKey(sourceElement.Guid.Value));
        }

        /// <summary>
        /// Returns the source elements that also exist in the target by GUID and whose timestamp is
        /// strictly later than the target's. For example, a source element stamped 10:05 against a
        /// target at 10:00 is returned. Equal timestamps or an older source are skipped.
        /// </summary>
        internal static IEnumerable<T> DetermineElementsToUpdateIn<T>(this IEnumerable<T> source, IEnumerable<T> target)
            where T : IByGuidIdentifiable, ITimestampable
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));

            if (source.Where(e => !e.Guid.HasValue).Count() > 0) throw new ArgumentException($"source contains elements without Timestamp");
            if (target.Where(e => !e.Guid.HasValue).Count() > 0) throw new ArgumentException($"target contains elements without Timestamp");
            if (source.Where(e => !e.Timestamp.HasValue).Count() > 0) throw new ArgumentException($"source contains elements without Timestamp");
            if (target.Where(e => !e.Timestamp.HasValue).Count() > 0) throw new ArgumentException($"target contains elements without Timestamp");

            // Maps each target GUID to its timestamp. A duplicate GUID in the target makes
            // ToDictionary throw.
            Dictionary<Guid, DateTime> targetGuidToTimestamp = target.ToDictionary(e => e.Guid.Value, e => e.Timestamp.Value);

            // The ContainsKey filter runs first so that the indexer in the timestamp comparison
            // never sees a GUID absent from the target.
            return source
                .Where(e => targetGuidToTimestamp.ContainsKey(e.Guid.Value))
                .Where(e => e.Timestamp.Value > targetGuidToTimestamp[e.Guid.Value]);
        }

        /// <summary>
        /// Builds the matching key for a meeting: base tag name, owner login, recurrence and start
        /// date. The tuple uses the login instead of the per-system user ID, so source and target
        /// meetings compare equal across systems. Tuple equality compares components structurally,
        /// and null components compare equal.
        /// </summary>
        static private Func<Meeting, Tuple<string, string, string, DateTime>> MeetingKeyGenerator(IDictionary<int, string> userIdToLogin)
        {
            // The indexer throws KeyNotFoundException for an unknown user ID. The key must
            // therefore only be built for meetings that passed IsMeetingConsistent.
            return meeting => new Tuple<string, string, string, DateTime>(
                meeting.BaseTagName,
                meeting.BaseTagUserID.HasValue ? userIdToLogin[meeting.BaseTagUserID.Value] : null,
                meeting.Recurrence,
                meeting.StartDate);
        }

        static private Func<Meeting, bool> IsMeetingConsistent(IDictionary<int, string> userIdToLogin)
        {
            // A meeting is usable when it has no base tag user or when that user's ID resolves to
            // a login.
            return meeting => !meeting.BaseTagUserID.HasValue || userIdToLogin.ContainsKey(meeting.BaseTagUserID.Value);
        }

        /// <summary>
        /// Finds source meetings with no target meeting of equal key. Each side is filtered and
        /// keyed with its own user map.
        /// </summary>
        internal static IEnumerable<Meeting> DetermineMissingMeetingsIn(this IEnumerable<Meeting> source, IEnumerable<Meeting> target,
            IDictionary<int, string> sourceUserIdToLogin, IDictionary<int, string> targetUserIdToLogin)
        {

            return DetermineMissingElementIn(
                    source, target,
                    sourceConsistentCheck: IsMeetingConsistent(sourceUserIdToLogin),
                    targetConsistentCheck: IsMeetingConsistent(targetUserIdToLogin),
                    sourceKeyGenerator: MeetingKeyGenerator(sourceUserIdToLogin),
                    targetKeyGenerator: MeetingKeyGenerator(targetUserIdToLogin)
                    );
        }

        /// <summary>
        /// Finds source tags with no target tag that has the same owner login and tag name. Tags
        /// without a user get a null login and match only other ownerless tags of the same name.
        /// </summary>
        internal static IEnumerable<Tag> DetermineMissingTagsIn(this IEnumerable<Tag> source, IEnumerable<Tag> target,
            IDictionary<int, string> sourceUserIdToLogin, IDictionary<int, string> targetUserIdToLogin)
        {

            return DetermineMissingElementIn(
                    source, target,
                    sourceConsistentCheck: IsTagConsistent(sourceUserIdToLogin),
                    targetConsistentCheck: IsTagConsistent(targetUserIdToLogin),
                    sourceKeyGenerator: TagKeyGenerator(sourceUserIdToLogin),
                    targetKeyGenerator: TagKeyGenerator(targetUserIdToLogin)
                    );
        }

        private static Func<Tag, Tuple<string, string>> TagKeyGenerator(IDictionary<int, string> userIdToLogin)
        {
            // As with meetings, the indexer assumes IsTagConsistent has already admitted this tag.
            return tag => new Tuple<string, string>(
                tag.UserID.HasValue ? userIdToLogin[tag.UserID.Value] : null,
                tag.TagName);
        }

        private static Func<Tag, bool> IsTagConsistent(IDictionary<int, string> userIdToLogin)
        {
            return tag => !tag.UserID.HasValue || userIdToLogin.ContainsKey(tag.UserID.Value);
        }

        /// <summary>
        /// Finds source tag assignments whose study UID and mapped target tag key are not yet
        /// assigned in the target. The comparison uses the study UID rather than the study key,
        /// because keys are local to each system. Source rows are dropped when their study, tag,
        /// creator or study-key mapping cannot be resolved.
        /// </summary>
        internal static IEnumerable<TagAssignment> DetermineMissingTagAssignmentsIn(this IEnumerable<TagAssignment> source, IEnumerable<TagAssignment> target,
            IDictionary<int, string> sourceUserIdToLogin, IDictionary<int, string> targetUserIdToLogin,
            IDictionary<int, string> sourceStudyKeyToUID, IDictionary<int, string> targetStudyKeyToUID,
            IDictionary<int, int> sourceTagKeyToTargetTagKey)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (sourceUserIdToLogin == null) throw new ArgumentNullException(nameof(sourceUserIdToLogin));
            if (targetUserIdToLogin == null) throw new ArgumentNullException(nameof(targetUserIdToLogin));
            if (sourceStudyKeyToUID == null) throw new ArgumentNullException(nameof(sourceStudyKeyToUID));
            if (targetStudyKeyToUID == null) throw new ArgumentNullException(nameof(targetStudyKeyToUID));
            if (sourceTagKeyToTargetTagKey == null) throw new ArgumentNullException(nameof(sourceTagKeyToTargetTagKey));

            // Only ContainsKey is used on this mapping, so it acts as an extra gate on which
            // source studies take part.
            IDictionary<int, int> sourceToTargetStudyKeys = MappingHelper.MapStudyKeys(sourceStudyKeyToUID, targetStudyKeyToUID);
            // Builds the set of (study UID, target tag key) pairs among target rows with a known
            // creator. Distinct removes repeated pairs before ToDictionary, which would otherwise
            // throw. Every such target row's study key must be in targetStudyKeyToUID, or the
            // indexer throws.
            Dictionary<(string, int), (string, int)> targetTagAssignmentsHashMap = target
                .Where(targetTagAssignment => targetUserIdToLogin.ContainsKey(targetTagAssignment.Creator))
                .Select(
                    targetTagAssignment => (
                        targetStudyKeyToUID[targetTagAssignment.StudyKey],
                        targetTagAssignment.TagKey
                    )
                )
                .Distinct()
                .ToDictionary(targetTagAssignment => targetTagAssignment, targetTagAssignment => targetTagAssignment);

            // The first four filters guarantee that both indexers in the last filter succeed. For
            // example, a source row with study key 5 maps to UID U and tag key 3 maps to target
            // tag 8. That row is returned only when no target pair (U, 8) exists.
            return source
                .Where(sourceTagAssignment => sourceStudyKeyToUID.ContainsKey(sourceTagAssignment.StudyKey))
                .Where(sourceTagAssignment => sourceTagKeyToTargetTagKey.ContainsKey(sourceTagAssignment.TagKey))
                .Where(sourceTagAssignment => sourceUserIdToLogin.ContainsKey(sourceTagAssignment.Creator))
                .Where(sourceTagAssignment => sourceToTargetStudyKeys.ContainsKey(sourceTagAssignment.StudyKey))
                .Where(sourceTagAssignment => !targetTagAssignmentsHashMap.ContainsKey((
                    sourceStudyKeyToUID[sourceTagAssignment.StudyKey],
                    sourceTagKeyToTargetTagKey[sourceTagAssignment.TagKey])));
        }

        /// <summary>
        /// Returns tag assignments that exist on both sides under the same (study UID, target tag
        /// key) pair but whose creator logins differ. Each result pairs the matched target row with
        /// the source creator's login.
        /// </summary>
        internal static IEnumerable<(TagAssignment, string)> DetermineTagAssignmentsToUpdate(this IEnumerable<TagAssignment> source, IEnumerable<TagAssignment> target,
            IDictionary<int, string> sourceUserIdToLogin, IDictionary<int, string> targetUserIdToLogin,
            IDictionary<int, string> sourceStudyKeyToUID, IDictionary<int, string> targetStudyKeyToUID,
            IDictionary<int, int> sourceTagKeyToTargetTagKey)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (sourceUserIdToLogin == null) throw new ArgumentNullException(nameof(sourceUserIdToLogin));
            if (targetUserIdToLogin == null) throw new ArgumentNullException(nameof(targetUserIdToLogin));
            if (sourceStudyKeyToUID == null) throw new ArgumentNullException(nameof(sourceStudyKeyToUID));
            if (targetStudyKeyToUID == null) throw new ArgumentNullException(nameof(targetStudyKeyToUID));
            if (sourceTagKeyToTargetTagKey == null) throw new ArgumentNullException(nameof(sourceTagKeyToTargetTagKey));

            // This result is used only through ContainsKey, exactly as in
            // DetermineMissingTagAssignmentsIn.
            IDictionary<int, int> sourceToTargetStudyKeys = MappingHelper.MapStudyKeys(sourceStudyKeyToUID, targetStudyKeyToUID);
            // Of several target rows with the same study UID and tag key only the first is kept,
            // so ToDictionary does not throw.
            Dictionary<(string, int), TagAssignment> targetTagAssignmentsHashMap = target
                .Where(targetTagAssignment => targetUserIdToLogin.ContainsKey(targetTagAssignment.Creator))
                .Select(
                    targetTagAssignment => (
                        StudyInstanceUID: targetStudyKeyToUID[targetTagAssignment.StudyKey],
                        targetTagAssignment.TagKey,
                        TagAssignment: targetTagAssignment
                    )
                )
                .DistinctBy(targetTagAssignment => (targetTagAssignment.StudyInstanceUID, targetTagAssignment.TagKey))
                .ToDictionary(
                    targetTagAssignment => (targetTagAssignment.StudyInstanceUID, targetTagAssignment.TagKey), 
                    targetTagAssignment => targetTagAssignment.TagAssignment);

            // The same four resolvability filters as in DetermineMissingTagAssignmentsIn run
            // first. After them, the pair is required to be present in the target rather than
            // absent.
            return source
                .Where(sourceTagAssignment => sourceStudyKeyToUID.ContainsKey(sourceTagAssignment.StudyKey))
                .Where(sourceTagAssignment => sourceTagKeyToTargetTagKey.ContainsKey(sourceTagAssignment.TagKey))
                .Where(sourceTagAssignment => sourceUserIdToLogin.ContainsKey(sourceTagAssignment.Creator))
                .Where(sourceTagAssignment => sourceToTargetStudyKeys.ContainsKey(sourceTagAssignment.StudyKey))
                .Where(sourceTagAssignment => targetTagAssignmentsHashMap.ContainsKey((
                    sourceStudyKeyToUID[sourceTagAssignment.StudyKey],
                    sourceTagKeyToTargetTagKey[sourceTagAssignment.TagKey])))
                .Where(sourceTagAssignment => {
                    // The target row is looked up again here and in the Select below. The earlier
                    // ContainsKey filter makes both lookups safe.
                    TagAssignment targetTagAssignment = targetTagAssignmentsHashMap[(
                        sourceStudyKeyToUID[sourceTagAssignment.StudyKey],
                        sourceTagKeyToTargetTagKey[sourceTagAssignment.TagKey])];

                    // Creators are compared by login because numeric user IDs are not comparable
                    // between systems. A target row whose creator is unknown was already excluded
                    // from the map.
                    string sourceCreator = sourceUserIdToLogin[sourceTagAssignment.Creator];
                    string targetCreator = targetUserIdToLogin[targetTagAssignment.Creator];

                    return sourceCreator != targetCreator;
                })
                .Select(sourceTagAssignment => {
                    TagAssignment targetTagAssignment = targetTagAssignmentsHashMap[(
                        sourceStudyKeyToUID[sourceTagAssignment.StudyKey],
                        sourceTagKeyToTargetTagKey[sourceTagAssignment.TagKey])];

                    // Despite its name, this variable holds the source creator's login. That login
                    // differs from the target row's creator at this point.
                    string targetCreator = sourceUserIdToLogin[sourceTagAssignment.Creator];
                    return (targetTagAssignment, targetCreator);
                });
        }

        /// <summary>
        /// Finds source tag offlines whose study UID is not among the target's studies and for
        /// which no target offline exists with that UID and the mapped target tag key. Tag offlines
        /// carry the study UID directly, so no study-key translation is needed.
        /// </summary>
        internal static IEnumerable<TagOffline> DetermineMissingTagOfflinesIn(this IEnumerable<TagOffline> source, IEnumerable<TagOffline> target,
            IDictionary<int, string> sourceUserIdToLogin, IDictionary<int, string> targetUserIdToLogin,
            IDictionary<int, string> sourceStudyKeyToUID, IDictionary<int, string> targetStudyKeyToUID,
            IDictionary<int, int> sourceTagKeyToTargetTagKey)
        {

            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (sourceUserIdToLogin == null) throw new ArgumentNullException(nameof(sourceUserIdToLogin));
            if (targetUserIdToLogin == null) throw new ArgumentNullException(nameof(targetUserIdToLogin));
            if (sourceStudyKeyToUID == null) throw new ArgumentNullException(nameof(sourceStudyKeyToUID));
            if (targetStudyKeyToUID == null) throw new ArgumentNullException(nameof(targetStudyKeyToUID));
            if (sourceTagKeyToTargetTagKey == null) throw new ArgumentNullException(nameof(sourceTagKeyToTargetTagKey));

            // Inverts the target study map into a set of known study UIDs. ToDictionary throws if
            // two target study keys share a UID.
            Dictionary<string, int> targetStudyUIDToKey = targetStudyKeyToUID
                .ToDictionary(e => e.Value, e => e.Key);

            // Keyed by the record's own study UID and tag key. Unlike the tag-assignment maps
            // there is no Distinct step, so two target offlines with the same pair make
            // ToDictionary throw ArgumentException.
            Dictionary<(string, int), TagOffline> targetTagOfflineHashMap = target
                .Where(targetTagOfflineTag => targetUserIdToLogin.ContainsKey(targetTagOfflineTag.Creator))
                .ToDictionary(
                    targetTagOffline => (targetTagOffline.StudyInstanceUID, targetTagOffline.TagKey),
                    targetTagOffline => targetTagOffline);

            // Source rows need a known creator and a mapped tag key. The third filter keeps only
            // rows whose study does not exist in the target's study map.
            return source
                .Where(sourceTagOffline => sourceUserIdToLogin.ContainsKey(sourceTagOffline.Creator))
                .Where(sourceTagOffline => sourceTagKeyToTargetTagKey.ContainsKey(sourceTagOffline.TagKey))
                .Where(sourceTagOffline => !targetStudyUIDToKey.ContainsKey(sourceTagOffline.StudyInstanceUID))
                .Where(sourceTagOffline => !targetTagOfflineHashMap.ContainsKey(
                    (sourceTagOffline.StudyInstanceUID, sourceTagKeyToTargetTagKey[sourceTagOffline.TagKey])));
        }

        /// <summary>
        /// Returns tag offlines present on both sides for a study missing from the target's study
        /// map, where the creator logins differ. Each result pairs the target offline with the
        /// source creator's login.
        /// </summary>
        internal static IEnumerable<(TagOffline, string)> DetermineTagOfflinesToUpdate(this IEnumerable<TagOffline> source, IEnumerable<TagOffline> target,
            IDictionary<int, string> sourceUserIdToLogin, IDictionary<int, string> targetUserIdToLogin,
            IDictionary<int, string> sourceStudyKeyToUID, IDictionary<int, string> targetStudyKeyToUID,
            IDictionary<int, int> sourceTagKeyToTargetTagKey)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (sourceUserIdToLogin == null) throw new ArgumentNullException(nameof(sourceUserIdToLogin));
            if (targetUserIdToLogin == null) throw new ArgumentNullException(nameof(targetUserIdToLogin));
            if (sourceStudyKeyToUID == null) throw new ArgumentNullException(nameof(sourceStudyKeyToUID));
            if (targetStudyKeyToUID == null) throw new ArgumentNullException(nameof(targetStudyKeyToUID));
            if (sourceTagKeyToTargetTagKey == null) throw new ArgumentNullException(nameof(sourceTagKeyToTargetTagKey));

            Dictionary<string, int> targetStudyUIDToKey = targetStudyKeyToUID
                .ToDictionary(e => e.Value, e => e.Key);

            Dictionary<(string, int), TagOffline> targetTagOfflineHashMap = target
                .Where(targetTagOfflineTag => targetUserIdToLogin.ContainsKey(targetTagOfflineTag.Creator))
                .ToDictionary(
                    targetTagOffline => (targetTagOffline.StudyInstanceUID, targetTagOffline.TagKey),
                    targetTagOffline => targetTagOffline);

            // The filters follow DetermineMissingTagOfflinesIn, except that the final pair must be
            // found in the target map. This guarantees the indexer calls in the following Where
            // and Select succeed.
            return source
                .Where(sourceTagOffline => sourceUserIdToLogin.ContainsKey(sourceTagOffline.Creator))
                .Where(sourceTagOffline => sourceTagKeyToTargetTagKey.ContainsKey(sourceTagOffline.TagKey))
                .Where(sourceTagOffline => !targetStudyUIDToKey.ContainsKey(sourceTagOffline.StudyInstanceUID))
                .Where(sourceTagOffline => targetTagOfflineHashMap.ContainsKey(
                    (sourceTagOffline.StudyInstanceUID, sourceTagKeyToTargetTagKey[sourceTagOffline.TagKey])))
                .Where(sourceTagOffline => {
                    TagOffline targetTagOffline = targetTagOfflineHashMap[(
                        sourceTagOffline.StudyInstanceUID, 
                        sourceTagKeyToTargetTagKey[sourceTagOffline.TagKey])];

                    string sourceCreator = sourceUserIdToLogin[sourceTagOffline.Creator];
                    string targetCreator = targetUserIdToLogin[targetTagOffline.Creator];

                    return sourceCreator != targetCreator;
                })
                .Select(sourceTagOffline => {
                    TagOffline targetTagOffline = targetTagOfflineHashMap[(
                        sourceTagOffline.StudyInstanceUID, 
                        sourceTagKeyToTargetTagKey[sourceTagOffline.TagKey])];

                    // Again the variable named targetCreator holds the source creator's login,
                    // which is what the tuple carries.
                    string targetCreator = sourceUserIdToLogin[sourceTagOffline.Creator];
                    return (targetTagOffline, targetCreator);
                });
        }

        /// <summary>
        /// Generic core of the meeting and tag comparisons. The consistency checks drop rows whose
        /// keys cannot be built, and the key generators map each side to a comparable key type K.
        /// Null checks and building the target key set happen immediately at call time. Only the
        /// source filtering is deferred.
        /// </summary>
        internal static IEnumerable<T> DetermineMissingElementIn<T, K>(this IEnumerable<T> source, IEnumerable<T> target,
            Func<T, bool> sourceConsistentCheck, Func<T, bool> targetConsistentCheck,
            Func<T, K> sourceKeyGenerator, Func<T, K> targetKeyGenerator)
        {

            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (sourceConsistentCheck == null) throw new ArgumentNullException(nameof(sourceConsistentCheck));
            if (targetConsistentCheck == null) throw new ArgumentNullException(nameof(targetConsistentCheck));
            if (sourceKeyGenerator == null) throw new ArgumentNullException(nameof(sourceKeyGenerator));
            if (targetKeyGenerator == null) throw new ArgumentNullException(nameof(targetKeyGenerator));

            // Filtering must precede Select, because the key generators index dictionaries that
            // only consistent rows are guaranteed to resolve. Distinct prevents ToDictionary from
            // throwing on equal keys. This relies on K having value equality, as Tuple does.
            Dictionary<K, K> targetKeys = target
                .Where(targetConsistentCheck)
                .Select(targetKeyGenerator)
                .Distinct()
                .ToDictionary(e => e, e => e);

            // The source key generator runs on each enumeration of the result. Source rows that
            // fail the source check are dropped rather than reported as missing.
            return source
                .Where(sourceConsistentCheck)
                .Where(sourceElement => !targetKeys.ContainsKey(sourceKeyGenerator(sourceElement)));
        }

        /// <summary>
        /// Finds source user shares with no equivalent in the target. A share's Type 'U' means the
        /// ID is a user, and any other value means a department. KeyType 'T' means the key is a
        /// tag, and any other value means a meeting. Equivalence means same Type and KeyType, same
        /// login or department name, and a target key equal to the mapped source key.
        /// </summary>
        internal static IEnumerable<UserShare> DetermineMissingUserSharesIn(this IEnumerable<UserShare> source, IEnumerable<UserShare> target,
            IDictionary<int, string> sourceUserIdToLogin, IDictionary<int, string> targetUserIdToLogin,
            IDictionary<int, string> sourceDepartmentIdToName, IDictionary<int, string> targetDepartmentIdToName,
            IDictionary<int, int> sourceTagKeyToTargetTagKey, IDictionary<int, int> sourceMeetingKeyToTargetMeetingKey)
        {

            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (sourceUserIdToLogin == null) throw new ArgumentNullException(nameof(sourceUserIdToLogin));
            if (targetUserIdToLogin == null) throw new ArgumentNullException(nameof(targetUserIdToLogin));
            if (sourceDepartmentIdToName == null) throw new ArgumentNullException(nameof(sourceDepartmentIdToName));
            if (targetDepartmentIdToName == null) throw new ArgumentNullException(nameof(targetDepartmentIdToName));
            if (sourceTagKeyToTargetTagKey == null) throw new ArgumentNullException(nameof(sourceTagKeyToTargetTagKey));
            if (sourceMeetingKeyToTargetMeetingKey == null) throw new ArgumentNullException(nameof(sourceMeetingKeyToTargetMeetingKey));


            // The first two filters ensure every source share's principal and key resolve, so the
            // indexers inside the matching lambda cannot fail on the source side. For every
            // remaining source share, the whole target is rescanned, which costs source count
            // times target count.
            return source
                .Where(sourceUserShare => sourceUserShare.Type == 'U'
                    ? sourceUserIdToLogin.ContainsKey(sourceUserShare.ID)
                    : sourceDepartmentIdToName.ContainsKey(sourceUserShare.ID))
                .Where(sourceUserShare => sourceUserShare.KeyType == 'T'
                    ? sourceTagKeyToTargetTagKey.ContainsKey(sourceUserShare.Key)
                    : sourceMeetingKeyToTargetMeetingKey.ContainsKey(sourceUserShare.Key))
                .Where(sourceUserShare => target
                    .Where(targetUserShare => targetUserShare.Type == 'U'
                        ? targetUserIdToLogin.ContainsKey(targetUserShare.ID)
                        : targetDepartmentIdToName.ContainsKey(targetUserShare.ID))
                    .Where(targetUserShare =>
                    {
                        // Checking Type before any lookup keeps each ID paired with the dictionary
                        // of its own kind. Checking KeyType first also selects the correct key
                        // mapping below.
                        if (targetUserShare.KeyType != sourceUserShare.KeyType ||
                            targetUserShare.Type != sourceUserShare.Type)
                        {
                            return false;
                        }

                        // Principals are compared by user login or department name, because
                        // numeric IDs are local to each system. The target side is safe to index
                        // because the preceding Where admitted only resolvable target shares.
                        string userOrDepartmentLoginSource = sourceUserShare.Type == 'U'
                                        ? sourceUserIdToLogin[sourceUserShare.ID]
                                        : sourceDepartmentIdToName[sourceUserShare.ID];
                        string userOrDepartmentLoginTarget = targetUserShare.Type == 'U'
                                        ? targetUserIdToLogin[targetUserShare.ID]
                                        : targetDepartmentIdToName[targetUserShare.ID];
                        if (userOrDepartmentLoginSource != userOrDepartmentLoginTarget)
                        {
                            return false;
                        }

                        // For example, a source share with KeyType 'T' and key 3, where tag 3 maps
                        // to target tag 8, matches only a target share whose key is 8.
                        if (targetUserShare.KeyType == 'T')
                        {
                            return targetUserShare.Key == sourceTagKeyToTargetTagKey[sourceUserShare.Key];
                        }
                        else
                        {
                            return targetUserShare.Key == sourceMeetingKeyToTargetMeetingKey[sourceUserShare.Key];
                        }
                    })
                    .ToList().Count == 0);
        }
    }
}
