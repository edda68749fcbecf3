/*
 * Same shape as VertecAddress: a numeric object id and a name.
 */
namespace ImapPostmanImpl
{
    internal class VertecUser
    {
        internal long ObjectId { get; set; }
        internal string Name { get; set; }
    }
}
