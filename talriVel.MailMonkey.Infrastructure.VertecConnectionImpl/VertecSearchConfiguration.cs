/*
 * Plain data holders: a configuration lists search definitions, each pairing a name with a
 * template string.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.VertecConnectionImpl
{
    internal class VertecSearchConfiguration
    {
        /// <summary>
        /// No initializer, so this stays null until something assigns it.
        /// </summary>
        public List<VertecSearchDefinition> SearchDefinitions { get; set; }
    }

    internal class VertecSearchDefinition
    {
        public string Name { get; set; }

        public string Template { get; set; }
    }
}
