using talriVel.MailMonkey.Infrastructure.Shared;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Core.Parser
{
    /// <summary>
    /// Attach file results
    /// </summary>
    class AttachFileResult
    {
        /// <summary>
        /// Attached files
        /// </summary>
        public List<AttachedFile> AttachedFiles { get; set; } = new List<AttachedFile>();
        /// <summary>
        /// Html
        /// </summary>
        public string HtmlOutput { get; set; }
    }

}
