/*
 * Works out which remote meetings, tags, tag assignments, offline tags and user shares have no
 * local counterpart, so that they can be removed on the remote side. Each method reads the remote
 * collection against the local one. Records are matched through lookup tables rather than by raw
 * integer keys: creator ids become logins, study keys become instance UIDs, and remote tag keys
 * become local ones. Meetings and tags are compared by guid only when both localPost7_1_14 and
 * remotePost7_1_14 are true, and through the login maps otherwise. The tag-assignment and
 * offline-tag results are deferred LINQ queries, so the dictionaries passed in are read again each
 * time a result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.UserSync.MeetingAndLabel
{
    /// <summary>
    /// Holds no state; the meeting and tag methods are extension methods on the local collection,
    /// so a call reads as local.Determine...From(remote).
    /// </summary>
    public static class RemoveHelper
    {
        /// <summary>
        /// Checks all four reference arguments before choosing a strategy, so a null login map is
        /// reported here even when the guid path, which never uses those maps, is taken.
        /// </summary>
        public static IEnumerable<Meeting> DetermineRemoteMeetingsToRemoveFrom( this IEnumerable<Meeting> localMeetings, IEnumerable<Meeting> remoteMeetings, bool localPost7_1_14, bool remotePost7_1_14, IDictionary<int, string> localUserIdToLogin, IDictionary<int, string> remoteUserIdToLogin )
        {
            if ( localMeetings == null )
            {
                throw new ArgumentNullException( nameof( localMeetings ) );
            }
            if ( remoteMeetings == null )
            {
                throw new ArgumentNullException( nameof( remoteMeetings ) );
            }
            if ( localUserIdToLogin == null )
            {
                throw new ArgumentNullException( nameof( localUserIdToLogin ) );
            }
            if ( remoteUserIdToLogin == null )
            {
                throw new ArgumentNullException( nameof( remoteUserIdToLogin ) );
            }

            // Guid matching needs both flags to be true; if either side is not post7_1_14,
            // matching falls back to the login maps.
            if ( localPost7_1_14 && remotePost7_1_14 )
            {
                return localMeetings.DetermineRemoteMeetingsToRemoveByGuidFrom( remoteMeetings );
            }
            else
            {
                return localMeetings.DetermineRemoteMeetingsToRemoveWithoutGuidFrom( remoteMeetings, localUserIdToLogin, remoteUserIdToLogin );
            }
        }

        public static IEnumerable<Meeting> DetermineRemoteMeetingsToRemoveByGuidFrom( this IEnumerable<Meeting> localMeetings, IEnumerable<Meeting> remoteMeetings )
        {
            return remoteMeetings.DetermineByGuidElementsThatAreMissingIn( localMeetings );
        }

        public static IEnumerable<Meeting> DetermineRemoteMeetingsToRemoveWithoutGuidFrom( this IEnumerable<Meeting> localMeetings, IEnumerable<Meeting> remoteMeetings, IDictionary<int, string> localUserIdToLogin, IDictionary<int, string> remoteUserIdToLogin )
        {
            // The remote collection is the receiver here, so the remote login map is passed ahead
            // of the local one, the reverse of this method's own parameter order.
            return remoteMeetings.DetermineMissingMeetingsIn( localMeetings, remoteUserIdToLogin, localUserIdToLogin );
        }

        /// <summary>
        /// Follows the meeting version step for step, with the same null checks and the same flag
        /// test.
        /// </summary>
        public static IEnumerable<Tag> DetermineRemoteTagsToRemoveFrom( this IEnumerable<Tag> localTags, IEnumerable<Tag> remoteTags, bool localPost7_1_14, bool remotePost7_1_14, IDictionary<int, string> localUserIdToLogin, IDictionary<int, string> remoteUserIdToLogin )
        {
            if ( localTags == null )
            {
                throw new ArgumentNullException( nameof( localTags ) );
            }
            if ( remoteTags == null )
            {
                throw new ArgumentNullException( nameof( remoteTags ) );
            }
            if ( localUserIdToLogin == null )
            {
                throw new ArgumentNullException( nameof( localUserIdToLogin ) );
            }
            if ( remoteUserIdToLogin == null )
            {
                throw new ArgumentNullException( nameof( remoteUserIdToLogin ) );
            }

            if ( localPost7_1_14 && remotePost7_1_14 )
            {
                return localTags.DetermineRemoteTagsToRemoveByGuidFrom( remoteTags );
            }
            else
            {
                return localTags.DetermineRemoteTagsToRemoveWithoutGuidFrom( remoteTags, localUserIdToLogin, remoteUserIdToLogin );
            }
        }

        public static IEnumerable<Tag> DetermineRemoteTagsToRemoveByGuidFrom( this IEnumerable<Tag> localTags, IEnumerable<Tag> remoteTags )
        {
            return remoteTags.DetermineByGuidElementsThatAreMissingIn( localTags );
        }

        public static IEnumerable<Tag> DetermineRemoteTagsToRemoveWithoutGuidFrom( this IEnumerable<Tag> localTags, IEnumerable<Tag> remoteTags, IDictionary<int, string> localUserIdToLogin, IDictionary<int, string> remoteUserIdToLogin )
        {
            // As with meetings, the remote tags are the receiver and the remote login map comes
            // before the local one.
            return remoteTags.DetermineMissingTagsIn( localTags, remoteUserIdToLogin, localUserIdToLogin );
        }

        /// <summary>
        /// Returns the remote tag assignments whose local counterpart, online or offline, cannot be
        /// found, comparing them on a triple of study, local tag key and creator login.
        /// </summary>
        public static IEnumerable<TagAssignment> DetermineTagAssignmentsToRemove( IEnumerable<TagAssignment> localTagAssignments, IEnumerable<TagOffline> localTagsOffline, IEnumerable<TagAssignment> remoteTagAssignments, IDictionary<int, string> localUserIdToLogin, IDictionary<int, string> remoteUserIdToLogin, IDictionary<int, string> localStudyKeyToUID, IDictionary<int, string> remoteStudyKeyToUID, IDictionary<int, int> remoteTagsKeyToLocalTagKey )
        {
            if ( localTagAssignments == null )
            {
                throw new ArgumentNullException( nameof( localTagAssignments ) );
            }
            if ( localTagsOffline == null )
            {
                throw new ArgumentNullException( nameof( localTagsOffline ) );
            }
            if ( remoteTagAssignments == null )
            {
                throw new ArgumentNullException( nameof( remoteTagAssignments ) );
            }
            if ( localUserIdToLogin == null )
            {
                throw new ArgumentNullException( nameof( localUserIdToLogin ) );
            }
            if ( remoteUserIdToLogin == null )
            {
                throw new ArgumentNullException( nameof( remoteUserIdToLogin ) );
            }
            if ( localStudyKeyToUID == null )
            {
                throw new ArgumentNullException( nameof( localStudyKeyToUID ) );
            }
            if ( remoteStudyKeyToUID == null )
            {
                throw new ArgumentNullException( nameof( remoteStudyKeyToUID ) );
            }
            if ( remoteTagsKeyToLocalTagKey == null )
            {
                throw new ArgumentNullException( nameof( remoteTagsKeyToLocalTagKey ) );
            }

            // Local study keys are turned into remote ones so that local assignments can be
            // indexed by the same study key that remote assignments carry.
            IDictionary<int, int> localToRemoteStudyKeys = MappingHelper.MapStudyKeys( localStudyKeyToUID, remoteStudyKeyToUID );
            // Local assignments whose study has no remote counterpart, or whose creator has no
            // login, are dropped because they could never match. Example: local study 4 mapped to
            // remote study 7, tag 5, creator id 2 with login alice gives the key (7, 5, alice).
            // ToDictionary throws ArgumentException if two local assignments yield the same
            // triple.
            var localTagAssignmentsHashMap = localTagAssignments
                .Where( localTagAssignment => localToRemoteStudyKeys.ContainsKey( localTagAssignment.StudyKey ) )
                .Where( localTagAssignment => localUserIdToLogin.ContainsKey( localTagAssignment.Creator ) )
                .ToDictionary( localTagAssignment => Tuple.Create( localToRemoteStudyKeys[ localTagAssignment.StudyKey ], localTagAssignment.TagKey, localUserIdToLogin[ localTagAssignment.Creator ] ), localTagAssignment => localTagAssignment );
            // Offline tags carry a study instance UID instead of a study key, so they are keyed by
            // UID. They sit in a list, so each lookup below is a linear scan using Tuple value
            // equality.
            var localTagsOfflineHashMap = localTagsOffline
                .Where( localTagOffline => localUserIdToLogin.ContainsKey( localTagOffline.Creator ) )
                .Select( localTagOffline => Tuple.Create( localTagOffline.StudyInstanceUID, localTagOffline.TagKey, localUserIdToLogin[ localTagOffline.Creator ] ) )
                .ToList();

            // Remote assignments whose creator has no login are never returned. Because && binds
            // tighter than ||, an assignment is returned when its remote tag key has no local tag,
            // or when its triple is in neither the local index nor the offline list. Example:
            // remote study 7 with tag 3 mapped to local tag 5 and creator alice stays if (7, 5,
            // alice) is indexed. remoteStudyKeyToUID is read only when that index misses, and it
            // throws KeyNotFoundException if the remote study key is absent.
            return remoteTagAssignments
                .Where( remoteTagAssigment => remoteUserIdToLogin.ContainsKey( remoteTagAssigment.Creator ) )
                .Where( remoteTagAssigment => !remoteTagsKeyToLocalTagKey.ContainsKey( remoteTagAssigment.TagKey ) || !localTagAssignmentsHashMap.ContainsKey( Tuple.Create( remoteTagAssigment.StudyKey, remoteTagsKeyToLocalTagKey[ remoteTagAssigment.TagKey ], remoteUserIdToLogin[ remoteTagAssigment.Creator ] ) ) && !localTagsOfflineHashMap.Contains( Tuple.Create( remoteStudyKeyToUID[ remoteTagAssigment.StudyKey ], remoteTagsKeyToLocalTagKey[ remoteTagAssigment.TagKey ], remoteUserIdToLogin[ remoteTagAssigment.Creator ] ) ) );
        }

        /// <summary>
        /// Returns the remote offline tags that have no local counterpart, either as an assignment
        /// or as an offline tag, matched on study instance UID, local tag key and creator login.
        /// </summary>
        public static IEnumerable<TagOffline> DetermineTagsOfflineToRemove( IEnumerable<TagAssignment> localTagAssignments, IEnumerable<TagOffline> localTagsOffline, IEnumerable<TagOffline> remoteTagsOffline, IDictionary<int, string> localUserIdToLogin, IDictionary<int, string> remoteUserIdToLogin, IDictionary<int, string> localStudyKeyToUID, IDictionary<int, string> remoteStudyKeyToUID, IDictionary<int, int> remoteTagsKeyToLocalTagKey )
        {
            if ( localTagAssignments == null )
            {
                throw new ArgumentNullException( nameof( localTagAssignments ) );
            }
            if ( localTagsOffline == null )
            {
                throw new ArgumentNullException( nameof( localTagsOffline ) );
            }
            if ( remoteTagsOffline == null )
            {
                throw new ArgumentNullException( nameof( remoteTagsOffline ) );
            }
            if ( localUserIdToLogin == null )
            {
                throw new ArgumentNullException( nameof( localUserIdToLogin ) );
            }
            if ( remoteUserIdToLogin == null )
            {
                throw new ArgumentNullException( nameof( remoteUserIdToLogin ) );
            }
            if ( localStudyKeyToUID == null )
            {
                throw new ArgumentNullException( nameof( localStudyKeyToUID ) );
            }
            if ( remoteStudyKeyToUID == null )
            {
                throw new ArgumentNullException( nameof( remoteStudyKeyToUID ) );
            }
            if ( remoteTagsKeyToLocalTagKey == null )
            {
                throw new ArgumentNullException( nameof( remoteTagsKeyToLocalTagKey ) );
            }
            IDictionary<int, int> localToRemoteStudyKeys = MappingHelper.MapStudyKeys( localStudyKeyToUID, remoteStudyKeyToUID );
            // Local assignments are keyed by their study's UID so they compare directly with
            // offline tags. localStudyKeyToUID must hold the study key of every local assignment
            // whose creator has a login, or the indexer throws KeyNotFoundException; a repeated
            // triple makes ToDictionary throw.
            var localTagAssignmentsHashMap = localTagAssignments
                .Where( localTagAssignment => localUserIdToLogin.ContainsKey( localTagAssignment.Creator ) )
                .ToDictionary( localTagAssignment => Tuple.Create( localStudyKeyToUID[ localTagAssignment.StudyKey ], localTagAssignment.TagKey, localUserIdToLogin[ localTagAssignment.Creator ] ), localTagAssignment => localTagAssignment );
            // Unlike in the assignment method, offline tags are held in a dictionary here, so
            // lookups are hashed and duplicate triples throw ArgumentException.
            var localTagsOfflineHashMap = localTagsOffline
                .Where( localTagOffline => localUserIdToLogin.ContainsKey( localTagOffline.Creator ) )
                .ToDictionary( localTagOffline => Tuple.Create( localTagOffline.StudyInstanceUID, localTagOffline.TagKey, localUserIdToLogin[ localTagOffline.Creator ] ), localTagOffline => localTagOffline );

            // Remote offline tags with no local tag mapping or no creator login are left out
            // entirely and so are never removed. This differs from assignments, where an unmapped
            // tag key leads to removal.
            return remoteTagsOffline
                .Where( remoteTagOffline => remoteTagsKeyToLocalTagKey.ContainsKey( remoteTagOffline.TagKey ) )
                .Where( remoteTagOffline => remoteUserIdToLogin.ContainsKey( remoteTagOffline.Creator ) )
                .Where( remoteTagOffline => !localTagAssignmentsHashMap.ContainsKey( Tuple.Create( remoteTagOffline.StudyInstanceUID, remoteTagsKeyToLocalTagKey[ remoteTagOffline.TagKey ], remoteUserIdToLogin[ remoteTagOffline.Creator ] ) ) && !localTagsOfflineHashMap.ContainsKey( Tuple.Create( remoteTagOffline.StudyInstanceUID, remoteTagsKeyToLocalTagKey[ remoteTagOffline.TagKey ], remoteUserIdToLogin[ remoteTagOffline.Creator ] ) ) );
        }

        /// <summary>
        /// Unlike the other public entry points, this one checks no arguments itself. It passes the
        /// remote shares as receiver, each remote map ahead of its local counterpart, followed by
        /// the remote-to-local tag and meeting key maps.
        /// </summary>
        public static IEnumerable<UserShare> DetermineUserSharesToRemove( IEnumerable<UserShare> localUserShares, IEnumerable<UserShare> remoteUserShares, IDictionary<int, string> localUserIdToLogin, IDictionary<int, string> remoteUserIdToLogin, IDictionary<int, string> localDepartmentIdToName, IDictionary<int, string> remoteDepartmentIdToName, IDictionary<int, int> remoteTagKeyToLocalTagKey, IDictionary<int, int> remoteMeetingKeyToLocalMeetingKey )
        {
            return remoteUserShares.DetermineMissingUserSharesIn( localUserShares, remoteUserIdToLogin, localUserIdToLogin, remoteDepartmentIdToName, localDepartmentIdToName, remoteTagKeyToLocalTagKey, remoteMeetingKeyToLocalMeetingKey );
        }
    }
}
