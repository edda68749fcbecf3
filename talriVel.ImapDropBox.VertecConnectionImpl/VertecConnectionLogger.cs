/*
 * Adapts the connector's logging interface to the shared logging service. Each connector log level
 * is translated to a shared severity, and the message is forwarded to the injected service
 * unchanged.
 */
namespace talriVel.ImapDropBox.VertecConnectionImpl
{
    internal class VertecConnectionLogger : VertecXmlConnector.IConnectorLogger
    {
        private Shared.ILoggingService _loggingService;

        public VertecConnectionLogger(Shared.ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public void Log(VertecXmlConnector.ConnectorLogLevel level, string message)
        {
            Shared.LogSeverity severity;
            switch (level)
            {
                case VertecXmlConnector.ConnectorLogLevel.Error:
                    severity = Shared.LogSeverity.Error;
                    break;

                case VertecXmlConnector.ConnectorLogLevel.Debug:
                    severity = Shared.LogSeverity.Debug;
                    break;

                // Info is the one level whose shared name differs, becoming Information.
                case VertecXmlConnector.ConnectorLogLevel.Info:
                    severity = Shared.LogSeverity.Information;
                    break;

                case VertecXmlConnector.ConnectorLogLevel.Warning:
                    severity = Shared.LogSeverity.Warning;
                    break;

                // Any value outside the four handled levels throws instead of logging, so a level
                // added to the connector enum needs its own case here.
                default:
                    throw new System.Exception("Unknown ConnectorLogLevel.");
            }
            _loggingService.Log(severity, message);
        }
    }
}
