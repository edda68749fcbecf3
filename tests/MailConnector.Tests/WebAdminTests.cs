/*
 * Drives the web admin pages of the shared service over HTTP: login, the main page's log, the
 * settings form, the licence form and the usage table. Service.Admin() gives a client that reaches
 * config with 200, and Service.Form builds form bodies from alternating name and value strings.
 * Each page is checked by searching its returned HTML for German messages and markup fragments.
 * The settings test calls _service.Configure in a finally block, so that call runs even when an
 * assertion fails.
 */
using System;
using System.Linq;
using System.Net;
using talriVel.ImapDropBox.Shared;
using Xunit;

namespace MailConnector.Tests
{
    [Collection("service")]
    public class WebAdminTests
    {
        private readonly Service _service;

        public WebAdminTests(Service service)
        {
            _service = service;
        }

        [Fact]
        public void The_admin_logs_in_and_a_wrong_password_is_refused()
        {
            var client = _service.Client();
            // Without a login, config answers 303 with a Location on the login page that carries a
            // returnUrl. The client does not follow redirects, since the 303 itself is seen.
            var anonymous = client.GetAsync("config").Result;
            Assert.Equal(HttpStatusCode.SeeOther, anonymous.StatusCode);
            Assert.StartsWith("/Login/?returnUrl=", anonymous.Headers.Location.OriginalString);

            // A wrong password gives back the login page with the failure text in its body, not an
            // error status.
            var refused = client.PostAsync("Login/", Service.Form("Username", "admin", "Password", "wrong")).Result;
            Assert.Contains("Anmeldung fehlgeschlagen.", refused.Content.ReadAsStringAsync().Result);

            var admin = _service.Admin();
            Assert.Equal(HttpStatusCode.OK, admin.GetAsync("config").Result.StatusCode);
        }

        [Fact]
        public void The_main_page_shows_the_latest_log_lines()
        {
            // The line is logged through ILoggingService. The page renders it as the level, two
            // spaces, the message and "<br>".
            _service.Resolve<ILoggingService>().Log(LogSeverity.Warning, "a line of the log");

            var page = _service.Admin().GetStringAsync("").Result;

            Assert.Contains($"Eingebauten Webserver auf {_service.Url} gestartet.", page);
            Assert.Contains("WARN  a line of the log<br>", page);
            // The page lists the newest lines first, so the line logged here must appear before
            // the start line written when the server came up.
            Assert.True(page.IndexOf("a line of the log") < page.IndexOf("Eingebauten Webserver"), "latest first");
        }

        [Fact]
        public void Settings_are_saved_and_an_invalid_form_is_refused()
        {
            var admin = _service.Admin();
            try
            {
                // Checkbox fields send "on" when checked. Only recognizer row 1 is filled in.
                var saved = admin.PostAsync("config", Service.Form(
                    "UrlXmlServer", _service.Vertec.XmlUrl, "UrlXmlAuthServer", _service.Vertec.LoginUrl, "VertecUserName", "carol",
                    "VertecVersion", "6.7", "AccessMode", "1", "ErrorMode", "2", "MarkAsDone", "on",
                    "RecognizerField1", "4", "RecognizerFindMode1", "1", "ThrowErrorOnNotFound1", "on")).Result;
                Assert.Contains("Konfiguration gespeichert.", saved.Content.ReadAsStringAsync().Result);
                var config = _service.Resolve<IDataStore>().RetrieveConfiguration();
                Assert.Equal("carol", config.VertecUserName);
                // Version 6.7 must count as the newer login according to IsPost66LoginUsed.
                Assert.True(config.IsPost66LoginUsed());
                // Numeric form values map to enum members: AccessMode 1 is GraphApi, ErrorMode 2
                // is Delete, recognizer field 4 is ProjectCode and find mode 1 is Contains.
                Assert.Equal(AccessMode.GraphApi, config.AccessMode);
                Assert.Equal(ErrorMode.Delete, config.ErrorMode);
                Assert.True(config.MarkAsDone);
                Assert.Equal(RecognizerField.ProjectCode, config.Recognizer[0].RecognizerField);
                Assert.Equal(RecognizerFindMode.Contains, config.Recognizer[0].RecognizerFindMode);
                // Only row 1 was posted, yet the stored recognizer list holds five rows.
                Assert.Equal(5, config.Recognizer.Count);

                var page = admin.GetStringAsync("config").Result;
                Assert.Contains("name=\"VertecUserName\" value=\"carol\"", page);
                // The saved ErrorMode 2 is shown as the checked radio button. The double space is
                // part of the rendered markup.
                Assert.Contains("value=\"2\"  checked>", page);

                // An empty UrlXmlServer must bring the validation message and no save. The stored
                // user name stays the one saved above.
                var refused = admin.PostAsync("config", Service.Form("UrlXmlServer", "", "UrlXmlAuthServer", "x", "VertecUserName", "bob")).Result;
                var text = refused.Content.ReadAsStringAsync().Result;
                Assert.Contains("URL des XML-Servers fehlt.", text);
                Assert.DoesNotContain("Konfiguration gespeichert.", text);
                Assert.Equal("carol", _service.Resolve<IDataStore>().RetrieveConfiguration().VertecUserName);
            }
            finally
            {
                _service.Configure(c => { });
            }
        }

        [Fact]
        public void The_licence_page_reports_a_key_invalid_and_the_refresh_refused()
        {
            var admin = _service.Admin();

            // The posted key is refused. No licence setting is stored, so RetrieveSetting throws
            // DataStoreException for its key.
            var saved = admin.PostAsync("license", Service.Form("License", "PExpY2Vuc2VJbmZvPjwvTGljZW5zZUluZm8+", "BtnSaveClicked", "true")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("Lizenzschlüssel ist ungültig.", saved);
            Assert.DoesNotContain("Lizenzschlüssel gespeichert.", saved);
            Assert.Throws<DataStoreException>(() => _service.Resolve<IDataStore>().RetrieveSetting(GlobalConstants.LicenseSettingKey));

            // With no new key offered by the licence server, the refresh reports that on the page.
            var refreshed = admin.PostAsync("license", Service.Form("BtnRefreshClicked", "true")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("Kein neuer Lizenzschlüssel vom Lizenzserver.", refreshed);
        }

        [Fact]
        public void Usage_is_counted_per_month()
        {
            var dataStore = _service.Resolve<IDataStore>();
            // Takes the first usage row before counting, or an empty UsageInfo when there is none,
            // because other tests of the collection may already have counted mails.
            var before = dataStore.RetrieveUsage().UsageInfos.FirstOrDefault() ?? new UsageInfo();
            // Two calls with true, one with id 1 and one with null, add 2 successful mails. The
            // call with false adds 1 unsuccessful. The total grows by 3.
            dataStore.RememberActivityForPayPerUse(1, true);
            dataStore.RememberActivityForPayPerUse(null, true);
            dataStore.RememberActivityForPayPerUse(null, false);

            var page = _service.Admin().GetStringAsync("usage").Result;

            var now = DateTime.Now;
            // Month and year are rendered as plain integers, for example 3 and not 03.
            Assert.Contains($"<td>{now.Month}</td><td>{now.Year}</td><td>{before.SuccessfulMails + 2}</td><td>{before.UnsuccessfulMails + 1}</td><td>{before.TotalMails + 3}</td>", page);
        }
    }
}
