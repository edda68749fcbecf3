/*
 * Pairs a search name with its template string; both properties are freely settable.
 */
namespace talriVel.ImapDropBox.VertecConnectionImpl
{
    internal class VertecSearchDefinition
    {
        public string Name { get; set; }
        public string Template { get; set; }
    }
}
