/*
 * Severity levels, ascending in steps of ten, and the interface that receives connector log
 * messages.
 */
namespace talriVel.VertecXmlConnector
{
    public enum ConnectorLogLevel
    {
        Debug = 0,
        Info = 10,
        Warning = 20,
        Error = 30
    }

    public interface IConnectorLogger
    {
        void Log(ConnectorLogLevel level, string message);
    }
}
