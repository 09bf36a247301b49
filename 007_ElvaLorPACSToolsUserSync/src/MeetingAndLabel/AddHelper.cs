using System;
using System.Collections.Generic;
using System.Linq;
using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.UserSync.MeetingAndLabel
{
    public static class AddHelper
    {
        /// <summary>
        /// When both databases are post 7.1.14, meetings are matched by Guid. Otherwise they are
        /// matched on content, with user ids translated to logins. Results are materialised with
        /// ToList, so the comparison runs once, here.
        /// </summary>
        public static IEnumerable<Meeting> DetermineMeetingsToAddTo(
            this IEnumerable<Meeting> localMeetings,
            IEnumerable<Meeting> remoteMeetings,
            bool localPost7_1_14,
            bool remotePost7_1_14,
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin)
        {

            // Null maps or sets are rejected up front. The delegated comparisons cannot be relied
            // on to report which argument was missing.
            if (localMeetings == null)
            {
                throw new ArgumentNullException(nameof(localMeetings));
            }

            if (remoteMeetings == null)
            {
                throw new ArgumentNullException(nameof(remoteMeetings));
            }
            
            if (localUserIdToLogin == null)
            {
                throw new ArgumentNullException(nameof(localUserIdToLogin));
            }

            if (remoteUserIdToLogin == null)
            {
                throw new ArgumentNullException(nameof(remoteUserIdToLogin));
            }
            
            // Guid matching is used only when both sides carry Guids. A single older database
            // forces content matching for both sides.
            if (localPost7_1_14 && remotePost7_1_14)
            {
                return localMeetings.DetermineMeetingsToAddByGuidTo(remoteMeetings)
                    .ToList();
            }
            
            return localMeetings.DetermineMeetingsToAddWithoutGuidTo(remoteMeetings, localUserIdToLogin, remoteUserIdToLogin)
                .ToList();
        }

        /// <summary>
        /// Uses the Guid attribute to determine which Meetings in <paramref name="localMeetings"/> need to be added to <paramref name="remoteMeetings"/>
        /// </summary>
        /// <param name="localMeetings">The source set of Meetings.</param>
        /// <param name="remoteMeetings">The destination set of Meetings.</param>
        /// <returns>The Meetings in <paramref name="localMeetings"/> that need to be added to
        /// <paramref name="remoteMeetings"/>.</returns>
        public static IEnumerable<Meeting> DetermineMeetingsToAddByGuidTo(
            this IEnumerable<Meeting> localMeetings, IEnumerable<Meeting> remoteMeetings)
        {
            return SetHelper.DetermineByGuidElementsThatAreMissingIn(localMeetings, remoteMeetings);
        }
        
        /// <summary>
        /// Uses the title, creation date, date, duration, and description of the Meetings in <paramref name="localMeetings"/> as
        /// well as the unmapped attributes to determine which Meetings in <paramref name="localMeetings"/> need to be added to
        /// <paramref name="remoteMeetings"/>.  This method will longer be needed once we are no longer syncing Pre 7.1.14 to
        /// Post 7.1.4.
        /// </summary>
        /// <param name="localMeetings">The source set of Meetings.</param>
        /// <param name="remoteMeetings">The destination set of Meetings.</param>
        /// <returns>The Meetings that need to be added to <paramref name="remoteMeetings"/>.</returns>
        public static IEnumerable<Meeting> DetermineMeetingsToAddWithoutGuidTo(
            this IEnumerable<Meeting> localMeetings, 
            IEnumerable<Meeting> remoteMeetings,
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin )
        {
            return SetHelper.DetermineMissingMeetingsIn(localMeetings, remoteMeetings, localUserIdToLogin, remoteUserIdToLogin);    
        }

        /// <summary>
        /// Determines which Tags need to be added to the remote SQL instance based on the local and remote instances
        /// </summary>
        public static IEnumerable<Tag> DetermineTagsToAddTo(
            this IEnumerable<Tag> localTags,
            IEnumerable<Tag> remoteTags,
            bool localPost7_1_14,
            bool remotePost7_1_14,
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin)
        {

            // The same rule applies as for meetings: Guids are used only when both databases are
            // post 7.1.14.
            if (localPost7_1_14 && remotePost7_1_14)
            {
                return localTags.DetermineTagsToAddByGuidTo(remoteTags)
                    .ToList();
            }
            
            return localTags.DetermineTagsToAddWithoutGuidTo(remoteTags, localUserIdToLogin, remoteUserIdToLogin)
                .ToList();
        }

        /// <summary>
        /// Uses the Guid attribute to determine which Tags in <paramref name="localTags"/> need to be added to
        /// <paramref name="remoteTags"/>.
        /// </summary>
        /// <param name="localTags">The source set of Tags.</param>
        /// <param name="remoteTags">The destination in which to add Tags.</param>
        /// <returns>The Tags needed to be added to <paramref name="remoteTags"/>.</returns>
        public static IEnumerable<Tag> DetermineTagsToAddByGuidTo(
            this IEnumerable<Tag> localTags, IEnumerable<Tag> remoteTags)
        {
            return SetHelper.DetermineByGuidElementsThatAreMissingIn(localTags, remoteTags);
        }

        /// <summary>
        /// Uses the color, name, favorite, and shared of the Tags in <paramref name="localTags"/> to determine which Tags
        /// need to be added to <paramref name="remoteTags"/>.
        /// </summary>
        /// <param name="localTags">The source set of Tags.</param>
        /// <param name="remoteTags">The destination set of Tags.</param>
        /// <returns>The Tags that need to be added to <paramref name="remoteTags"/>.</returns>
        public static IEnumerable<Tag> DetermineTagsToAddWithoutGuidTo(
            this IEnumerable<Tag> localTags,
            IEnumerable<Tag> remoteTags,
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin)
        {
            return SetHelper.DetermineMissingTagsIn(localTags, remoteTags, localUserIdToLogin, remoteUserIdToLogin);
        }

        /// <summary>
        /// Determines which Tag Assignments need to be added to the remote instance
        /// </summary>
        public static IEnumerable<TagAssignment> DetermineTagAssignmentsToAddTo(
            this IEnumerable<TagAssignment> localTagAssignments, 
            IEnumerable<TagAssignment> remoteTagAssignments, 
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin,
            IDictionary<int, string> localStudyKeyToUID, 
            IDictionary<int, string> remoteStudyKeyToUID, 
            IDictionary<int, int> localTagKeyToRemoteTagKey)
        {

            return SetHelper.DetermineMissingTagAssignmentsIn(localTagAssignments, remoteTagAssignments, localUserIdToLogin, remoteUserIdToLogin, localStudyKeyToUID, remoteStudyKeyToUID, 
                localTagKeyToRemoteTagKey );
        }
        
        /// <summary>
        /// Determines which Tag Offlines need to be added to the remote instance
        /// </summary>
        public static IEnumerable<TagOffline> DetermineTagsOfflineToAddTo(
            this IEnumerable<TagOffline> localTagsOffline, 
            IEnumerable<TagOffline> remoteTagsOffline, 
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin,
            IDictionary<int, string> localStudyKeyToUID, 
            Dictionary<int, string> remoteStudyKeyToUID, 
            IDictionary<int, int> localTagKeyToRemoteTagKey)
        {

            return SetHelper.DetermineMissingTagOfflinesIn(localTagsOffline, remoteTagsOffline, localUserIdToLogin, remoteUserIdToLogin, localStudyKeyToUID, remoteStudyKeyToUID, 
                localTagKeyToRemoteTagKey );
        }

        /// <summary>
        /// This function determines which <see cref="TagAssignment"/>s in <paramref name="localTagAssignments"/> are
        /// missing from <paramref name="remoteTagsOffline"/>.
        /// Only those <see cref="TagAssignment"/>s which are not missing the <see cref="Study"/> assigned to, the <see cref="Tag"/> 
        /// applies, the <i>creator</i> is present on the remote instance, and the <see cref="TagOffline"/> is not present at all 
        /// within <paramref name="remoteTagsOffline"/>.
        /// </summary>
        public static IEnumerable<TagAssignment> DetermineTagAssignmentsToAddAsOfflineTo(
            this IEnumerable<TagAssignment> localTagAssignments,
            IEnumerable<TagOffline> remoteTagsOffline,
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin,
            IDictionary<int, string> localStudyKeyToUID, 
            Dictionary<int, string> remoteStudyKeyToUID, 
            IDictionary<int, int> localTagKeyToRemoteTagKey)
        {
            IDictionary<int, int> localToRemoteStudyKeys = MappingHelper.MapStudyKeys(localStudyKeyToUID, remoteStudyKeyToUID);

            // Remote offline rows whose creator has no remote login are dropped before keying.
            // ToDictionary throws ArgumentException if two kept remote rows share the same study
            // UID and tag key.
            Dictionary<(string studyUID, int tagKey), TagOffline> remoteTagOfflineHashMap = remoteTagsOffline
                .Where( remoteTagOffline => remoteUserIdToLogin.ContainsKey(remoteTagOffline.Creator) )
                .ToDictionary( remoteTagOffline => (remoteTagOffline.StudyInstanceUID, remoteTagOffline.TagKey),
                               remoteTagOffline => remoteTagOffline );
            
            // The filters run in this order because the last one indexes localStudyKeyToUID and
            // localTagKeyToRemoteTagKey. Moving it earlier would throw KeyNotFoundException on
            // unmapped keys. The result is deferred, so the filters run on each enumeration.
            return localTagAssignments
                .Where( localTagAssignment => localStudyKeyToUID.ContainsKey( localTagAssignment.StudyKey ) )
                .Where( localTagAssignment => localTagKeyToRemoteTagKey.ContainsKey( localTagAssignment.TagKey ) )
                .Where( localTagAssignment => localUserIdToLogin.ContainsKey( localTagAssignment.Creator ) )
                .Where( localTagAssignment => !localToRemoteStudyKeys.ContainsKey( localTagAssignment.StudyKey ) )
                .Where( localTagAssignment => 
                    !remoteTagOfflineHashMap.ContainsKey( (localStudyKeyToUID[localTagAssignment.StudyKey], 
                        localTagKeyToRemoteTagKey[localTagAssignment.TagKey]) ) );
        }
        
        /// <summary>
        /// This function determines which <see cref="TagAssignment"/>s in <paramref name="localTagAssignments"/> need to 
        /// update their <i>creator</i> which their offline counterparts based off 
        /// if they are not missing the <see cref="Study"/> assigned to, the <see cref="Tag"/> 
        /// applies, the creator is present on the remote instance, and if they are associated with the same <i>creator</i>
        /// on the remote instance.
        /// If the <see cref="TagAssignment"/> is associated with the same <i>creator</i> both remote and locally, then the 
        /// <see cref="TagAssignment"/> doesn't need to be updated.  Otherwise, the 
        /// <see cref="Tuple{T1, T2}"/> of <see cref="TagAssignment"/> -> <see cref="TagOffline"/> in <paramref name="localTagAssignments"/> 
        /// and <paramref name="remoteTagsOffline"/> respectively as well as the <i>target</i> creator is returned.
        /// </summary>
        public static IEnumerable<(TagOffline remoteTagOffline, string targetCreator)> DetermineTagAssignmentsWhereTheTagOfflineNeedsToBeUpdates(
            this IEnumerable<TagAssignment> localTagAssignments,
            IEnumerable<TagOffline> remoteTagsOffline, 
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin,
            IDictionary<int, string> localStudyKeyToUID, 
            Dictionary<int, string> remoteStudyKeyToUID, 
            IDictionary<int, int> localTagKeyToRemoteTagKey)
        {
            
            IDictionary<int, int> localToRemoteStudyKeys = MappingHelper.MapStudyKeys(localStudyKeyToUID, remoteStudyKeyToUID);
            
            // This is built the same way as in DetermineTagAssignmentsToAddAsOfflineTo, so both
            // methods agree on which remote offline rows count. A duplicate study UID and tag key
            // pair throws here too.
            Dictionary<(string studyUID, int tagKey), TagOffline> remoteTagOfflineHashMap = remoteTagsOffline
                .Where( remoteTagOffline => remoteUserIdToLogin.ContainsKey(remoteTagOffline.Creator) )
                .ToDictionary( remoteTagOffline => (remoteTagOffline.StudyInstanceUID, remoteTagOffline.TagKey),
                               remoteTagOffline => remoteTagOffline );
            
            var results = localTagAssignments
                .Where( localTagAssignment => localStudyKeyToUID.ContainsKey( localTagAssignment.StudyKey ) )
                .Where( localTagAssignment => localTagKeyToRemoteTagKey.ContainsKey( localTagAssignment.TagKey ) )
                .Where( localTagAssignment => localUserIdToLogin.ContainsKey( localTagAssignment.Creator ) )
                .Where( localTagAssignment => !localToRemoteStudyKeys.ContainsKey( localTagAssignment.StudyKey ) )
                .Where( localTagAssignment => 
                    remoteTagOfflineHashMap.ContainsKey( (localStudyKeyToUID[localTagAssignment.StudyKey], 
                        localTagKeyToRemoteTagKey[localTagAssignment.TagKey]) ) )
                .Where( localTagAssignment =>
                {
                    // The earlier ContainsKey filter ensures this lookup is present. The same
                    // lookup is repeated in the Select because the Where does not pass the offline
                    // row along.
                    var remoteTagOffline = remoteTagOfflineHashMap[(localStudyKeyToUID[localTagAssignment.StudyKey],
                        localTagKeyToRemoteTagKey[localTagAssignment.TagKey])];

                    string localCreator = localUserIdToLogin[localTagAssignment.Creator];
                    string remoteCreator = remoteUserIdToLogin[remoteTagOffline.Creator];

                    return localCreator != remoteCreator;
                })
                .Select( localTagAssignment =>
                {
                    var remoteTagOffline = remoteTagOfflineHashMap[(localStudyKeyToUID[localTagAssignment.StudyKey],
                        localTagKeyToRemoteTagKey[localTagAssignment.TagKey])];

                    string localCreator = localUserIdToLogin[localTagAssignment.Creator];

                    // The local creator's login is the target, so the remote offline row is
                    // rewritten to match the local side.
                    return (remoteTagOffline, localCreator);
                } ) ;

            return results;
        }
        
        /// <summary>
        /// This function determines which <see cref="TagOffline"/>s in <paramref name="localTagsOffline"/> are
        /// missing from <paramref name="remoteTagAssignments"/>.
        /// Only those <see cref="TagOffline"/>s which are not missing the <see cref="Study"/> assigned to, the <see cref="Tag"/> 
        /// applies, the <i>creator</i> is present on the remote instance, and the <see cref="TagAssignment"/> is not present at all 
        /// within <paramref name="remoteTagAssignments"/>.
        /// </summary>
        public static IEnumerable<TagOffline> DetermineTagsOfflineToAddAsAssignmentTo(
            this IEnumerable<TagOffline> localTagsOffline,
            IEnumerable<TagAssignment> remoteTagAssignments,
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin,
            IDictionary<int, string> localStudyKeyToUID, 
            IDictionary<int, string> remoteStudyKeyToUID, 
            Dictionary<int, int> localTagKeyToRemoteTagKey )
        {
            // Inverting the map assumes each remote study UID appears under only one key. A
            // repeated UID makes ToDictionary throw.
            var remoteStudyUIDToKey = remoteStudyKeyToUID.ToDictionary(e => e.Value, e => e.Key);
            
            // A key only needs to be present, so both key and value are the same pair. Distinct
            // runs first, so several remote assignments with the same study and tag do not throw.
            Dictionary<(int studyKey, int tagKey), (int studyKey, int tagKey)> remoteTagAssignmentsHashMap = 
                remoteTagAssignments
                    .Where( remoteTagAssignment => remoteUserIdToLogin.ContainsKey(remoteTagAssignment.Creator) )
                    .Select( remoteTagAssignment => (remoteTagAssignment.StudyKey, remoteTagAssignment.TagKey) )
                    .Distinct()
                    .ToDictionary( remoteTagAssignment => remoteTagAssignment, remoteTagAssignment => remoteTagAssignment );
            
            return localTagsOffline
                .Where(localTagOffline => localUserIdToLogin.ContainsKey(localTagOffline.Creator))
                .Where(localTagOffline => localTagKeyToRemoteTagKey.ContainsKey(localTagOffline.TagKey))
                .Where(localTagOffline => remoteStudyUIDToKey.ContainsKey( localTagOffline.StudyInstanceUID))
                .Where(localTagOffline => 
                    !remoteTagAssignmentsHashMap.ContainsKey( (remoteStudyUIDToKey[localTagOffline.StudyInstanceUID],
                        localTagKeyToRemoteTagKey[localTagOffline.TagKey]) ) );
        }
        
        /// <summary>
        /// This function determines which <see cref="TagOffline"/>s in <paramref name="localTagsOffline"/> need to 
        /// update their <i>creator</i> which their offline counterparts based off 
        /// if they are not missing the <see cref="Study"/> assigned to, the <see cref="Tag"/> 
        /// applies, the creator is present on the remote instance, and if they are associated with the same <i>creator</i>
        /// on the remote instance.
        /// If the <see cref="TagOffline"/> is associated with the same <i>creator</i> both remote and locally, then the 
        /// <see cref="TagOffline"/> doesn't need to be updated.  Otherwise, the 
        /// <see cref="Tuple{T1, T2}"/> of <see cref="TagOffline"/> -> <see cref="TagAssignment"/> in <paramref name="localTagsOffline"/> 
        /// and <paramref name="remoteTagAssignments"/> respectively as well as the <i>target</i> <i>creator</i> is returned.
        /// </summary>
        public static IEnumerable<(TagAssignment remoteTagAssignment, string targetCreator)> DetermineTagOfflinesWhereTheTagAssignmentNeedsToBeUpdate(
            this IEnumerable<TagOffline> localTagsOffline,
            IEnumerable<TagAssignment> remoteTagAssignments,
            IDictionary<int, string> localUserIdToLogin,
            IDictionary<int, string> remoteUserIdToLogin,
            IDictionary<int, string> localStudyKeyToUID, 
            IDictionary<int, string> remoteStudyKeyToUID, 
            Dictionary<int, int> localTagKeyToRemoteTagKey )
        {
            var remoteStudyUIDToKey = remoteStudyKeyToUID.ToDictionary(e => e.Value, e => e.Key);
            
            // Of several remote assignments with the same study UID and tag key only the first is
            // kept, so ToDictionary does not throw. remoteStudyKeyToUID is indexed directly, so a
            // remote assignment whose study key is not mapped throws KeyNotFoundException.
            Dictionary<(string studyUID, int tagKey), TagAssignment> remoteTagAssignmentsHashMap = 
                remoteTagAssignments
                    .Where( remoteTagAssignment => remoteUserIdToLogin.ContainsKey(remoteTagAssignment.Creator) )
                    .Select( remoteTagAssignment => (studyUID: remoteStudyKeyToUID[remoteTagAssignment.StudyKey], 
                                                      tagKey: remoteTagAssignment.TagKey,
                                                        remoteTagAssignment))
                    .DistinctBy( remoteTagAssignment => (remoteTagAssignment.studyUID, remoteTagAssignment.tagKey) )
                    .ToDictionary( remoteTagAssignment => (remoteTagAssignment.studyUID, remoteTagAssignment.tagKey), 
                                   remoteTagAssignment => remoteTagAssignment.remoteTagAssignment );
            
            var results = localTagsOffline
                .Where(localTagOffline => localUserIdToLogin.ContainsKey(localTagOffline.Creator))
                .Where(localTagOffline => localTagKeyToRemoteTagKey.ContainsKey(localTagOffline.TagKey))
                .Where(localTagOffline => remoteStudyUIDToKey.ContainsKey( localTagOffline.StudyInstanceUID))
                .Where(localTagOffline => 
                    remoteTagAssignmentsHashMap.ContainsKey( (localTagOffline.StudyInstanceUID,
                        localTagKeyToRemoteTagKey[localTagOffline.TagKey]) ) )
                .Where( localTagOffline =>
                {
                    var remoteTagAssignment = remoteTagAssignmentsHashMap[(localTagOffline.StudyInstanceUID,
                        localTagKeyToRemoteTagKey[localTagOffline.TagKey])];

                    string localCreator = localUserIdToLogin[localTagOffline.Creator];
                    string remoteCreator = remoteUserIdToLogin[remoteTagAssignment.Creator];

                    // Login comparison is used for the same reason as in the assignment-to-offline
                    // path. Matching logins need no update.
                    return localCreator != remoteCreator;
                })
                .Select( localTagOffline =>
                {
                    var remoteTagAssignment = remoteTagAssignmentsHashMap[(localTagOffline.StudyInstanceUID,
                        localTagKeyToRemoteTagKey[localTagOffline.TagKey])];

                    string localCreator = localUserIdToLogin[localTagOffline.Creator];

                    // The local offline row's creator login becomes the target for the remote
                    // assignment.
                    return (remoteTagAssignment, localCreator);
                } );

            return results;
        }
        
        /// <summary>
        /// Shares are matched through logins, department names and the tag and meeting key maps,
        /// because ids and keys differ between the databases.
        /// </summary>
        public static IEnumerable<UserShare> DetermineUserSharesToAddTo(
            this IEnumerable<UserShare> localUserShares, 
            IEnumerable<UserShare> remoteUserShares,
            IDictionary<int, string> localUserIdToLogin, 
            IDictionary<int, string> remoteUserIdToLogin, 
            IDictionary<int, string> localDepartmentIdToName, 
            IDictionary<int, string> remoteDepartmentIdToName,
            IDictionary<int, int> localTagKeyToRemoteTagKey, 
            IDictionary<int, int> localMeetingKeyToRemoteMeetingKey)
        {
            return SetHelper.DetermineMissingUserSharesIn(localUserShares, remoteUserShares, localUserIdToLogin, 
                remoteUserIdToLogin, localDepartmentIdToName, remoteDepartmentIdToName, localTagKeyToRemoteTagKey, 
                localMeetingKeyToRemoteMeetingKey);
        }
    }
}
