/*
 * Pairs a numeric object id with a name, visible only within this assembly.
 */
namespace ImapPostmanImpl
{
    internal class VertecAddress
    {
        internal long ObjectId { get; set; }
        internal string Name { get; set; }

    }
}
