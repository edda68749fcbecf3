/*
 * Appends timestamped lines to a text file under the user's local application data folder.
 * Messages below a minimum level are dropped; that level defaults to Warning and can be changed at
 * run time.
 */
using System;
using System.IO;

namespace mineTia
{
    internal static class Logger
    {
        internal static LogLevel _logLevel = LogLevel.Warning;
        internal static void SetLogLevel(LogLevel level)
        {
            _logLevel = level;
        }
#pragma warning disable HAA0101 // Array allocation for params parameter
        internal static void Log(LogLevel level, string text)
        {
            // Relies on the enum's order, where a larger value is more severe.
            if (level < _logLevel)
            {
                return;
            }
            var line = $"{DateTime.Now} - {level.ToString()} - {text}\n";
            File.AppendAllText(GetFileName(), line);
        }

        /// <summary>
        /// Creates the folder on demand on every call, so the first log line needs no setup.
        /// </summary>
        private static string GetFileName()
        {
            var fileName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var path = Path.Combine(fileName+ @"\talriVel\VertecOfficeConnector\OutlookAddInLog.txt");
            var dirToCheck = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirToCheck))
                Directory.CreateDirectory(dirToCheck);
            return path;
        }
#pragma warning restore HAA0101 // Array allocation for params parameter
    }
}
