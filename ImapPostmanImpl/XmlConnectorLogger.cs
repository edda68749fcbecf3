/*
 * Implements IConnectorLogger by discarding every log message at any level.
 */
using talriVel.VertecXmlConnector;

namespace ImapPostmanImpl
{
    internal class XmlConnectorLogger : IConnectorLogger
    {
        public void Log(ConnectorLogLevel level, string message)
        {
        }

    }
}
