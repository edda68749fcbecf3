/*
 * Turns an HtmlParserInputBlock into parsed HTML with attachments.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface IHtmlParser
    {
        HtmlParserOutputBlock ParseHtml(HtmlParserInputBlock htmlParserInputBlock);
    }
}
