/*
 * Logger that discards every message; Connector uses it until another logger is set.
 */
namespace talriVel.VertecXmlConnector
{
	internal class NoneLogger : IConnectorLogger
	{
		public void Log(ConnectorLogLevel level, string message)
		{
			// Intentionally left black
		}
	}
}
