/*
 * Persistence contract for key-value settings, the ConfigData record, pay-per-use activity
 * outcomes with usage totals, and named Outlook configurations grouped by type. It extends
 * IDisposable, so its owner disposes it after use.
 */
using System;
using System.Collections.Generic;

namespace talriVel.ImapDropBox.Shared
{

    public interface IDataStore: IDisposable
    {
        void StoreSetting(string key, string value);

        string RetrieveSetting(string key);

        void StoreConfiguration(ConfigData configData);

        ConfigData RetrieveConfiguration();

        void RememberActivityForPayPerUse(long? activityId, bool successful);

        UsageInfoBlock RetrieveUsage();

        void StoreOutlookConfiguration(OutlookConfiguration configuration);

        OutlookConfiguration RetrieveOutlookConfiguration(string type, string name);

        List<string> GetOutlookConfigurationNames(string type);
    }
}
