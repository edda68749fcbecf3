/*
 * Writes application messages through log4net and reads back the newest part of the log file that
 * log4net writes. The three message-and-exception Log overloads and LogObject each build a single
 * string and pass it to Log(severity, message), which picks the log4net level. GetLatestLogs asks
 * GetLogfile for the path of the root logger's first file appender, then reads that file directly.
 */
using talriVel.ImapDropBox.Shared;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace talriVel.ImapDropBox.LoggingServiceImpl
{
    /// <summary>
    /// Implements logging using log4net
    /// </summary>
    public class LoggingService : ILoggingService
    {
        /// <summary>
        /// Static, so all instances share one logger; each constructor reassigns it.
        /// </summary>
        static ILog _log;

        /// <summary>
        /// Constructor
        /// </summary>
        public LoggingService()
        {
            _log = LogManager.GetLogger(typeof(LoggingService));
        }

        public string GetLatestLogs()
        {
            var logfile = GetLogfile();

            string logfileText;
            // FileShare.ReadWrite lets the file be read while log4net still holds it open for
            // writing. An empty path from GetLogfile makes this constructor throw.
            using (FileStream fs = new FileStream(logfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader streamReader = new StreamReader(fs, Encoding.UTF8))
            {
                logfileText = streamReader.ReadToEnd();
            }

            var lines = logfileText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // With 120 lines, 70 are skipped and 50 are kept; with 30, Max gives 0, so all 30 are
            // kept. A trailing newline leaves an empty last element, which comes first after
            // Reverse.
            var latestLines = lines.Skip(Math.Max(0, lines.Count() - 50)).Reverse(); /*last 50 lines with latest on top*/

            var logTxt = new StringBuilder();
            foreach (var line in latestLines)
            {
                logTxt.Append(line).Append(Environment.NewLine);
            }
            return logTxt.ToString();
        }

        /// <summary>
        /// Finds the logfile containing the latest logs
        /// </summary>
        private string GetLogfile()
        {
            // RollingFileAppender derives from FileAppender, so it matches here too.
            var fileAppender = ((Hierarchy)LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
            var logfile = fileAppender?.File ?? string.Empty;
            return logfile;
        }

        public void Log(LogSeverity severity, string message)
        {
            // Any severity other than these four logs nothing.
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
            }
        }

        public void Log(LogSeverity severity, Exception exception)
        {
            this.Log(severity, String.Empty, exception);
        }

        public void Log(LogSeverity severity, string message, Exception exception)
        {
            // InnerException is formatted with its ToString, so its text includes its own stack
            // trace.
            message = $"{message} Exception: {exception.Message} InnerException: {exception.InnerException}  StackTrace: {exception.StackTrace}";
            this.Log(severity, message);
        }

        public void LogObject(LogSeverity severity, string message, object obj)
        {
            var objectAsJson = JsonConvert.SerializeObject(obj);
            this.Log(severity, message + ": object as JSON: " + objectAsJson);
        }
    }
}
