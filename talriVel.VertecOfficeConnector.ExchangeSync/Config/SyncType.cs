namespace talriVel.VertecOfficeConnector.ExchangeSync.Config
{
    /// <summary>
    /// Values are stored by number in the config JSON; keep them stable.
    /// </summary>
    public enum SyncType
    {
        Contacts = 0,       // sync targetVertecfolder into outlook contacts folder
        Calendar = 1,       // sync targetVertecfolder into outlook calendars folder
        Absences = 2        // sync targetVertecFolder into outlook absence calendar folder
    }

}
