/*
 * Drives the administration pages of the running service through the fixture's Browser sessions,
 * and checks both the returned HTML and what reached the data store. Admin is a signed-in
 * administrator session; tests that need another user or another sign-in mode open their own
 * Browser. The pages answer in German, so the assertions match German messages. Tests that change
 * app settings or stored users restore them or leave state that later tests in the "Service"
 * collection share.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using VertecServer;
using Xunit;

namespace MailOrder.Web.Tests
{
    [Collection("Service")]
    public class ConfigTests
    {
        private readonly ServiceFixture _f;

        public ConfigTests(ServiceFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void A_send_config_is_created_edited_and_deleted()
        {
            // Create answers with a redirect to the edit page. The new id is the value after the
            // first '=' in the Location header.
            var location = _f.Admin.Get("/Config/SendConfigs/Create").Headers.Location.OriginalString;
            var id = location.Substring(location.IndexOf('=') + 1);
            Assert.Contains($"name=\"Id\" value=\"{id}\"", _f.Admin.Page(location));

            // Mode 0 is the mode that needs host, port, user and password, as the validation cases
            // below show. The saved port is then read back from the data store.
            Assert.Contains("Gespeichert.", _f.Admin.Submit("/Config/SendConfigs/Edit", ("Id", id), ("Name", "Versand Alice"), ("SendMode", "0"), ("SmtpHost", "127.0.0.1"), ("SmtpPort", "10025"), ("SmtpUsername", "alice@mail.test"), ("SmtpPassword", "secret")));
            Assert.Equal(10025, _f.DataStore.GetSendConfig(Guid.Parse(id)).SmtpPort);
            Assert.Contains("Versand Alice", _f.Admin.Submit("/Config/SendConfigs/", ("SearchText", "Alice")));

            // An order that uses this config is listed on the delete confirmation together with
            // its creator's login.
            _f.DataStore.StoreOrder(new Order { Id = Guid.NewGuid(), Name = "Auftrag von Alice", CreatedBy = _f.DataStore.GetUser("admin").Id, SendConfig = Guid.Parse(id) });
            Assert.Contains("<li>Auftrag von Alice (admin)</li>", _f.Admin.Page("/Config/SendConfigs/Delete?Id=" + id));
            // The delete goes ahead even though that order still refers to the config; afterwards
            // the lookup returns null.
            Assert.Contains("gelöscht", _f.Admin.Submit("/Config/SendConfigs/Delete", ("Id", id)));
            Assert.Null(_f.DataStore.GetSendConfig(Guid.Parse(id)));
        }

        [Theory]
        [InlineData("0", "", "Bitte einen Host angeben.|Bitte einen Port angeben.|Bitte einen Benutzer angeben.|Bitte ein Passwort angeben.|Die Absenderadresse ist ungültig.")]
        [InlineData("0", "on", "Bitte einen Host angeben.|Bitte einen Port angeben.|Die Absenderadresse ist ungültig.")]
        [InlineData("1", "", "Bitte einen Schlüssel angeben.")]
        public void A_send_config_is_checked_by_its_send_mode(string sendMode, string withoutUsernamePassword, string errors)
        {
            var page = _f.Admin.Submit("/Config/SendConfigs/Edit", ("Id", Guid.NewGuid().ToString()), ("Name", "Ungültig"), ("SendMode", sendMode), ("WithoutUsernamePassword", withoutUsernamePassword), ("UseForSystemMessages", "on"), ("SmtpEmailAddress", "keine Adresse"));

            // Collects the text of every error paragraph in page order. The summary message comes
            // first, then the field messages in the order listed in the case.
            var shown = Regex.Matches(page, "<p class=\"error\">([^<]*)</p>").Cast<Match>().Select(match => match.Groups[1].Value);
            Assert.Equal(new[] { "Bitte die markierten Felder korrigieren." }.Concat(errors.Split('|')), shown);
        }

        [Fact]
        public void The_Vertec_settings_are_saved_and_a_shell_command_is_required_when_switched_on()
        {
            Assert.Contains(_f.Vertec.XmlUrl, _f.Admin.Page("/Config/Vertec/"));
            // Turning on ExecuteShellCommandBeforeOrder without a ShellCommand is refused.
            Assert.Contains("Bitte einen Befehl angeben.", _f.Admin.Submit("/Config/Vertec/", ("UrlXmlServer", _f.Vertec.XmlUrl), ("ExecuteShellCommandBeforeOrder", "on")));

            Assert.Contains("Gespeichert.", _f.Admin.Submit("/Config/Vertec/", ("UrlXmlServer", _f.Vertec.XmlUrl), ("UrlXmlAuthServer", _f.Vertec.LoginUrl), ("DeactivateAuthTokenCacheForOrder", "on"), ("ShellCommand", "true")));
            var config = _f.DataStore.GetVertecConfig();
            Assert.True(config.DeactivateAuthTokenCacheForOrder);
            Assert.Equal("true", config.ShellCommand);
        }

        [Fact]
        public void A_licence_is_saved_and_its_refresh_is_refused_by_the_licence_server()
        {
            // An empty licence is not saved.
            Assert.DoesNotContain("Gespeichert.", _f.Admin.Submit("/Config/License/", ("License", ""), ("BtnSaveClicked", "1")));
            // Any licence text is saved, even when it is then reported as invalid. The stored
            // value is compared byte for byte.
            var page = _f.Admin.Submit("/Config/License/", ("License", "bm8gbGljZW5jZQ=="), ("BtnSaveClicked", "1"));
            Assert.Contains("Gespeichert.", page);
            Assert.Contains("Die Lizenz ist ungültig.", page);
            Assert.Equal("bm8gbGljZW5jZQ==", _f.DataStore.GetLicenseConfig().License);

            // The refresh gets no new licence from the licence server, so the stored licence stays
            // unchanged.
            page = _f.Admin.Submit("/Config/License/", ("License", "bm8gbGljZW5jZQ=="), ("BtnRefreshClicked", "1"));
            Assert.Contains("Der Lizenzserver hat keine neue Lizenz geliefert.", page);
            Assert.Equal("bm8gbGljZW5jZQ==", _f.DataStore.GetLicenseConfig().License);
        }

        [Fact]
        public void A_user_enabled_by_the_administrator_gets_the_user_pages_but_not_the_administration()
        {
            // After carol's first sign-in the data store holds her user, still disabled. Her
            // request for the start page is answered with a redirect.
            var carol = new Browser(_f.Url);
            carol.Login("carol", "secret");
            Assert.Equal(HttpStatusCode.SeeOther, carol.Get("/").StatusCode);
            var user = _f.DataStore.GetUser("carol");
            Assert.False(user.IsEnabled);

            Assert.Contains($"/Config/EditUser/?Id={user.Id}", _f.Admin.Page("/Config/Users"));
            // Sending paging fields along with a search still shows the single match.
            Assert.Contains($"/Config/EditUser/?Id={user.Id}", _f.Admin.Submit("/Config/Users", ("SearchText", "carol"), ("CurrentPage", "2"), ("NextPage", "true")));
            Assert.Contains("Benutzer 'carol'", _f.Admin.Page("/Config/EditUser/?Id=" + user.Id));
            // Enables carol and makes her a template administrator. From then on she gets the
            // start page and the templates, but every administration area answers Forbidden.
            Assert.Contains("Gespeichert.", _f.Admin.Submit("/Config/EditUser/", ("Id", user.Id.ToString()), ("IsEnabled", "on"), ("IsTemplateAdmin", "on")));
            Assert.True(_f.DataStore.GetUser(user.Id).IsTemplateAdmin);

            Assert.Equal(HttpStatusCode.OK, carol.Get("/").StatusCode);
            Assert.Equal(HttpStatusCode.OK, carol.Get("/Templates/").StatusCode);
            foreach (var path in new[] { "/Config/", "/Config/Users", "/Logs/", "/Stats/" })
            {
                Assert.Equal(HttpStatusCode.Forbidden, carol.Get(path).StatusCode);
            }
        }

        [Fact]
        public void The_own_password_is_changed_and_used_by_the_internal_authentication()
        {
            Assert.Contains("Bitte ein Passwort angeben.", _f.Admin.Submit("/Config/ChangePassword/", ("Password", "")));
            Assert.Contains("Das Passwort wurde geändert.", _f.Admin.Submit("/Config/ChangePassword/", ("Password", "neu")));

            // Integrated mode checks logins against the passwords kept by the service. The finally
            // block switches back, so other tests see the previous mode again.
            ServiceFixture.SetAppSetting("AuthenticationMode", "Integrated");
            try
            {
                var browser = new Browser(_f.Url);
                // The old password now fails, and the new one signs in.
                Assert.Contains("Anmeldung fehlgeschlagen", browser.Submit("/Login/", ("Username", "admin"), ("Password", "secret")));
                Assert.Equal(HttpStatusCode.SeeOther, browser.Login("admin", "neu").StatusCode);
                Assert.Contains("/Config/ChangePassword/", browser.Page("/Config/"));

                // A stored user without a password, and a Vertec login unknown here with an empty password.
                _f.DataStore.StoreUser(new User { Id = Guid.NewGuid(), Login = "dora", IsEnabled = true });
                // A user stored without a password cannot sign in with any password.
                Assert.Contains("Anmeldung fehlgeschlagen", new Browser(_f.Url).Submit("/Login/", ("Username", "dora"), ("Password", "irgendwas")));
                _f.Vertec.Store.Add(new VObject { Class = _f.Vertec.Store.GetClass("Projektbearbeiter"), Values = { ["loginname"] = "erwin", ["aktiv"] = true } });
                // A login that exists only in the object store, sent with an empty password, is
                // refused and creates no local user.
                Assert.Contains("Anmeldung fehlgeschlagen", new Browser(_f.Url).Submit("/Login/", ("Username", "erwin"), ("Password", "")));
                Assert.Null(_f.DataStore.GetUser("erwin"));
            }
            finally
            {
                ServiceFixture.SetAppSetting("AuthenticationMode", "Vertec");
            }
        }

        [Fact]
        public void The_Vertec_integration_is_uninstalled_and_installed_in_Vertec()
        {
            var scripts = _f.Vertec.Store.GetClass("Scripteintrag");
            Assert.Contains("Installierte Version: 2025-3", _f.Admin.Page("/Config/Integration/"));
            // Uninstalling without the service address is refused.
            Assert.Contains("Bitte die Adresse angeben.", _f.Admin.Submit("/Config/Integration/", ("MonkeyUrl", ""), ("btDeinstall", "true")));

            Assert.Contains("<p>Installierte Version: </p>", _f.Admin.Submit("/Config/Integration/", ("MonkeyUrl", _f.Url), ("btDeinstall", "true")));
            // Uninstalling removes every script entry from the object store.
            Assert.Empty(_f.Vertec.Store.AllInstances(scripts));

            Assert.Contains("<p>Installierte Version: 2026-1</p>", _f.Admin.Submit("/Config/Integration/", ("MonkeyUrl", _f.Url), ("btInstall", "true")));
            // The installed script text contains the service address followed by /Orders/Create.
            Assert.Contains(_f.Url + "/Orders/Create", (string)_f.Vertec.Store.AllInstances(scripts).Single().Values["scriptText"]);
        }
    }
}
