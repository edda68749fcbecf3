/*
 * Holds only a numeric Id, with no further state or behaviour.
 */
namespace mineTia
{
    internal class LeistungLocalObject
    {
        public long Id { get; set; }

    }
}
