using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    /// <summary>
    /// soap request.
    /// </summary>
    [YAXSerializeAs("Envelope")]
    public class SoapEnvelope
    {
        /// <summary>
        /// Header and body are created up front so callers can set auth and query parts without
        /// null checks.
        /// </summary>
        public SoapEnvelope()
        {
            this.Header = new SoapHeader();
            // Body has no DontSerializeIfNull, so an envelope always carries a Body element, even
            // an empty one.
            this.Body = new SoapBody();
        }

        /// <summary>
        /// Gets or sets the header element.
        /// </summary>
        /// <value>The header.</value>
        [YAXSerializeAs("Header"), YAXDontSerializeIfNull]
        public SoapHeader Header { get; set; }

        /// <summary>
        /// Gets or sets the body element.
        /// </summary>
        /// <value>The body.</value>
        [YAXSerializeAs("Body")]
        public SoapBody Body { get; set; }
    }
}
