using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    /// <summary>
    /// soap selection.
    /// </summary>
    public class SoapSelection
    {
        /// <summary>
        /// Gets or sets the class to query
        /// </summary>
        /// <value>The ocl.</value>
        [YAXSerializeAs("ocl")]
        public string Ocl { get; set; }

        /// <summary>
        /// Gets or sets the object reference that should served as a context for the query. This can be a FolderTemplate for queries on folders, or the folder id of the vertec root element.
        /// </summary>
        /// <value>The base object id.</value>
        [YAXSerializeAs("objref"), YAXDontSerializeIfNull]
        public long? BaseObjectId { get; set; }

        /// <summary>
        /// Gets or sets the sql where clause.
        /// </summary>
        /// <value>The sql where.</value>
        [YAXSerializeAs("sqlwhere"), YAXDontSerializeIfNull]
        public string SqlWhere { get; set; }

        /// <summary>
        /// Gets or sets the sql order clause.
        /// </summary>
        /// <value>The sql order.</value>
        [YAXSerializeAs("sqlorder"), YAXDontSerializeIfNull]
        public string SqlOrder { get; set; }
    }
}
