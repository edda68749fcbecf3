using System;

namespace talriVel.VertecXmlConnector
{
    /// <summary>
    /// vertec xml connector field exception.
    /// </summary>
    public class VertecXmlConnectorFieldException : VertecXmlConnectorException
    {
        /// <summary>
        /// Name of the field whose value was rejected, kept so callers can report it without
        /// parsing the message.
        /// </summary>
        public string FieldName { get; private set; }
        /// <summary>
        /// The offending value as passed in; it may be null, and it is held by reference, not
        /// copied.
        /// </summary>
        public object FieldValue { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VertecXmlConnectorFieldException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public VertecXmlConnectorFieldException(string fieldName, object fieldValue, string message) : base(message)
        {
            FieldName = fieldName;
            FieldValue = fieldValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VertecXmlConnectorFieldException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public VertecXmlConnectorFieldException(string fieldName, object fieldValue, string message, Exception innerException) : base(message, innerException)
        {
            FieldName = fieldName;
            FieldValue = fieldValue;
        }
    }
}
