/*
 * Reads contacts, activities and absences through the real VertecConnection, each call against a
 * freshly started VertecStandIn server that is disposed once the read returns. Read builds a
 * ConfigData pointing at that server's XML and login URLs and hands it to the connection through a
 * Settings data store, with a logger that discards everything. The three public methods differ
 * only in which connection method they call and which folder id they pass, all logged in as
 * admin/secret.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using talriVel.ImapDropBox.Shared;
using talriVel.ImapDropBox.VertecConnectionImpl;
using talriVel.MailConnector.SharedDTOs;
using VertecServer;

namespace OutlookAddIn.Tests
{
    /// <summary>
    /// The DTOs that the mail-connector service hands the add-in: read by part 016 from the Vertec stand-in's seed
    /// (folders 100 contacts, 102 activities, 103 absences).
    /// </summary>
    internal static class VertecData
    {
        /// <summary>
        /// GetContacts answers a wrapper object, so its Contacts list is taken out here, while the
        /// activity and absence calls already return lists.
        /// </summary>
        internal static List<Contact> Contacts() => Read(c => c.GetContacts("admin", "secret", false, 100, new List<AdditionalExpressionDto>(), null, null).Contacts);

        internal static List<Activity> Activities() => Read(c => c.GetActivities("admin", "secret", false, 102, new List<AdditionalExpressionDto>()));

        internal static List<Absence> Absences() => Read(c => c.GetAbsences("admin", "secret", false, 103, new List<AdditionalExpressionDto>()));

        /// <summary>
        /// The server lives only inside the using block, so the delegate must fully produce its
        /// result before returning; nothing lazy may reach the server after disposal.
        /// </summary>
        private static T Read<T>(Func<VertecConnection, T> read)
        {
            using (var server = VertecStandIn.Start())
            {
                // VertecIsUnicode is set true, so the connection talks to the server as a Unicode
                // installation.
                var config = new ConfigData { UrlXmlServer = server.XmlUrl, UrlXmlAuthServer = server.LoginUrl, VertecIsUnicode = true };
                return read(new VertecConnection(new Settings(config), new NoLog(), new HttpClient()));
            }
        }

        /// <summary>
        /// Data store that answers only RetrieveConfiguration; every other member throws
        /// NotSupportedException, so any connection path that reads or stores other settings or
        /// usage fails the test instead of silently continuing.
        /// </summary>
        private class Settings : IDataStore
        {
            private readonly ConfigData _config;
            public Settings(ConfigData config) => _config = config;
            public ConfigData RetrieveConfiguration() => _config;
            public void StoreSetting(string key, string value) => throw new NotSupportedException();
            public string RetrieveSetting(string key) => throw new NotSupportedException();
            public void StoreConfiguration(ConfigData configData) => throw new NotSupportedException();
            public void RememberActivityForPayPerUse(long? activityId, bool successful) => throw new NotSupportedException();
            public UsageInfoBlock RetrieveUsage() => throw new NotSupportedException();
            public void StoreOutlookConfiguration(OutlookConfiguration configuration) => throw new NotSupportedException();
            public OutlookConfiguration RetrieveOutlookConfiguration(string type, string name) => throw new NotSupportedException();
            public List<string> GetOutlookConfigurationNames(string type) => throw new NotSupportedException();
            public void Dispose() { }
        }

        /// <summary>
        /// Logger for the connection that drops every message.
        /// </summary>
        private class NoLog : ILoggingService
        {
            public void LogObject(LogSeverity severity, string message, object obj) { }
            public void Log(LogSeverity severity, string message) { }
            public void Log(LogSeverity severity, Exception exception) { }
            public void Log(LogSeverity severity, string message, Exception exception) { }
            public string GetLatestLogs() => "";
        }
    }
}
