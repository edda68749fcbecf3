using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using Microsoft.Exchange.WebServices.Data;

namespace talriVel.VertecOfficeConnector.ExchangeSync.Sync
{
    /// <summary>
    /// This class is used to write Exchange debug informations to the logging-library.
    /// </summary>
    public class TraceListener : ITraceListener
    {
        LoggingService _loggingService;

        /// <summary>
        /// Bridges the Exchange Web Services tracing hook to the logger.
        /// </summary>
        public TraceListener(LoggingService loggingService)
        {
            this._loggingService = loggingService;
        }

        public void Trace(string traceType, string traceMessage)
        {
            // Logged at Debug level, so it only shows up when debug logging is enabled.
            _loggingService.Log(LogSeverity.Debug, "Exchange-TraceType: " + traceType + " Exchange-TraceMessage: " + traceMessage);
        }
    }
}
