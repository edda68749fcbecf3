/*
 * Exception type holding a message and, optionally, a wrapped cause, passed straight to Exception.
 */
using System;

namespace talriVel.VertecXmlConnector
{
    public class VertecXmlConnectorException : Exception
    {
        public VertecXmlConnectorException(string message) : base(message)
        { }

        /// <summary>
        /// The wrapped exception becomes InnerException, so the original failure and its stack
        /// trace are kept.
        /// </summary>
        public VertecXmlConnectorException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
