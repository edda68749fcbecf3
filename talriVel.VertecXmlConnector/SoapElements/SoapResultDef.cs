using System.Collections.Generic;
using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    /// <summary>
    /// soap result def.
    /// </summary>
    public class SoapResultDef
    {
        /// <summary>
        /// Gets or sets the members.
        /// </summary>
        /// <value>The members.</value>
        [YAXCollection(YAXCollectionSerializationTypes.RecursiveWithNoContainingElement, EachElementName = "member"), YAXDontSerializeIfNull]
        public List<string> Members { get; set; }

        /// <summary>
        /// Gets or sets the expressions.
        /// </summary>
        /// <value>The expressions.</value>
        [YAXCollection(YAXCollectionSerializationTypes.RecursiveWithNoContainingElement, EachElementName = "expression"), YAXDontSerializeIfNull]
        public List<SoapExpression> Expressions { get; set; }
    }
}
