/*
 * Result of IHtmlParser.ParseHtml: the parsed HTML plus the attachments it produced.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class HtmlParserOutputBlock
    {
        public string ParsedHtml { get; private set; }
        public List<AttachedFile> AttachedFiles { get; private set; }

        public HtmlParserOutputBlock(string parsedHtml, List<AttachedFile> attachedFiles)
        {
            ParsedHtml = parsedHtml;
            // A null list becomes an empty one, so readers of AttachedFiles can loop without a
            // null check. A non-null list is kept as the same instance, not copied.
            if (attachedFiles != null)
            {
                AttachedFiles = attachedFiles;
            }
            else
            {
                AttachedFiles = new List<AttachedFile>();
            }
        }
    }
}
