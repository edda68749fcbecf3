/*
 * Exercises the sync service's JSON routes and the connection and data store behind them, against
 * the shared Service of the "service" collection. Post serializes a request, sends it through the
 * service's HTTP client, requires status 200 and parses the reply into a JObject that the route
 * tests then read field by field. Other tests resolve IVertecConnection or IDataStore from the
 * service and call them directly, so the data layer is checked without HTTP. The upload and
 * download test sends its own requests because it must also see 403 and 404 answers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talriVel.ImapDropBox.Shared;
using talriVel.MailConnector.SharedDTOs;
using Xunit;

namespace MailConnector.Tests
{
    /// <summary>
    /// The Service passed to the constructor comes from the "service" collection, and xUnit runs
    /// that collection's tests one after another. Stored configs, written files and added objects
    /// stay visible to the other tests of the collection.
    /// </summary>
    [Collection("service")]
    public class SyncApiTests
    {
        private readonly Service _service;
        /// <summary>
        /// One extra expression per contact; the contact test expects its result as the single
        /// AdditionalExpressions entry. Stellung.Take(0).ToList() elsewhere gives an empty list of
        /// the same element type, so a call can ask for no extra expressions without passing null.
        /// </summary>
        private static readonly List<AdditionalExpressionDto> Stellung = new List<AdditionalExpressionDto> { new AdditionalExpressionDto { Expression = "stellung" } };

        public SyncApiTests(Service service)
        {
            _service = service;
        }

        /// <summary>
        /// Blocks on .Result. The status is asserted before parsing, so a non-200 answer fails the
        /// test here and not later as a JSON parse error.
        /// </summary>
        private JObject Post(string route, object request)
        {
            var response = _service.Client().PostAsync(route, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Every route gets the same StoreOutlookConfigRequest body, so the refusal cannot depend
        /// on the request type. Each answer must still be HTTP 200, checked in Post, with the
        /// refusal carried in ErrorMessage, LicenseIsValid and Successful.
        /// </summary>
        [Theory]
        [InlineData("contacts/getcontacts")]
        [InlineData("outlookconfig/storeconfig")]
        [InlineData("outlookconfig/getconfigs")]
        [InlineData("outlookconfig/getconfig")]
        [InlineData("activities/getactivities")]
        [InlineData("activities/getactivitycontent")]
        [InlineData("activities/getabsences")]
        public void Every_route_is_refused_without_a_valid_licence(string route)
        {
            var answer = Post(route, new StoreOutlookConfigRequest { Username = "admin", Password = "secret", AdminName = "admin", AdminPassword = "secret", Type = "t", Name = "n" });

            Assert.Equal("License is invalid", (string)answer["ErrorMessage"]);
            Assert.False((bool)answer["LicenseIsValid"]);
            Assert.False((bool)answer["Successful"]);
        }

        [Fact]
        public void The_login_test_checks_the_Vertec_login_and_reports_the_licence()
        {
            // The login test answers 200 whether or not the login works. One account is accepted,
            // and the other is refused with the licence also reported as invalid in the same
            // answer.
            Assert.True((bool)Post("logintest", new LoginDtoRequest { Username = "carol", Password = "secret" })["LoginSuccessful"]);
            var refused = Post("logintest", new LoginDtoRequest { Username = "otto", Password = "secret" });
            Assert.False((bool)refused["LoginSuccessful"]);
            Assert.False((bool)refused["LicenseIsValid"]);
        }

        [Fact]
        public void Contacts_are_read_from_a_Vertec_folder()
        {
            // Reads folder 100 of the test data directly through IVertecConnection, asking for the
            // one Stellung expression per contact.
            var page = _service.Resolve<IVertecConnection>().GetContacts("admin", "secret", false, 100, Stellung, null, null);

            // The ids must come back in this order, and all four fit on one page, so hasMorePages
            // is false.
            Assert.Equal(new long[] { 30, 31, 32, 33 }, page.Contacts.Select(c => c.Id));
            Assert.False(page.hasMorePages);
            var bob = page.Contacts.Single(c => c.Id == 33);
            Assert.Equal(new[] { "Berger", "Bob", "Beispiel AG", "bob.berger@beispiel.test" }, new[] { bob.Name, bob.FirstName, bob.CompanyName, bob.EmailAddress });
            Assert.Equal("Einkaufsleiter", bob.AdditionalExpressions.Single());
            // Contact 30 is expected to hold in Name the same text that contact 33 holds in
            // CompanyName.
            Assert.Equal("Beispiel AG", page.Contacts.Single(c => c.Id == 30).Name);
        }

        [Fact]
        public void Activities_absences_and_activity_content_are_read_from_Vertec()
        {
            var vertec = _service.Resolve<IVertecConnection>();

            // Folder 102 is read with an empty expression list, not null.
            var activities = vertec.GetActivities("admin", "secret", false, 102, Stellung.Take(0).ToList());
            Assert.Equal(new long[] { 80, 82 }, activities.Select(a => a.Id));
            // Index 1 is id 82, the second in the asserted order.
            var erp = activities[1];
            Assert.Equal("Projektstart ERP", erp.Titel);
            Assert.Equal(new System.DateTime(2025, 3, 5, 14, 30, 0), erp.KalenderVon);
            Assert.Equal(90, erp.KalenderDauer);
            Assert.True(activities[0].Erledigt);

            // The one "beschreibung" expression gives each absence's single AdditionalExpressions
            // entry. MinutenAbwesend is a nullable int, and the first absence must keep null
            // rather than 0.
            var absences = vertec.GetAbsences("admin", "secret", false, 103, new List<AdditionalExpressionDto> { new AdditionalExpressionDto { Expression = "beschreibung" } });
            Assert.Equal(new[] { "Ferien", "Arzttermin" }, absences.Select(a => a.AdditionalExpressions.Single()));
            Assert.Equal(new int?[] { null, 90 }, absences.Select(a => a.MinutenAbwesend));
            Assert.Equal("Arzt", absences[1].Typ);

            // Activity 80's content is read twice. The first call passes a token with the flag
            // true. The second passes a password with the flag false. The last two strings are
            // expressions evaluated on the activity: one gives the file name and the other the
            // content. So "documentFullName" yields offerte.eml, and "titel + '.eml'" builds the
            // name from the title.
            var content = vertec.GetActivityContent("admin", "vertec-test-api-token", true, 80, _service.Vertec.ApiUrl, "documentFullName", "content");
            // The content starts with "b'" and then the mail text, so it arrives in that prefixed
            // form.
            Assert.StartsWith("b'Subject: Offerte", content.content);
            Assert.Equal("offerte.eml", content.fileName);
            var byPassword = vertec.GetActivityContent("admin", "secret", false, 80, _service.Vertec.ApiUrl, "titel + '.eml'", "content");
            Assert.Equal("Offerte besprochen.eml", byPassword.fileName);

            // Adds an Ordner object with no children to the store, which is shared with the
            // running test server. The store is locked while the object is added.
            var emptyFolder = new VertecServer.VObject { Class = _service.Vertec.Store.GetClass("Ordner") };
            lock (_service.Vertec.Store) _service.Vertec.Store.Add(emptyFolder);
            // An empty folder must give an empty list, not null or an exception.
            Assert.Empty(vertec.GetActivities("admin", "secret", false, emptyFolder.Id, Stellung.Take(0).ToList()));
        }

        [Fact]
        public void Outlook_configurations_are_stored_and_read_by_type_and_name()
        {
            var dataStore = _service.Resolve<IDataStore>();
            // Three configs are stored: two of the sync type and one of another type that reuses
            // the name "Team". The name list must therefore filter by type.
            dataStore.StoreOutlookConfiguration(new OutlookConfiguration { Type = Constants.configtype_outlooksyncconfig, Name = "Team", Configuration = "{\"a\":1}" });
            dataStore.StoreOutlookConfiguration(new OutlookConfiguration { Type = Constants.configtype_outlooksyncconfig, Name = "Alle", Configuration = "{}" });
            dataStore.StoreOutlookConfiguration(new OutlookConfiguration { Type = "other", Name = "Team", Configuration = "x" });

            // Names come back sorted, "Alle" before "Team". A lookup with the literal
            // "OutlookSyncConfig" must find the configs stored under the constant.
            Assert.Equal(new[] { "Alle", "Team" }, dataStore.GetOutlookConfigurationNames("OutlookSyncConfig"));
            // The name match ignores case, so "team" finds "Team". The type keeps the other-type
            // "Team" out.
            Assert.Equal("{\"a\":1}", dataStore.RetrieveOutlookConfiguration(Constants.configtype_outlooksyncconfig, "team").Configuration);
            // An unknown name gives null, not an exception.
            Assert.Null(dataStore.RetrieveOutlookConfiguration(Constants.configtype_outlooksyncconfig, "Keine"));
        }

        [Fact]
        public void Files_are_uploaded_and_downloaded_and_a_wrong_password_or_folder_is_refused()
        {
            var file = Service.Files + "upload.txt";
            var client = _service.Client();
            // Local helper that posts without asserting the status, because later calls expect 403
            // and 404.
            HttpResponseMessage Send(string route, object body) => client.PostAsync(route, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;

            // The upload uses the login "Upload" and the download uses "upload", and both must
            // work, so the login match ignores case. The file content written must read back as
            // the asserted text.
            Assert.Equal(HttpStatusCode.OK, Send("uploaddownload/uploadfile", new { Username = "Upload", Password = "secret", Filename = file, ContentB64 = "SGFsbG8=" }).StatusCode);
            Assert.Equal("Hallo", File.ReadAllText(file));
            var download = Send("uploaddownload/downloadfile", new { Username = "upload", Password = "secret", Filename = file });
            Assert.Equal("Hallo", download.Content.ReadAsStringAsync().Result);
            // The Content-Disposition file name may be quoted, so quotes are trimmed before
            // comparing.
            Assert.Equal("upload.txt", download.Content.Headers.ContentDisposition.FileName.Trim('"'));

            // The file is held open for reading with FileShare.Read while it is downloaded. The
            // download must still succeed, so the service's read must tolerate an existing reader.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal("Hallo", Send("uploaddownload/downloadfile", new { Username = "upload", Password = "secret", Filename = file }).Content.ReadAsStringAsync().Result);
            }

            // A wrong password gives 403. A path outside Service.Files, given either as an
            // absolute path or through "..", also gives 403. A missing file inside the folder
            // gives 404.
            Assert.Equal(HttpStatusCode.Forbidden, Send("uploaddownload/downloadfile", new { Username = "upload", Password = "wrong", Filename = file }).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send("uploaddownload/uploadfile", new { Username = "upload", Password = "secret", Filename = "/tmp/elsewhere.txt", ContentB64 = "SGFsbG8=" }).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send("uploaddownload/uploadfile", new { Username = "upload", Password = "secret", Filename = Service.Files + "../elsewhere.txt", ContentB64 = "SGFsbG8=" }).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("uploaddownload/downloadfile", new { Username = "upload", Password = "secret", Filename = Service.Files + "none.txt" }).StatusCode);
        }
    }
}
