/*
 * Holds relative endpoint paths for storing, listing and fetching configurations, plus the type
 * name for sync configurations.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class Constants
    {
        public const string url_saveoutlookconfig = "outlookconfig/storeconfig";
        public const string url_getoutlookconfigs = "outlookconfig/getconfigs";
        public const string url_getoutlookconfig = "outlookconfig/getconfig";

        public const string configtype_outlooksyncconfig = "outlooksyncconfig";
    }
}
