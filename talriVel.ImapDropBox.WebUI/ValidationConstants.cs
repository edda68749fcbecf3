/*
 * Holds one validation key string whose value equals its own field name.
 */
namespace talriVel.ImapDropBox.WebUI
{
    public class ValidationConstants
    {
        public static string ValidationConfigImapServerNameIsMissing = "ValidationConfigImapServerNameIsMissing";
    }
}
