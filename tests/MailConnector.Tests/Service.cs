using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using Autofac;
using log4net.Config;
using talriVel.ImapDropBox.Shared;
using talriVel.ImapDropBox.WebUI;
using VertecStandIn = VertecServer.VertecStandIn;
using Xunit;

namespace MailConnector.Tests
{
    /// <summary>
    /// The service as its start joins it (Program.BuildContainer, Program.Start), with its data store in a
    /// fresh folder, against the Vertec stand-in and the local mail servers.
    /// </summary>
    public class Service : IDisposable
    {
        public static readonly string Files = "/tmp/MailConnector.Tests/files/";
        public readonly VertecStandIn Vertec;
        /// <summary>Graph, sign-in and licence server on the ports of App.config; its mailboxes below CloudState.</summary>
        public readonly CloudServices.CloudServer Cloud;
        public readonly string CloudState;
        public readonly IContainer Container;
        public readonly Program Program;
        public readonly string Url;
        /// <summary>In the subject of the mail that the start's first delivery run files.</summary>
        public readonly string PolledToken = Mail.NewToken();

        public Service()
        {
            MonoTestHost.MonoAppSettings.KeepClientConfiguration();
            // The cloud stand-in's sign-in is https with its own certificate for 127.0.0.1: trusted here
            // (the machine's trust store can hold another stand-in run's certificate).
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || certificate.Subject == "CN=127.0.0.1";
            var data = Path.Combine(Path.GetTempPath(), "MailConnector.Tests", Guid.NewGuid().ToString("N"));
            CloudState = Path.Combine(data, "cloud");
            // Started before XDG_DATA_HOME moves: its certificate stays the user's one.
            Cloud = new CloudServices.CloudServer(CloudState).Start(10180, 10543);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Directory.CreateDirectory(Files);
            XmlConfigurator.Configure();
            Vertec = VertecStandIn.Start();
            Container = Program.BuildContainer();
            Mail.Send("alice@mail.test", Mail.Connector, "Angebot " + PolledToken, "Weitergeleitet, von bob@mail.test:\nBitte um ein Angebot.");
            Mail.WaitFor(Mail.Connector, "INBOX", PolledToken);
            Configure(c => c.ActivateImapPolling = true);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Program = new Program(Container);
            Program.Start(Url);
            Mail.WaitFor("alice@mail.test", "INBOX", PolledToken);
            Configure(c => { });
        }

        /// <summary>Stores the test configuration, changed by the action.</summary>
        public ConfigData Configure(Action<ConfigData> change)
        {
            var config = new ConfigData
            {
                Id = 1,
                ImapPollIntervallInMin = 60,
                ImapEmailAddress = "connector@mail.test",
                ImapHost = "127.0.0.1",
                ImapPort = 10143,
                ImapUsername = "connector@mail.test",
                ImapPassword = "secret",
                SmtpHost = "127.0.0.1",
                SmtpPort = 10025,
                SmtpUsername = "connector@mail.test",
                SmtpPassword = "secret",
                ErrorMode = ErrorMode.MoveToErrorFolder,
                SendMailOnError = true,
                SendMailOnSuccess = true,
                ActivityType = "E-Mail",
                RecognizePrefixMarkerChars = "[[",
                RecognizePrefixSplitChar = "/",
                RecognizeSuffixMarkerChars = "]]",
                Recognizer = new List<Recognizer>(),
                UrlXmlServer = Vertec.XmlUrl,
                UrlXmlAuthServer = Vertec.LoginUrl,
                VertecUserName = "admin",
                VertecUserPassword = "secret",
                VertecIsUnicode = true,
                VertecVersion = "6.6",
            };
            change(config);
            using (var scope = Container.BeginLifetimeScope())
            {
                scope.Resolve<IDataStore>().StoreConfiguration(config);
            }
            return config;
        }

        public T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        /// <summary>A client of the web admin that keeps its cookies and does not follow redirects.</summary>
        public HttpClient Client()
        {
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };
        }

        public HttpClient Admin()
        {
            var client = Client();
            var response = client.PostAsync("Login/", Form("Username", "admin", "Password", "secret")).Result;
            Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
            return client;
        }

        public static FormUrlEncodedContent Form(params string[] pairs)
        {
            var fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                fields.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            }
            return new FormUrlEncodedContent(fields);
        }

        public void Dispose()
        {
            Program.Stop();
            Vertec.Stop();
            Cloud.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }
}
