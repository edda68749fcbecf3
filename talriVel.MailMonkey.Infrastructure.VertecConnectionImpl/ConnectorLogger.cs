/*
 * Adapts the connector library's logging interface to the application's logging service: each
 * connector log level is translated into an application severity, then the message is forwarded.
 */
using talriVel.MailMonkey.Infrastructure.Shared;

namespace talriVel.MailMonkey.Infrastructure.VertecConnectionImpl
{
    internal class ConnectorLogger : talriVel.VertecXmlConnector.IConnectorLogger
    {
        ILoggingService _loggingService;

        public ConnectorLogger(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public void Log(talriVel.VertecXmlConnector.ConnectorLogLevel level, string message)
        {
            // Starting at Error means any level not matched below, through the default branch, is
            // logged as an error.
            LogSeverity severity = LogSeverity.Error;
            switch(level)
            {
                case talriVel.VertecXmlConnector.ConnectorLogLevel.Debug:
                    severity = LogSeverity.Debug;
                    break;
                case talriVel.VertecXmlConnector.ConnectorLogLevel.Info:
                    severity = LogSeverity.Information;
                    break;
                case talriVel.VertecXmlConnector.ConnectorLogLevel.Error:
                    severity = LogSeverity.Error;
                    break;
                default:
                    break;
            }
            // The message passes through unchanged; only the level is translated.
            _loggingService.Log(severity, message);
        }
    }
}
