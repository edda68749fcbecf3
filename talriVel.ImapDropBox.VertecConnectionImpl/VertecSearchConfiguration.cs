/*
 * Holds the list of search definitions as a plain, settable collection.
 */
using System.Collections.Generic;

namespace talriVel.ImapDropBox.VertecConnectionImpl
{
    internal class VertecSearchConfiguration
    {
        public List<VertecSearchDefinition> SearchDefinitions { get; set; }
    }
}
