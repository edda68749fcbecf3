/*
 * Collection names for the data store, kept as internal string constants so code in this assembly
 * can use them instead of literals.
 */
namespace talriVel.MailMonkey.Data.DataStoreImpl
{
    class DataStoreConstants
    {
        internal const string CollectionName_OrderLog = "OrderLog";
        internal const string CollectionName_OrderLogMail = "OrderLogMail";
        internal const string CollectionName_Templates = "Templates";
        internal const string CollectionName_Schema = "Schema";
        /// <summary>
        /// The stored value is singular, unlike the member name.
        /// </summary>
        internal const string CollectionName_SendConfigs = "SendConfig";
        internal const string CollectionName_Orders = "Orders";
    }
}
