using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using log4net.Appender;
using log4net.Layout;
using talriVel.MailMonkey.Data.DataStoreImpl;
using talriVel.MailMonkey.Infrastructure.Shared;
using Xunit;

namespace MailOrder.Tests
{
    /// <summary>
    /// One data store in a fresh folder, migrated from empty, and a log file, as the program's
    /// start sets them up; shared by every test of the collection.
    /// </summary>
    public class MailOrderFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mailorder-tests-" + Guid.NewGuid().ToString("N"));
        public LoggingService Logging { get; }
        public DataStore DataStore { get; }

        public MailOrderFixture()
        {
            Directory.CreateDirectory(Folder);
            // LocalApplicationData (the data store's and the order logs' folder) under mono.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            var appender = new FileAppender { File = Path.Combine(Folder, "MailMonkey.log"), Layout = new PatternLayout("%date %level %message%newline") };
            appender.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(appender);

            Logging = new LoggingService();
            DataStore = new DataStore(Logging);
            DataStore.Migrate();
        }

        /// <summary>
        /// Points an AppSettings key at this machine (the collection is read-only once loaded).
        /// </summary>
        public static void SetAppSetting(string key, string value)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            settings.Set(key, value);
        }

        public void Dispose()
        {
        }
    }

    [CollectionDefinition("MailOrder")]
    public class MailOrderCollection : ICollectionFixture<MailOrderFixture>
    {
    }
}
