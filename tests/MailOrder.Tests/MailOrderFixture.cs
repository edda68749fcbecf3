using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using CloudServices;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using log4net.Appender;
using log4net.Layout;
using talriVel.MailMonkey.Data.DataStoreImpl;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.VertecConnectionImpl;
using VertecServer;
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
        public VertecStandIn Vertec { get; } = VertecStandIn.Start();
        public CloudServer Cloud { get; }

        public MailOrderFixture()
        {
            Directory.CreateDirectory(Folder);
            // Started before LocalApplicationData moves: its https certificate is the user's one. The
            // sign-in through Azure.Identity trusts it here too, whatever other runs left in the store.
            Cloud = new CloudServer(Path.Combine(Folder, "cloud")).Start();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None || certificate.Subject == "CN=127.0.0.1";
            // LocalApplicationData (the data store's and the order logs' folder) under mono.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            SetAppSettings("VertecXmlServer", Vertec.XmlUrl, "VertecXmlAuthServer", Vertec.LoginUrl, "GraphAuthorityHost", Cloud.HttpsUrl.TrimEnd('/'), "GraphBaseUrl", Cloud.GraphUrl, "SendGridHost", Cloud.Url.TrimEnd('/'));
            Constants.CloudPanelLicenseUpdateUrl = Cloud.Url + "api/license/currentcontent";
            Vertec.Store.DocumentRoot = Path.Combine(Folder, "dok");
            // The SharePoint and Anzen settings that Vertec holds (StringProperty 120-125).
            var properties = new[] { "mailorder-sharepoint", "secret", "https://talrivel.sharepoint.com/sites/dms/Dokumente", "anzen", "secret", Cloud.Url.TrimEnd('/') };
            for (int i = 0; i < properties.Length; i++)
            {
                Vertec.Store.Get(120 + i).Values["propertyvalue"] = properties[i];
            }
            var appender = new FileAppender { File = Path.Combine(Folder, "MailMonkey.log"), Layout = new PatternLayout("%date %level %message%newline") };
            appender.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(appender);

            Logging = new LoggingService();
            DataStore = new DataStore(Logging);
            DataStore.Migrate();
        }

        /// <summary>
        /// The Vertec connection as the engine builds it for an order of the user "admin".
        /// </summary>
        public VertecConnection Connection()
        {
            return new VertecConnection(Logging, "admin", "secret", Vertec.XmlUrl, Vertec.LoginUrl, false, CultureInfo.GetCultureInfo("de-CH"), 30);
        }

        /// <summary>
        /// A send config stored for the local mail servers, the account mailorder@mail.test.
        /// </summary>
        public SendConfig StoreSendConfig(SendMode sendMode)
        {
            var config = new SendConfig { Id = Guid.NewGuid(), Name = sendMode + " " + Guid.NewGuid(), SendMode = sendMode, SmtpHost = "127.0.0.1", SmtpPort = 10025, SmtpUsername = "mailorder@mail.test", SmtpPassword = "secret", SmtpEmailAddress = "mailorder@mail.test", ImapHostname = "127.0.0.1", ImapPort = 10143, ImapUsername = "mailorder@mail.test", ImapPassword = "secret", ActivateImapForBounce = true };
            DataStore.StoreSendConfig(config);
            return config;
        }

        /// <summary>
        /// The mail with this subject in the account's inbox, once the local servers delivered it.
        /// </summary>
        public static MimeMessage FetchMail(string account, string subject)
        {
            using (var client = new ImapClient())
            {
                client.Connect("127.0.0.1", 10143, false);
                client.Authenticate(account, "secret");
                for (int i = 0; i < 50; i++)
                {
                    client.Inbox.Open(FolderAccess.ReadOnly);
                    var found = client.Inbox.Search(SearchQuery.SubjectContains(subject));
                    if (found.Count > 0)
                    {
                        return client.Inbox.GetMessage(found[0]);
                    }
                    Thread.Sleep(200);
                }
                throw new TimeoutException($"No mail '{subject}' for {account}.");
            }
        }

        /// <summary>
        /// The mail with this subject that the cloud stand-in put into the account's mailbox.
        /// </summary>
        public MimeMessage CloudMail(string account, string subject)
        {
            return Directory.GetFiles(Path.Combine(Folder, "cloud", "mailboxes", account), "*.eml", SearchOption.AllDirectories)
                .Select(f => MimeMessage.Load(f)).Single(m => m.Subject == subject);
        }

        /// <summary>Points AppSettings at this machine.</summary>
        public static void SetAppSettings(params string[] keysAndValues)
        {
            for (int i = 0; i < keysAndValues.Length; i += 2)
                MonoTestHost.MonoAppSettings.Set(keysAndValues[i], keysAndValues[i + 1]);
        }

        public void Dispose()
        {
            Vertec.Stop();
            Cloud.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("MailOrder")]
    public class MailOrderCollection : ICollectionFixture<MailOrderFixture>
    {
    }
}
