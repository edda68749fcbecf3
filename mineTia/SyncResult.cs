using System;
using System.Linq;
using System.Text;

namespace mineTia
{
    /// <summary>
    /// Stellt ein Resultat von Outlook Operationen dar. Dient der Protokollierung von Sync Vorgängen.
    /// </summary>
    class SyncResult
    {
        public SyncResult()
        {

        }

        /// <summary>
        /// The counters start at zero and are changed only from inside the assembly.
        /// </summary>
        internal long RecordsProcessed { get; set; }
        internal long ItemsCreated { get; set; }
        internal long ItemsChanged { get; set; }


        internal long ItemsDeleted { get; set; }

        /// <summary>
        /// Collects the sync log in memory for the lifetime of this result.
        /// </summary>
        private StringBuilder Protocol = new StringBuilder();

        internal void AddToProtocol(string text)
        {
            // Each call becomes its own line. An empty string still adds a blank line.
            Protocol.Append(text).Append(Environment.NewLine);
        }

        internal string GetProtocol()
        {
            return Protocol.ToString();
        }
    }
}
