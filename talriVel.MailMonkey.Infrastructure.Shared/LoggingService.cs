/*
 * Implements ILoggingService on top of log4net. Each Log overload ends in the string version,
 * which maps LogSeverity to the matching log4net call. GetLatestLogs finds the file that the first
 * file appender on the root logger writes to. It reads the whole file and returns its last 50
 * lines, newest first. With no file appender configured, it returns an empty string.
 */
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class LoggingService : ILoggingService
    {
        /// <summary>
        /// Static, yet every constructor call assigns it again. log4net hands back the same logger
        /// for the same type, so all instances write through one logger.
        /// </summary>
        private static ILog _log;

        public LoggingService()
        {
            _log = LogManager.GetLogger(typeof(LoggingService));
        }

        public string GetLatestLogs()
        {
            var logFileLines = "";

            var logfile = GetLogfile();
            // No file appender means nothing to read, so the empty string goes back at once.
            if (logfile == string.Empty)
            {
                return logFileLines;
            }

            // FileShare.ReadWrite lets the read go ahead while log4net still holds the file open
            // for writing.
            using (var stream = new FileStream(logfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(stream, Encoding.UTF8))
            {
                logFileLines = sr.ReadToEnd();
            }

            string[] allLines = logFileLines.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            var reverseLines = allLines.Skip(Math.Max(0, allLines.Count() - 50)).Reverse();

            var sb = new StringBuilder();
            foreach (string line in reverseLines)
            {
                sb.Append(line).Append(Environment.NewLine);
            }

            return sb.ToString();
        }

        private string GetLogfile()
        {
            // Looks only at appenders attached to the root logger and takes the first FileAppender
            // among them.
            FileAppender fileAppender = ((Hierarchy)log4net.LogManager.GetRepository())
                                    .Root.Appenders
                                    .OfType<FileAppender>()
                                    .FirstOrDefault();

            if (fileAppender == null)
            {
                return string.Empty;
            }

            return fileAppender.File;
        }

        public void Log(LogSeverity severity, string message)
        {
            // A severity without a case falls to default and is dropped without being logged.
            switch (severity)
            {
                case LogSeverity.Debug:
                    _log.Debug(message);
                    break;

                case LogSeverity.Information:
                    _log.Info(message);
                    break;

                case LogSeverity.Warning:
                    _log.Warn(message);
                    break;

                case LogSeverity.Error:
                    _log.Error(message);
                    break;

                default:
                    break;
            }
            
        }

        public void Log(LogSeverity severity, Exception exception)
        {
            Log(severity, string.Empty, exception);
        }

        public void Log(LogSeverity severity, string message, Exception exception)
        {
            // Folds the exception's message, its inner exception as text, and its stack trace into
            // one line. The exception-only overload passes an empty message, so the line then
            // starts with a space.
            message = $"{message} Exception: {exception.Message} InnerException: {exception.InnerException}  StackTrace: {exception.StackTrace}";

            Log(severity, message);
        }
    }
}
