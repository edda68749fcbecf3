using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    /// <summary>
    /// soap query. Part of the body of the request.
    /// </summary>
    public class SoapQuery
    {
        /// <summary>
        /// Gets or sets the selection elemnt. Needs to be present in each query.
        /// </summary>
        /// <value>The selection.</value>
        [YAXElementOrder(1)]
        public SoapSelection Selection { get; set; }

        /// <summary>
        /// Gets or sets the result def, specfifying the output. Is optional.
        /// </summary>
        /// <value>The result def.</value>
        [YAXElementOrder(2)]
        public SoapResultDef ResultDef { get; set; }
    }
}
