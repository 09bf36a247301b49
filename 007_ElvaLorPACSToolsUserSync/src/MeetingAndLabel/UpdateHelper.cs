/*
 * Exposes the shared SetHelper.DetermineElementsToUpdateIn comparison as extension methods typed
 * for Meeting and Tag collections, called on the local collection with the remote collection as
 * argument.
 */
using System.Collections.Generic;
using ElvaLor.PACS.Tools.MeetingsAndLabels.Model;

namespace ElvaLor.PACS.Tools.UserSync.MeetingAndLabel
{
    public static class UpdateHelper
    {

        public static IEnumerable<Meeting> DetermineMeetingsToUpdateIn(this IEnumerable<Meeting> localMeetings, IEnumerable<Meeting> remoteMeetings) =>
            SetHelper.DetermineElementsToUpdateIn(localMeetings, remoteMeetings);

        public static IEnumerable<Tag> DetermineTagsToUpdateIn(this IEnumerable<Tag> localTags, IEnumerable<Tag> remoteTags) =>
            SetHelper.DetermineElementsToUpdateIn(localTags, remoteTags);

    }
}
