using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using talriVel.MailMonkey.Data.DataStoreImpl;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using CloudServices;
using VertecServer;
using Xunit;

namespace MailOrder.Web.Tests
{
    /// <summary>
    /// The mail-order service started by its own start code in this process, its settings pointed at the Vertec
    /// and cloud stand-ins on free ports, its data in a fresh folder; "admin" logs in first and so becomes administrator.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mailorder-web-tests-" + Guid.NewGuid().ToString("N"));
        public VertecStandIn Vertec { get; } = VertecStandIn.Start();
        public CloudServer Cloud { get; }
        public string Url { get; }
        public Browser Admin { get; }
        public DataStore DataStore { get; }
        /// <summary>
        /// Stored before the start, which loads it into the scheduler.
        /// </summary>
        public Order ScheduledOrder { get; } = new Order { Id = Guid.NewGuid(), Name = "Vor dem Start geplant", IsValid = true, IsScheduled = true, SchedulerType = SchedulerType.SimpleIntervall, SchedulerIntervalType = SchedulerIntervalType.Days, SchedulerIntervalValue = 1, SchedulerStartDateTime = DateTime.Today.AddDays(3) };
        private readonly talriVel.MailMonkey.UI.WebInterface.Program _program = new talriVel.MailMonkey.UI.WebInterface.Program();

        public ServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            // The templates beside the program belong to the users of its data store, which is new.
            var templates = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HtmlTemplates");
            if (Directory.Exists(templates))
            {
                Directory.Delete(templates, true);
            }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            Vertec.Store.DocumentRoot = Path.Combine(Folder, "dok");
            Cloud = new CloudServer(Path.Combine(Folder, "cloud")).Start();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            SetAppSetting("WebUIUrl", Url + "/");
            SetAppSetting("VertecXmlServer", Vertec.XmlUrl);
            SetAppSetting("VertecXmlAuthServer", Vertec.LoginUrl);
            SetAppSetting("LicenseUpdateUrl", Cloud.Url + "api/license/currentcontent");
            DataStore = new DataStore(new LoggingService());
            DataStore.StoreOrder(ScheduledOrder);
            _program.Start();

            Admin = new Browser(Url);
            Assert.Equal(HttpStatusCode.SeeOther, Admin.Login("admin", "secret").StatusCode);
        }

        /// <summary>Points an AppSettings key at this machine.</summary>
        public static void SetAppSetting(string key, string value) => MonoTestHost.MonoAppSettings.Set(key, value);

        public void Dispose()
        {
            _program.Stop();
            Vertec.Stop();
            Cloud.Dispose();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// One browser session: its own login cookie, redirects not followed.
    /// </summary>
    public class Browser
    {
        private readonly HttpClient _client;
        private readonly string _url;

        public Browser(string url)
        {
            _url = url;
            _client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
        }

        public HttpResponseMessage Login(string username, string password) =>
            Post("/Login/", ("Username", username), ("Password", password));

        public HttpResponseMessage Get(string path) => _client.GetAsync(_url + path).Result;

        public string Page(string path)
        {
            return Content(Get(path));
        }

        public HttpResponseMessage Post(string path, params (string Name, string Value)[] fields) =>
            _client.PostAsync(_url + path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)))).Result;

        public string Submit(string path, params (string Name, string Value)[] fields)
        {
            return Content(Post(path, fields));
        }

        private static string Content(HttpResponseMessage response)
        {
            var content = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, content);
            return content;
        }

        /// <summary>
        /// The value of the form field with this name.
        /// </summary>
        public static string Field(string html, string name) =>
            Regex.Match(html, $"name=\"{name}\" value=\"([^\"]*)\"").Groups[1].Value;
    }
}
