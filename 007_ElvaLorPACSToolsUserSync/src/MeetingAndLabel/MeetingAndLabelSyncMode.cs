namespace ElvaLor.PACS.Tools.UserSync.MeetingAndLabel
{
    /// <summary>
    /// Sync modes, ordered from least to most destructive for local data; only the hard mode clears
    /// every local label and meeting.
    /// </summary>
    enum MeetingAndLabelSyncMode
    {
        /// <summary>
        /// Adds the missing labels and meeting but does not delete any existing meetings.
        /// </summary>
        AddLabelsAndMeetings,
        /// <summary>
        /// Replaces locals labels with remote one. Local meeting are removed if required on glis or ris, but not deleted remotely.
        /// </summary>
        ReplaceLabelsAndMeeting,
        /// <summary>
        /// Does remove all local labels and meeting.
        /// </summary>
        HardReplaceMeetings
    }
}
