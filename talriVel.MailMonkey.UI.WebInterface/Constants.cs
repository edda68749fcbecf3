/*
 * Holds shared values: page sizes for the order, template and send-config lists, the "no master
 * template" marker, and the three admin claim values.
 */
namespace talriVel.MailMonkey.UI.WebInterface
{
    class Constants
    {
        internal const int PageSizeOrders = 5;
        internal const int PageSizeTemplates = 6;
        internal const int PageSizeSendConfigs = 6;

        internal const string NoMasterTemplateValue = "--ohne--";

        /// <summary>
        /// These strings equal the claim values that UserMapper adds, and MasterViewModel compares
        /// against them by value, so both sides must change together.
        /// </summary>
        internal const string ClaimNameMailMonkeyAdmin = "Admin";
        internal const string ClaimNameOrderAdmin = "OrderAdmin";
        internal const string ClaimNameTemplateAdmin = "TemplateAdmin";
    }
}
