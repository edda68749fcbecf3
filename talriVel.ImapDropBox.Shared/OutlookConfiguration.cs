/*
 * Named configuration text with a Guid id, looked up in IDataStore by Type and Name.
 */
using System;

namespace talriVel.ImapDropBox.Shared
{
    public class OutlookConfiguration
    {
        public Guid Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Configuration { get; set; }
    }

}
