/*
 * Logging contract with severity-based message, exception and combined overloads, plus reading
 * back recent log text.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface ILoggingService
    {
        void Log(LogSeverity severity, string message);
        void Log(LogSeverity severity, Exception exception);
        void Log(LogSeverity severity, string message, Exception exception);
        string GetLatestLogs();
    }
}
