/*
 * What one rendered order message looks like: sender, recipients, subject, body and attachments,
 * with sent and error flags and a maximum email count.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class RenderedOrderResult
    {
        public RenderedOrderResult()
        {
            // Starts with an empty list, so AttachedFiles is not null unless a caller sets it so.
            AttachedFiles = new List<AttachedFile>();
        }
        public bool IsSent { get; set; }
        public string FromEmail { get; set; }
        public string FromName { get; set; }
        /// <summary>
        /// Built on each read. FromName "A" with FromEmail "b" gives "A &lt;b&gt;". A null FromName
        /// counts as empty in concatenation and gives " &lt;b&gt;".
        /// </summary>
        public string From { get { return FromName + " <" + FromEmail + ">"; } }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<AttachedFile> AttachedFiles { get; set; }
        public bool ExceptionWhileGenerating { get; set; }
        public long MaxCountOfEmails { get; set; }
    }
}
