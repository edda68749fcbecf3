using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    /// <summary>
    /// soap header.
    /// </summary>
    public class SoapHeader
    {
        /// <summary>
		/// Gets or sets the basic auth element.
		/// </summary>
		/// <value>The basic auth.</value>
        [YAXSerializeAs("BasicAuth")]
        public SoapBasicAuth BasicAuth { get; set; }
    }
}
