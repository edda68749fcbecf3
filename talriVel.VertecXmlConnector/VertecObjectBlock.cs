/*
 * Pairs a lowercased element name with that element's raw inner text.
 */
namespace talriVel.VertecXmlConnector
{
    internal class VertecObjectBlock
    {
        internal string VertecTypeName { get; set; }
        internal string VertecValueUnparsed { get; set; }
    }
}
