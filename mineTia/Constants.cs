/*
 * Shared names and values: custom property names for Outlook items, registry value names under one
 * per-user key path, a request timeout, an appointment suffix text and an empty-date marker.
 */
using System;

namespace mineTia
{
    public static class Constants
    {
        /// <summary>
        /// Eine Anfrage an die Vertec App Instanz darf maximal 60 min lang dauern.
        /// </summary>
        public static int RequestTimeOutInMins = 60;

        public static string UserPropertiesVertecId = "VertecBoldId";
        public static string UserPropertiesVertecHash = "VertecHash";
        public static string UserPropertiesVertecSyncType = "VertecSyncType";

        /// <summary>
        /// Value names inside RegistryFolderName; ConfigPersister stores the JSON configuration
        /// under RegistryKeySyncConfig.
        /// </summary>
        public static string RegistryKeyUserName = "Username";
        public static string RegistryKeyMailConnectorServerUrl = "MailConnectorUrl";
        public static string RegistryKeyContactFolderName = "ContactFolderName";
        public static string RegistryKeyPassword = "Password";
        public static string RegistryKeyContactFolderEntryId = "ContactFolderEntryId";
        public static string RegistryKeySyncIntervallInMins = "SyncIntervallInMins";
        public static string RegistryKeyVertecContactFolderId = "VertecContactFolderId";
        public static string RegistryKeySyncActive = "SyncActive";
        public static string RegistryFolderName = @"Software\talriVel\VertecOfficeConnector\OutlookAddIn";
        public static string RegistryKeySyncConfig = "SyncConfig";
        public static string RegistryKeyEulaHash = "EulaHash";

        public static string AppointmentSuffixSuccessful = " ✓";

        /// <summary>
        /// Outlook reports an unset date as this far-future value, so a comparison against it
        /// detects an empty date field.
        /// </summary>
        public static readonly DateTime EmptyOutlookDateTime = new DateTime(4501, 1, 1);
        public static string RegistryKeyAcceptSelfSignedCerts = "AcceptSelfSignedCerts";
    }
}
