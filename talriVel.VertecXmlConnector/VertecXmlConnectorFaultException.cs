using talriVel.VertecXmlConnector.SoapElements;
using System;

namespace talriVel.VertecXmlConnector
{
    /// <summary>
    /// vertec xml connector fault exception.
    /// </summary>
    public class VertecXmlConnectorFaultException : Exception
    {
        /// <summary>
        /// Gets the fault as specified by the SOAP standard (http://www.w3.org/TR/2000/NOTE-SOAP-20000508/).
        /// </summary>
        /// <value>The fault.</value>
        public SoapFault Fault { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VertecXmlConnectorFaultException"/> class.
        /// </summary>
        /// <param name="fault">The fault.</param>
        public VertecXmlConnectorFaultException(SoapFault fault)
        {
            // The fault is stored as given and never copied or checked, so it may be null; the
            // exception message stays the default one.
            this.Fault = fault;
        }
    }
}
