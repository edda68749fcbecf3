using System.Collections.Generic;
using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    /// <summary>
    /// soap request body.
    /// </summary>
    public class SoapBody
    {
        /// <summary>
        /// Gets or sets the query for a read.
        /// </summary>
        /// <value>The query.</value>
        [YAXSerializeAs("Query"), YAXDontSerializeIfNull]
        public SoapQuery Query { get; set; }

        /// <summary>
        /// Gets or sets Create elements for a write or delete.
        /// </summary>
        /// <value>The create.</value>
        [YAXSerializeAs("Create"), YAXDontSerializeIfNull]
        public string Create { get; set; }

        /// <summary>
        /// Gets or sets Update elements for a write or delete.
        /// </summary>
        /// <value>The update.</value>
        [YAXSerializeAs("Update"), YAXDontSerializeIfNull]
        public string Update { get; set; }

        /// <summary>
        /// Gets or sets Delete elements for a write or delete.
        /// </summary>
        /// <value>The delete.</value>
        [YAXSerializeAs("Delete"), YAXCollection(YAXCollectionSerializationTypes.Recursive, EachElementName = "objref"), YAXDontSerializeIfNull]
        public List<long> SoapDelete { get; set; }

        /// <summary>
        /// Only filled when a response is read; being null, it is left out of outgoing requests.
        /// </summary>
        [YAXSerializeAs("DeleteResponse"), YAXDontSerializeIfNull]
        public SoapDeleteResponse SoapDeleteResponse { get; set; }

        /// <summary>
        /// Like DeleteResponse, this is set only when an update reply comes back and is omitted
        /// when null.
        /// </summary>
        [YAXSerializeAs("UpdateResponse"), YAXDontSerializeIfNull]
        public SoapUpdateResponse SoapUpdateResponse { get; set; }

        /// <summary>
        /// Gets or sets the Fault.
        /// </summary>
        /// <value>The fault.</value>
        [YAXSerializeAs("Fault"), YAXDontSerializeIfNull]
        public SoapFault Fault { get; set; }
    }

    /// <summary>
    /// Wraps the plain text the server returns for an update, read from a "text" element.
    /// </summary>
    public class SoapUpdateResponse
    {
        [YAXSerializeAs("text")]
        public string Text { get; set; }
    }
}
