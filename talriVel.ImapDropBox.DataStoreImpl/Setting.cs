/*
 * Key/value pair stored in the "Settings" collection by DataStore.
 */
namespace talriVel.ImapDropBox.DataStoreImpl
{
    public class Setting
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
