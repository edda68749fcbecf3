/*
 * Holds the text of a single section in a channel message card.
 */
namespace talriVel.MailMonkey.Data.SendEngines
{
    public class ChannelMessageCardSection
    {
        public string text;
    }
}
