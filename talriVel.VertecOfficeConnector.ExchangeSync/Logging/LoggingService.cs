/*
 * Writes application log messages through a log4net logger that is configured from a
 * log4net.config file next to the executing assembly. Every Log overload, including the exception
 * and object variants, ends in the severity switch, so text is built before it reaches a log
 * level.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace talriVel.VertecOfficeConnector.ExchangeSync.Logging
{
    public class LoggingService
    {
        /// <summary>
        /// Static, so all LoggingService instances share one logger, and each new instance
        /// reassigns it.
        /// </summary>
        static log4net.ILog _log;

        public LoggingService()
        {


            // The path comes from the assembly location rather than the working directory, so the
            // config is found wherever the process starts.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "log4net.config")));
            _log = log4net.LogManager.GetLogger(typeof(LoggingService));

        }

        public bool IsDebugEnabled()
        {
            return _log.IsDebugEnabled;
        }

        public void Log(LogSeverity severity, string message)
        {

            // A severity without a case here is dropped without output.
            switch (severity)
            {
                case LogSeverity.Debug:
                    {
                        _log.Debug(message);
                    }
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



        public void Log(LogSeverity severity, System.Exception exception)
        {

            Log(severity, string.Empty, exception);

        }

        public void Log(LogSeverity severity, string message, System.Exception exception)
        {
            // Example: "Sync failed" becomes "Sync failed Exception: <Message> InnerException:
            // <inner exception text> StackTrace: <trace>". With the exception-only overload the
            // text starts with a space.
            message = string.Format("{0} Exception: {1} InnerException: {2}  StackTrace: {3}", message, exception.Message, exception.InnerException, exception.StackTrace);
            Log(severity, message);
        }


        public void LogObject(LogSeverity severity, string message, System.Object obj)
        {
            String objString = JsonConvert.SerializeObject(obj);
            Log(severity, message + ": object as JSON: " + objString);
        }
    }
}
