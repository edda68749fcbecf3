namespace talriVel.VertecOfficeConnector.ExchangeSync.Logging
{
    /// <summary>
    /// severity of a log entry
    /// </summary>
    public enum LogSeverity
    {
        /// <summary>
        /// Ordered by rising severity.
        /// </summary>
        Debug = 0,
        Information = 1,
        Warning = 2,
        Error = 3
    }
}
