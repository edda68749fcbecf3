namespace mineTia
{
    /// <summary>
    /// The kind of a sync job; the values index ConfigTypes.ObjectTypesHumanReadable.
    /// </summary>
    public enum SyncObjectType
    {
        VertecAddress_OutlookContact = 0,
        VertecActivity_OutlookCalendar = 1,
        VertecAbsence_OutlookCalendar = 2,
        VertecActivity_OutlookTasks = 3
    }

    public enum SyncType
    {
        VertecToOutlook = 0
    }

    public enum SyncState
    {
        Waiting,
        Running
    }

    public enum ErrorState
    {
        Successful,
        Error
    }

    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }
}
