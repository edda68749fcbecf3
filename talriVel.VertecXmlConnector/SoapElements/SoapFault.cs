using System.Collections.Generic;
using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    /// <summary>
    /// soap fault.
    /// </summary>
    [YAXSerializeAs("Fault")]
    public class SoapFault
    {
        /// <summary>
        /// Gets or sets the fault code.
        /// </summary>
        /// <value>The fault code.</value>
        [YAXSerializeAs("faultcode"), YAXDontSerializeIfNull]
        public string FaultCode { get; set; }

        /// <summary>
        /// Gets or sets the fault string.
        /// </summary>
        /// <value>The fault string.</value>
        [YAXSerializeAs("faultstring"), YAXDontSerializeIfNull]
        public string FaultString { get; set; }

        /// <summary>
        /// Gets or sets the fault details.
        /// </summary>
        /// <value>The fault details.</value>
        [YAXSerializeAs("details"), YAXCollection(YAXCollectionSerializationTypes.RecursiveWithNoContainingElement, EachElementName = "detailitem"), YAXDontSerializeIfNull]
        public List<string> FaultDetails { get; set; }
    }
}
