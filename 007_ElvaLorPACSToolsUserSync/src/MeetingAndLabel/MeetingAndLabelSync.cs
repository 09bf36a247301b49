/*
 * Copies meetings, tags, tag assignments, offline tag assignments and user shares from the local
 * database to each configured remote database. Perform loads the local data and runs the
 * single-site checks on it. It then connects to and loads every remote, checks each one, and runs
 * the cross-site checks over all snapshots together; any reported result stops the run with a
 * console message before anything is written. For each remote it builds key translations (users by
 * lowercased login, departments by lowercased name, studies by UID, meetings and tags through the
 * mapping helpers), optionally removes what is gone locally, then adds and updates rows. Each
 * remote snapshot is edited in memory after every step, so later steps see the state the earlier
 * ones produced.
 */
namespace ElvaLor.PACS.Tools.UserSync.MeetingAndLabel
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using ElvaLor.PACS.Tools.MeetingsAndLabels.Consistency.Checks;
    using ElvaLor.PACS.Tools.MeetingsAndLabels.Database;
    using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;
    /// <summary>
    /// Owns the local SqlConnection from construction until Dispose. Remote connections are opened
    /// inside Perform, and each call to Perform reloads all data.
    /// </summary>
    internal sealed class MeetingAndLabelSync : IDisposable
    {
        /// <summary>
        /// Run against the local snapshot and against every remote snapshot. Perform only counts
        /// the results, so any result at all aborts the sync.
        /// </summary>
        private readonly List<ISingleSiteCheckable> checks;
        /// <summary>
        /// Each of these receives every remote snapshot plus the local one in a single list.
        /// </summary>
        private readonly List<ICrossSiteCheckable> crossSiteChecks;
        private Configuration configuration;
        /// <summary>
        /// Besides loading the local snapshot, Perform uses this connection to look up local study
        /// keys for UIDs that are only known on a remote.
        /// </summary>
        private SqlConnection localDatabase;
        public MeetingAndLabelSync(Configuration configuration)
        {
            // The null check runs first, so a null argument fails before any connection is opened.
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            localDatabase = ReadHelper.ConnectDB(configuration.databaseServer);
            ElvaLor.PACS.Tools.MeetingsAndLabels.Consistency.Configuration consistencyConfig =
                new ElvaLor.PACS.Tools.MeetingsAndLabels.Consistency.Configuration();
            // One consistency configuration is shared by every check that takes one. Perform never
            // acts on what a check finds; it only stops when the result list is non-empty.
            consistencyConfig.Mode = ElvaLor.PACS.Tools.MeetingsAndLabels.Consistency.Configuration.ExecutionMode.CHECK_ONLY;
            consistencyConfig.DepartmentForAutoPreserve = "";
            consistencyConfig.UserLoginForAutoPreserve = "";
            // All checks run even after one has reported, because ToList materializes the whole
            // SelectMany before the count is taken.
            this.checks = new List<ISingleSiteCheckable>
            {
                new CheckForOrphanedTag( consistencyConfig ),
                new CheckForDuplicateTagsByGUID( consistencyConfig ),
                new CheckForDuplicateTagsByNameAndOwner( consistencyConfig ),
                new CheckForTagWithDeletedMeeting( consistencyConfig ),
                new CheckForOrphanedMeeting( consistencyConfig ),
                new CheckForDuplicateMeetingsByGuid( consistencyConfig ),
                new CheckForDuplicateMeetingsByAttributes( consistencyConfig ),
                new CheckForTagAssignmentWhereStudyDoesNotExist(),
                new CheckForTagAssignmentWhereTagDoesNotExist(),
                new CheckForTagAssignmentWhereCreatorDoesNotExist( consistencyConfig ),
                new CheckForDuplicateTagAssignment(),
                new CheckForTagOfflineWhereTagDoesNotExist(),
                new CheckForTagOfflineWhereCreatorDoesNotExist( consistencyConfig ),
                new CheckForDuplicateTagOffline(),
                new CheckForUserShareWhereUserDoesNotExist( consistencyConfig ),
                new CheckForUserShareWhereDepartmentDoesNotExist( consistencyConfig ),
                new CheckForUserShareWhereTagDoesNotExist(),
                new CheckForUserShareWhereMeetingDoesNotExist()
            };
            this.crossSiteChecks = new List<ICrossSiteCheckable>
            {
                new CrossCheckForInconsistentTagGuid()
            };
        }
        /// <summary>
        /// Runs in a fixed order: all checks, then optional hard replace, then per-remote removal,
        /// addition and update. Each return statement leaves every database untouched.
        /// </summary>
        public void Perform()
        {
            // The label "localhost" is what the local snapshot is tagged with as its origin
            // server.
            MeetingsAndLabelData local = MeetingsAndLabelData.LoadFrom(localDatabase, "localhost");
            // The local check runs before any remote connection is opened, so an inconsistent
            // local database stops the run without touching a remote.
            if (checks.SelectMany(check => check.PerformCheck(local)).ToList().Count > 0)
            {
                Console.WriteLine("ABORTING DUE TO INCONSISTENT DATABASE");
                Console.WriteLine("--------------------------------------------------------------------------------");
                Console.WriteLine("Local database is in an inconsistent state. Please run Consistency.exe tool");
                Console.WriteLine("before trying to synchronize from this database.");
                return;
            }
            // Logins are lowercased here and in the remote maps, so users are matched across
            // databases case-insensitively. ToDictionary throws if two local users share a UserID.
            Dictionary<int, string> localUserKeysToLoginMap = local.Users.ToDictionary(u => u.UserID, u => u.Login.ToLower());
            // Department names are lowercased for the same case-insensitive matching used with
            // users.
            Dictionary<int, string> localDepartmentKeysToNameMap = local.Departments.ToDictionary(d => d.DepartmentID, d => d.Department.ToLower());
            // Every remote is connected and loaded before any of them is checked or written. A
            // connection or load failure on any server therefore ends the run before changes are
            // made anywhere.
            var allRemoteDatabasesWithData =
                configuration.servers
                .Select(serverInfo =>
                {
                    SqlConnection remoteDatabase = ReadHelper.ConnectDB(serverInfo);
                    MeetingsAndLabelData remote = MeetingsAndLabelData.LoadFrom(remoteDatabase, serverInfo.Server);
                    return (serverInfo, remoteDatabase, remote);
                }).ToList();
            // Every remote has to pass before any is changed. The first failing server aborts the
            // run, and its name is printed.
            foreach (var (serverInfo, remoteDatabase, remote) in allRemoteDatabasesWithData)
            {
                if (checks.SelectMany(check => check.PerformCheck(remote)).ToList().Count > 0)
                {
                    Console.WriteLine("ABORTING DUE TO INCONSISTENT DATABASE");
                    Console.WriteLine("--------------------------------------------------------------------------------");
                    Console.WriteLine($"Database on server {serverInfo.Server} is in an inconsistent state.");
                    Console.WriteLine("Please run Consistency.exe tool before trying to synchronize to this database.");
                    return;
                }
            }
            // The local snapshot is appended after all remotes in the list the cross-site checks
            // receive.
            List<MeetingsAndLabelData> allData = allRemoteDatabasesWithData.Select(e => e.remote).Append(local).ToList();
            // Cross-site checks compare the snapshots against one another. A result here stops the
            // run even when every database passed its own checks.
            if (crossSiteChecks.SelectMany(check => check.PerformCheck(allData)).ToList().Count > 0)
            {
                Console.WriteLine("ABORTING DUE TO INCONSISTENT DATABASE");
                Console.WriteLine("--------------------------------------------------------------------------------");
                Console.WriteLine("There are inconsistencies across the databases");
                Console.WriteLine("Please run Consistency.exe tool before trying to synchronize the databases.");
                return;
            }
            // if HardReplace-mode
            if(configuration.meetingsAndLabelSyncMode == MeetingAndLabelSyncMode.HardReplaceMeetings && !configuration.dryrun)
            {
                // Only used in hard replace mode and never on a dry run. On each remote, child
                // rows are deleted before meetings in this order: offline tag assignments, tag
                // assignments, user shares, tags of meetings, then the meetings themselves. The
                // snapshot is reloaded afterwards, so the later steps see the emptied remote. On a
                // dry run nothing here runs, and the later steps compare against the unchanged
                // remote.
                allRemoteDatabasesWithData =
                    allRemoteDatabasesWithData.Select(c =>
                    {
                        // Printed once per remote, before its deletions.
                        Console.WriteLine("Hard replace mode. Delete all Meetings and related data on remote.");
                        // Offline tag assignments are deleted only on a remote whose snapshot has
                        // IsPost7_1_14d set.
                        if(c.remote.IsPost7_1_14d)
                            ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveAllOfflineTagAssignmentsOfMeetings(c.remoteDatabase);
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveAllTagAssignmentsOfMeetings(c.remoteDatabase);
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveAllUserSharesOfMeetings(c.remoteDatabase);
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveAllTagsOfMeetings(c.remoteDatabase);
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveAllMeetings(c.remoteDatabase);
                        // The reload replaces the snapshot loaded earlier, whose meetings and
                        // related rows are now gone from the database.
                        MeetingsAndLabelData remote = MeetingsAndLabelData.LoadFrom(c.remoteDatabase, c.serverInfo.Server);
                        return (c.serverInfo, c.remoteDatabase, remote);
                    }).ToList();
            }
            // Every map built inside this loop belongs to one remote. The local snapshot is only
            // read here, so it stays the same for every remote.
            foreach (var (serverInfo, remoteDatabase, remote) in allRemoteDatabasesWithData)
            {
                // Inverts key-to-UID into UID-to-key. ToDictionary throws if two study keys share
                // a UID.
                var remoteStudyUIDToKey = remote.StudKeysToUIDs.ToDictionary(e => e.Value, e => e.Key);
                var localStudyUIDToKey = local.StudKeysToUIDs.ToDictionary(e => e.Value, e => e.Key);

                // check which studies are missing on local (but there are offline tags) and load them
                Dictionary<int, string> remoteStudyKeyToUID = remote.StudKeysToUIDs.
                    Concat(ReadHelper.GetStudyKeys(remoteDatabase, local.StudKeysToUIDs.Values.Where(suid => !remoteStudyUIDToKey.ContainsKey(suid)).ToList())).
                    Concat(ReadHelper.GetStudyKeys(remoteDatabase, local.OfflineTagAssignments.Select(to => to.StudyInstanceUID).Distinct().Where(suid => !remoteStudyUIDToKey.ContainsKey(suid)).ToList())).
                    Distinct()
                    .ToDictionary(e => e.Key, e => e.Value);
                // Mirror of the remote map built just above. Local study keys are extended with
                // studies that exist in the local database but not in the local snapshot, looked
                // up by UIDs that the remote knows (its study UIDs and its offline assignments'
                // UIDs). For example, if the remote knows UID U but the local snapshot does not,
                // and the local database has U under key 42, the pair (42, U) is added. Distinct
                // drops repeated pairs, and ToDictionary throws if one key ends up with two UIDs.
                Dictionary<int, string> localStudyKeyToUID = local.StudKeysToUIDs.
                    Concat(ReadHelper.GetStudyKeys(localDatabase, remote.StudKeysToUIDs.Values.Where(suid => !localStudyUIDToKey.ContainsKey(suid)).ToList())).
                    Concat(ReadHelper.GetStudyKeys(localDatabase, remote.OfflineTagAssignments.Select(to => to.StudyInstanceUID).Distinct().Where(suid => !localStudyUIDToKey.ContainsKey(suid)).ToList())).
                    Distinct()
                    .ToDictionary(e => e.Key, e => e.Value);
                // The inverses are rebuilt after the extension. The offline-to-assignment step
                // below looks up remote study keys by UID in this map.
                remoteStudyUIDToKey = remoteStudyKeyToUID.ToDictionary(e => e.Value, e => e.Key);
                localStudyUIDToKey = localStudyKeyToUID.ToDictionary(e => e.Value, e => e.Key);
                // Counts the extended local map, not just the local snapshot's studies.
                Console.WriteLine("Total of " + localStudyKeyToUID.Count + " studies.");

                Dictionary<int, string> remoteUserKeysToLoginMap = remote.Users.ToDictionary(u => u.UserID, u => u.Login.ToLower());
                // Turns logins returned by the update determinations into remote user IDs.
                // ToDictionary throws if two remote users have the same lowercased login.
                Dictionary<string, int> remoteLoginToUserId = remoteUserKeysToLoginMap.ToDictionary(e => e.Value, e => e.Key);

                Dictionary<int, string> remoteDepartmentKeysToNameMap = remote.Departments.ToDictionary(d => d.DepartmentID, d => d.Department.ToLower());

                Dictionary<int, int> localToRemoteUserIdMapping = MappingHelper.CreateUserIdMapping(local.Users, remote.Users);
                Dictionary<int, int> localToRemoteDepartmentIdMapping = MappingHelper.CreateDepartmentIdMapping(local.Departments, remote.Departments);
                // Combines the local snapshot's study keys with the extended remote map. The tag
                // assignment translation below indexes into it directly, so a local study key
                // without a remote entry throws there.
                IDictionary<int, int> localToRemoteStudyKeys = MappingHelper.MapStudyKeys(local.StudKeysToUIDs, remoteStudyKeyToUID);

                // if replace mode, delete on remote what was deleted locally
                if(configuration.meetingsAndLabelSyncMode == MeetingAndLabelSyncMode.ReplaceLabelsAndMeeting)
                {
                    // Replace mode: remote meetings that are missing locally are removed through
                    // RemoveFrom, which is given the dry-run flag. The removed meetings are then
                    // keyed by Key so the snapshot can be pruned to match.
                    var removedMeetingsDictionary = ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveFrom(RemoveHelper.DetermineRemoteMeetingsToRemoveFrom(local.Meetings, remote.Meetings, local.IsPost7_1_14, remote.IsPost7_1_14, localUserKeysToLoginMap, remoteUserKeysToLoginMap), remoteDatabase, serverInfo.Server, configuration.dryrun)
                        .ToDictionary(m => m.Key, m => m);
                    remote.Meetings.RemoveAll(meeting => removedMeetingsDictionary.ContainsKey(meeting.Key));
                    // Tags whose meeting was removed are rebuilt as new Tag objects with every
                    // value kept except a null meeting key. Other tags are kept as they are.
                    remote.Tags = remote.Tags.Select(remoteTag => (remoteTag.MeetingKey.HasValue && removedMeetingsDictionary.ContainsKey(remoteTag.MeetingKey.Value))
                            ? new Tag(remoteTag.OriginDatabase, remoteTag.Key, remoteTag.TagName, remoteTag.UserID, null, remoteTag.Guid, remoteTag.Timestamp)
                            : remoteTag
                        ).ToList();
                    // User shares with KeyType 'M' point at meetings, so those on removed meetings
                    // are dropped from the snapshot.
                    remote.UserShares.RemoveAll(remoteUserShare => remoteUserShare.KeyType == 'M' && removedMeetingsDictionary.ContainsKey(remoteUserShare.Key));
                    // The argument order here is remote-then-local, the reverse of most calls, so
                    // the map goes from remote to local keys. It is passed on only to
                    // DetermineUserSharesToRemove.
                    IDictionary<int, int> remoteToLocalMeetingKeyMapping = MappingHelper.MapKeys(
                        remote.Meetings, local.Meetings, local.IsPost7_1_14, remote.IsPost7_1_14, remoteUserKeysToLoginMap, localUserKeysToLoginMap);
                    // Tags are removed after meetings, so the list being compared already has the
                    // pruned meeting keys. Snapshot rows that refer to a removed tag are dropped
                    // just below.
                    var removedTagsDictionary = ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveFrom(RemoveHelper.DetermineRemoteTagsToRemoveFrom(local.Tags, remote.Tags, local.IsPost7_1_14, remote.IsPost7_1_14, localUserKeysToLoginMap, remoteUserKeysToLoginMap), remoteDatabase, configuration.dryrun)
                        .ToDictionary(tag => tag.Key, tag => tag);
                    remote.Tags.RemoveAll(tag => removedTagsDictionary.ContainsKey(tag.Key));
                    remote.OfflineTagAssignments.RemoveAll(tagOffline => removedTagsDictionary.ContainsKey(tagOffline.TagKey));
                    remote.TagAssignments.RemoveAll(tagAssignment => removedTagsDictionary.ContainsKey(tagAssignment.TagKey));
                    remote.UserShares.RemoveAll(remoteUserShare => remoteUserShare.KeyType == 'T' && removedTagsDictionary.ContainsKey(remoteUserShare.Key));

                    // Built after pruning, so removed tags have no entry. All three
                    // Determine*ToRemove calls below translate remote tag keys to local ones
                    // through this map.
                    Dictionary<int, int> remoteToLocalTagKeyMapping = MappingHelper.MapTagKeys(remote.Tags, local.Tags, remoteUserKeysToLoginMap, localUserKeysToLoginMap);

                    // remove tags assignments gotten removed locally
                    var remoteTagAssignmentsToRemove = RemoveHelper.DetermineTagAssignmentsToRemove(local.TagAssignments, local.OfflineTagAssignments, remote.TagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, remoteToLocalTagKeyMapping).ToList();
                    // The count is printed even on a dry run, but the delete only happens when
                    // dryrun is false.
                    Console.WriteLine("Found " + remoteTagAssignmentsToRemove.Count + " Tags Assignments on " + serverInfo.Server + " to remove.");
                    if(!configuration.dryrun)
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveFrom(remoteTagAssignmentsToRemove, remoteDatabase);
                    // The snapshot is pruned in both modes, so on a dry run later steps see the
                    // remote as if the delete had happened.
                    remote.TagAssignments.RemoveAll(remoteTagAssignment => remoteTagAssignmentsToRemove.Contains(remoteTagAssignment));
                    // Offline tags are handled only on a remote whose snapshot has IsPost7_1_14d
                    // set.
                    if(remote.IsPost7_1_14d)
                    {
                        // remove tags offline gotten removed locally
                        var remoteTagsOfflineToRemove = RemoveHelper.DetermineTagsOfflineToRemove(local.TagAssignments, local.OfflineTagAssignments, remote.OfflineTagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, remoteToLocalTagKeyMapping).ToList();
                        // Same pattern as the assignments: print, delete unless dry run, then
                        // prune the snapshot.
                        Console.WriteLine("Found " + remoteTagsOfflineToRemove.Count + " Tags Offline on " + serverInfo.Server + " to remove.");
                        if(!configuration.dryrun)
                            ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveFrom(remoteTagsOfflineToRemove, remoteDatabase);
                        remote.OfflineTagAssignments.RemoveAll(remoteTagOffline => remoteTagsOfflineToRemove.Contains(remoteTagOffline));
                    }

                    // remove user shares gotten removed locally
                    var remoteUserSharesToRemove = RemoveHelper.DetermineUserSharesToRemove(local.UserShares, remote.UserShares, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localDepartmentKeysToNameMap, remoteDepartmentKeysToNameMap, remoteToLocalTagKeyMapping, remoteToLocalMeetingKeyMapping).ToList();
                    // Only for user shares is the meeting key map used, because shares can point
                    // at meetings as well as tags.
                    Console.WriteLine("Found " + remoteUserSharesToRemove.Count + " User Shares on " + serverInfo.Server + " to remove");
                    if(!configuration.dryrun)
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.RemoveHelper.RemoveFrom(remoteUserSharesToRemove, remoteDatabase);
                    // Keyed by the share object itself, so this depends on UserShare equality.
                    // ToDictionary throws if the list holds two equal shares.
                    var remoteUserSharesToRemoveDictionary = remoteUserSharesToRemove.ToDictionary(e => e, e => e);
                    remote.UserShares.RemoveAll(userShare => remoteUserSharesToRemoveDictionary.ContainsKey(userShare));
                }

                // add or update remote-database
                // grant meetings
                remote.Meetings = ElvaLor.PACS.Tools.MeetingsAndLabels.Database.AddHelper.AddTo(MappingHelper.AdjustBaseTagUserIDs(AddHelper.DetermineMeetingsToAddTo(local.Meetings, remote.Meetings, local.IsPost7_1_14, remote.IsPost7_1_14, localUserKeysToLoginMap, remoteUserKeysToLoginMap), localToRemoteUserIdMapping),
                    remoteDatabase, serverInfo.Server,
                    local.IsPost7_1_14, remote.IsPost7_1_14, configuration.meetingsAndLabelSyncMode == MeetingAndLabelSyncMode.HardReplaceMeetings, configuration.dryrun)
                    .Concat(remote.Meetings).ToList();

                // determine mapping of local meeting IDs to remote meetingIDs...needed for the sub-entities which all use a meetingID, like tag-assignments...
                IDictionary<int, int> localMeetingKeyToRemoteMeetingKey;
                // At this point remote.Meetings holds the meetings returned by AddTo followed by
                // the existing ones, so newly added meetings can be mapped as well. AddTo also
                // receives whether hard replace mode is on. The mapping uses GUIDs only when both
                // snapshots have IsPost7_1_14 set; otherwise meetings are matched through the user
                // login maps.
                if(local.IsPost7_1_14 && remote.IsPost7_1_14)
                {
                    localMeetingKeyToRemoteMeetingKey = MappingHelper.MapKeysByGUID(local.Meetings, remote.Meetings);
                }
                else
                {
                    localMeetingKeyToRemoteMeetingKey = MappingHelper.MapMeetingKeysWithoutGUID(local.Meetings, remote.Meetings, localUserKeysToLoginMap, remoteUserKeysToLoginMap);
                }

                // grant tags
                remote.Tags = ElvaLor.PACS.Tools.MeetingsAndLabels.Database.AddHelper.AddTo(MappingHelper.AdjustMeetingKeys(MappingHelper.AdjustUserIDs(AddHelper.DetermineTagsToAddTo(local.Tags, remote.Tags, local.IsPost7_1_14, remote.IsPost7_1_14, localUserKeysToLoginMap, remoteUserKeysToLoginMap), localToRemoteUserIdMapping), localMeetingKeyToRemoteMeetingKey),
                    remoteDatabase, serverInfo.Server, local.IsPost7_1_14, remote.IsPost7_1_14, configuration.dryrun)
                    .Concat(remote.Tags).ToList();

                // remote.Tags now also contains the tags just added, so they get remote keys too.
                // The indexers below throw when a local tag has no entry in this map.
                Dictionary<int, int> localToRemoteTagKeys = MappingHelper.MapTagKeys(local.Tags, remote.Tags, localUserKeysToLoginMap, remoteUserKeysToLoginMap);
                // Each new assignment is rebuilt with remote study, tag and creator keys. A
                // missing key in any of the three maps throws KeyNotFoundException and ends the
                // run partway.
                List<TagAssignment> localTagAssignmentsTranslatedToRemoteKeys = AddHelper.DetermineTagAssignmentsToAddTo(local.TagAssignments, remote.TagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, localToRemoteTagKeys).Select(tagAssignment
                    => new TagAssignment(tagAssignment.OriginDatabase, localToRemoteStudyKeys[tagAssignment.StudyKey], localToRemoteTagKeys[tagAssignment.TagKey], localToRemoteUserIdMapping[tagAssignment.Creator], tagAssignment.CreationDate)
                ).ToList();

                // grant tag-assignments
                Console.WriteLine("Adding " + localTagAssignmentsTranslatedToRemoteKeys.Count + " tags assignments on " + serverInfo.Server + ".");
                // On a dry run only the count is printed.
                if(!configuration.dryrun)
                    ElvaLor.PACS.Tools.MeetingsAndLabels.Database.AddHelper.AddTagAssignments(remoteDatabase, localTagAssignmentsTranslatedToRemoteKeys);

                // Each pair's second item is a login; it is turned into a remote user ID through
                // remoteLoginToUserId.
                var localTagAssignmentsTranslatedToRemoteKeysToUpdate = SetHelper.DetermineTagAssignmentsToUpdate(local.TagAssignments, remote.TagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, localToRemoteTagKeys).ToList();
                Console.WriteLine("Updating " + localTagAssignmentsTranslatedToRemoteKeysToUpdate.Count + " tags assignments on " + serverInfo.Server + ".");
                // Pairs whose login does not exist on the remote are skipped without a message.
                if(!configuration.dryrun)
                    ElvaLor.PACS.Tools.MeetingsAndLabels.Database.UpdateHelper.UpdateCreatorOfTagAssignments(localTagAssignmentsTranslatedToRemoteKeysToUpdate.Where(e => remoteLoginToUserId.ContainsKey(e.Item2)).Select(e => (e.Item1, remoteLoginToUserId[e.Item2])).ToList());

                // grant tags offline as tag assignments
                var remoteTagsOfflineAsTagAssignment = AddHelper.DetermineTagsOfflineToAddAsAssignmentTo(local.OfflineTagAssignments, remote.TagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, localToRemoteTagKeys).ToList();
                Console.WriteLine("Adding " + remoteTagsOfflineAsTagAssignment.Count + " tags offline as tags assignments on " + serverInfo.Server + ".");
                // Local offline tags become ordinary assignments on the remote. The study key is
                // looked up by UID in the extended remote map, so a UID the remote database does
                // not have throws here.
                var remoteTagAssignmentsCausedByTagOffline = remoteTagsOfflineAsTagAssignment.Select(localTagOffline
                    => new TagAssignment(localTagOffline.OriginDatabase, remoteStudyUIDToKey[localTagOffline.StudyInstanceUID], localToRemoteTagKeys[localTagOffline.TagKey],
                    localToRemoteUserIdMapping[localTagOffline.Creator], localTagOffline.CreationDate)).ToList();
                if(!configuration.dryrun)
                    ElvaLor.PACS.Tools.MeetingsAndLabels.Database.AddHelper.AddTagAssignments(remoteDatabase, remoteTagAssignmentsCausedByTagOffline);
                // Finds local offline tags whose matching remote assignment needs its creator
                // updated, in the same way as the assignment update above.
                var remoteTagAssignmentsCausedByTagOfflineToUpdate = AddHelper.DetermineTagOfflinesWhereTheTagAssignmentNeedsToBeUpdate(local.OfflineTagAssignments, remote.TagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, localToRemoteTagKeys).ToList();
                Console.WriteLine("Updating " + remoteTagAssignmentsCausedByTagOfflineToUpdate.Count + " tags assignments that are offline locally on " + serverInfo.Server + ".");
                if(!configuration.dryrun)
                    ElvaLor.PACS.Tools.MeetingsAndLabels.Database.UpdateHelper.UpdateCreatorOfTagAssignments(remoteTagAssignmentsCausedByTagOfflineToUpdate.Where(e => remoteLoginToUserId.ContainsKey(e.Item2)).Select(e => (e.Item1, remoteLoginToUserId[e.Item2])).ToList());

                // grant tag-offline, when remote does support tags offline
                if(remote.IsPost7_1_14d)
                {
                    // Offline tags keep their study UID. Only the tag key and creator are
                    // translated to remote keys.
                    var localTagsOffline = AddHelper.DetermineTagsOfflineToAddTo(local.OfflineTagAssignments, remote.OfflineTagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, localToRemoteTagKeys)
                        .Select(tagOffline => new TagOffline(tagOffline.OriginDatabase, tagOffline.StudyInstanceUID, localToRemoteTagKeys[tagOffline.TagKey], localToRemoteUserIdMapping[tagOffline.Creator], tagOffline.CreationDate)).ToList();
                    // add missing tag offlines
                    Console.WriteLine("Adding " + localTagsOffline.Count + " tags offline on " + serverInfo.Server + ".");
                    if(!configuration.dryrun)
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.AddHelper.AddTagsOffline(remoteDatabase, localTagsOffline);
                    // update tag offline
                    var localTagsOfflineToUpdate = SetHelper.DetermineTagOfflinesToUpdate(local.OfflineTagAssignments, remote.OfflineTagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, localToRemoteTagKeys).ToList();
                    // Creator updates use the same login-to-remote-ID step, again dropping logins
                    // that are unknown on the remote.
                    Console.WriteLine("Updating " + localTagsOfflineToUpdate.Count + " tags offlines on " + serverInfo.Server + ".");
                    if(!configuration.dryrun)
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.UpdateHelper.UpdateCreatorOfTagOfflines(localTagsOfflineToUpdate.Where(e => remoteLoginToUserId.ContainsKey(e.Item2)).Select(e => (e.Item1, remoteLoginToUserId[e.Item2])).ToList());
                    // grant missing tag-assignments as tags offline
                    var localTagAssignmentsToTagOffline = AddHelper.DetermineTagAssignmentsToAddAsOfflineTo(local.TagAssignments, remote.OfflineTagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, localToRemoteTagKeys).ToList();
                    Console.WriteLine("Adding " + localTagAssignmentsToTagOffline.Count + " tag assignments as tags offline on " + serverInfo.Server + ".");
                    // Local assignments become offline tags on the remote. Their study key is
                    // turned back into a UID through the extended local map.
                    List<TagOffline> remoteTagOfflineAssignmentsToTagOffline = localTagAssignmentsToTagOffline.Select(tagAssignment => new TagOffline(tagAssignment.OriginDatabase, localStudyKeyToUID[tagAssignment.StudyKey], localToRemoteTagKeys[tagAssignment.TagKey],
                        localToRemoteUserIdMapping[tagAssignment.Creator], tagAssignment.CreationDate)).ToList();
                    if(!configuration.dryrun)
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.AddHelper.AddTagsOffline(remoteDatabase, remoteTagOfflineAssignmentsToTagOffline);
                    // update tags offline that are tag assignments locally
                    var localTagAssignmentsToTagOfflineToUpdate = AddHelper.DetermineTagAssignmentsWhereTheTagOfflineNeedsToBeUpdates(local.TagAssignments, remote.OfflineTagAssignments, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localStudyKeyToUID, remoteStudyKeyToUID, localToRemoteTagKeys).ToList();
                    // Remote offline tags that correspond to local assignments get their creators
                    // updated in the same way.
                    Console.WriteLine("Updating " + localTagAssignmentsToTagOfflineToUpdate.Count + " tags offline that are assignments locally on " + serverInfo.Server + ".");
                    if(!configuration.dryrun)
                        ElvaLor.PACS.Tools.MeetingsAndLabels.Database.UpdateHelper.UpdateCreatorOfTagOfflines(localTagAssignmentsToTagOfflineToUpdate.Where(e => remoteLoginToUserId.ContainsKey(e.Item2)).Select(e => (e.Item1, remoteLoginToUserId[e.Item2])).ToList());
                }

                // grant user-shares
                var localUserSharesToRemote = AddHelper.DetermineUserSharesToAddTo(local.UserShares, remote.UserShares, localUserKeysToLoginMap, remoteUserKeysToLoginMap, localDepartmentKeysToNameMap, remoteDepartmentKeysToNameMap, localToRemoteTagKeys, localMeetingKeyToRemoteMeetingKey)
                    .Select(us => new UserShare(us.OriginDatabase, us.KeyType, us.KeyType == 'T' ? localToRemoteTagKeys[us.Key] : localMeetingKeyToRemoteMeetingKey[us.Key], us.Type, us.Type == 'U' ? localToRemoteUserIdMapping[us.ID] : localToRemoteDepartmentIdMapping[us.ID])).ToList();
                // The shares were translated just above. KeyType 'T' keys go through the tag map
                // and any other KeyType through the meeting map. Type 'U' IDs go through the user
                // map and any other Type through the department map. A missing key throws.
                Console.WriteLine("Adding " + localUserSharesToRemote.Count + " user shares on " + serverInfo.Server + ".");
                if(!configuration.dryrun)
                    ElvaLor.PACS.Tools.MeetingsAndLabels.Database.AddHelper.AddUserShares(remoteDatabase, localUserSharesToRemote);
                // update remote to local
                if(local.IsPost7_1_14 && remote.IsPost7_1_14)
                {
                    // Existing meetings and tags are updated only when both snapshots have
                    // IsPost7_1_14 set. Otherwise remote rows that already exist keep their
                    // values.
                    ElvaLor.PACS.Tools.MeetingsAndLabels.Database.UpdateHelper.UpdateIn(
                        MappingHelper.AdjustBaseTagUserIDs(UpdateHelper.DetermineMeetingsToUpdateIn(local.Meetings, remote.Meetings), localToRemoteUserIdMapping),
                        remoteDatabase, serverInfo.Server, configuration.dryrun);

                    // As on the add path, tag user IDs are translated first and meeting keys
                    // second.
                    ElvaLor.PACS.Tools.MeetingsAndLabels.Database.UpdateHelper.UpdateIn(
                        MappingHelper.AdjustMeetingKeys(MappingHelper.AdjustUserIDs(
                            UpdateHelper.DetermineTagsToUpdateIn(local.Tags, remote.Tags), localToRemoteUserIdMapping), localMeetingKeyToRemoteMeetingKey),
                        remoteDatabase, serverInfo.Server, configuration.dryrun);
                }
            }
            // Reached only when no check aborted and every remote was processed.
            Console.WriteLine("Done");
        }

        /// <summary>
        /// Disposes only the local connection opened by the constructor.
        /// </summary>
        public void Dispose()
        {
            localDatabase.Dispose();
        }
    }
}
