/*
 * Logging contract with severities ordered from Debug (0) to Error (3). Its overloads log a
 * message, an exception, both, or a message with an object, and one call returns the latest logs
 * as a string.
 */
using System;

namespace talriVel.ImapDropBox.Shared
{
    public enum LogSeverity
    {
        Debug = 0,
        Information = 1,
        Warning = 2,
        Error = 3
    }
    public interface ILoggingService
    {
        void LogObject(LogSeverity severity, string message, object obj);

        void Log(LogSeverity severity, string message);

        void Log(LogSeverity severity, Exception exception);

        void Log(LogSeverity severity, string message, Exception exception);

        string GetLatestLogs();
    }
}
