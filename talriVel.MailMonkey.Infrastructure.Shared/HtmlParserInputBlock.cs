/*
 * Input for IHtmlParser.ParseHtml: a base object id, a connection and the HTML template, with
 * private setters.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class HtmlParserInputBlock
    {
        public long BaseObjectId { get; private set; }
        public IVertecConnection Connection { get; private set; }
        public string HtmlTemplate { get; private set; }

        public HtmlParserInputBlock(long baseObjectId, IVertecConnection vertecConnection, string htmlTemplate)
        {
            BaseObjectId = baseObjectId;
            Connection = vertecConnection;
            HtmlTemplate = htmlTemplate;
        }

        /// <summary>
        /// The only setter open to callers, so one block can be reused with the same connection and
        /// template for another base object.
        /// </summary>
        public void SetBaseObjectId(long baseObjectId)
        {
            BaseObjectId = baseObjectId;
        }
    }
}
