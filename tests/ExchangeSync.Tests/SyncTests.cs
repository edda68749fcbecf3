using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExchangeSync.Tests
{
    /// <summary>
    /// --testrun with the sync configuration fetched from the Vertec stand-in (contacts folder 100, appointments 102,
    /// absences 103 for alice@mail.test), fed with what part 016 reads there.
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Leaves SyncConfigs out because SyncFromVertec is active, so the program fills them in
        /// itself; the licence test reads three of them back from the config file afterwards.
        /// </summary>
        static JObject Config(VertecFeed feed, string connectorUrl, object exchangeCredentials) => JObject.FromObject(new
        {
            VertecCredentials = new { Username = "admin", Password = "vertec-test-api-token", VertecOfficeConnectorUrl = connectorUrl },
            ExchangeCredentials = exchangeCredentials,
            SyncFromVertec = new { Active = true, WebServiceUrl = feed.Vertec.ConfigurationUrl, RestApiUrl = feed.Vertec.ApiUrl }
        });

        /// <summary>
        /// Runs the sync three times, the second after one Vertec contact changed, the third with --force,
        /// and returns per run the items written (Vertec id: last modified) of the given mailbox.
        /// </summary>
        static List<Dictionary<long, string>> SyncThreeTimes(SyncProgram program, VertecFeed feed, Func<Dictionary<long, string>> written)
        {
            // One dictionary per run: runs[0] is the plain run, runs[1] the run after the rename,
            // runs[2] the forced run.
            var runs = new List<Dictionary<long, string>>();
            foreach (var arguments in new[] { "--testrun", "--testrun", "--testrun --force" })
            {
                Assert.Contains("Testrun finished.", program.Run(arguments));
                runs.Add(written());
                // The rename happens after the first run, so only the second run sees contact 32
                // changed; the later passes set the same name again.
                feed.Vertec.Store.Get(32).Values["name"] = "Keller-Meier";
            }
            return runs;
        }

        static void AssertOnlyChangedThenAllWritten(List<Dictionary<long, string>> runs)
        {
            // The first run must write exactly these eight Vertec ids.
            Assert.Equal(new long[] { 30, 31, 32, 33, 80, 82, 90, 91 }, runs[0].Keys.OrderBy(k => k));
            // Timestamps are round-trip strings (format o), so any rewrite shows up as a different
            // value, and only 32, the renamed contact, may differ; a key missing from runs[0]
            // throws instead of failing the assertion.
            Assert.Equal(new long[] { 32 }, runs[1].Keys.Where(k => runs[1][k] != runs[0][k]));
            // The forced run must rewrite every item, including ones whose Vertec data did not
            // change.
            Assert.All(runs[2].Keys, k => Assert.NotEqual(runs[1][k], runs[2][k]));
        }

        [Fact]
        public void Testrun_against_the_mail_connector_service_ends_with_its_licence_refusal_logged()
        {
            using (var feed = new VertecFeed())
            using (var program = new SyncProgram())
            {
                // Points the program at the mail-connector service itself rather than at the
                // feed's own listener; that service refuses the licence, so each fetch ends with
                // the message checked below.
                program.Config = Config(feed, feed.StartMailConnector(), new { ExchangeEwsApiUrl = program.EwsUrl });

                var output = program.Run("--testrun");

                // The config started without SyncConfigs, so the three found here were written by
                // the run itself.
                Assert.Equal(3, program.Config["SyncConfigs"].Count());
                // Contacts and absences log with different wordings ("Fetching" and "Fetch"), and
                // both are matched exactly.
                Assert.Contains("Fetching the contacts from Vertec-Folder '100' ended with message: 'License is invalid'", output);
                Assert.Contains("Fetch the absences from Vertec-Folder '103' ended with message: 'License is invalid'", output);
                Assert.Contains("Testrun finished.", output);
            }
        }

        [Fact]
        public void On_premises_the_sync_writes_contacts_appointments_and_absences_then_only_what_changed_and_with_force_all()
        {
            using (var feed = new VertecFeed())
            using (var program = new SyncProgram())
            {
                program.Config = Config(feed, feed.Url, new { ExchangeEwsApiUrl = program.EwsUrl });

                // Contacts and calendar items go into one dictionary keyed by the VertecBoldId
                // extended property; a duplicate id makes ToDictionary throw, so a second copy of
                // an item fails the test.
                var runs = SyncThreeTimes(program, feed, () => program.Mailbox("alice@mail.test", "Contacts").Concat(program.Mailbox("alice@mail.test", "Calendar"))
                    .ToDictionary(i => (long)i["ExtendedProperties"].First(p => (string)p["PropertyDefinition"]["Name"] == "VertecBoldId")["Value"], i => ((DateTime)i["LastModifiedTime"]).ToString("o")));

                AssertOnlyChangedThenAllWritten(runs);
                // FileAs must have been rebuilt from the new surname as "Surname, Given name".
                var contact = program.Mailbox("alice@mail.test", "Contacts").Single(i => (string)i["Surname"] == "Keller-Meier");
                Assert.Equal("Keller-Meier, Karin", (string)contact["FileAs"]);
            }
        }

        /// <summary>Absences of folder 103 into alice@mail.test's calendar, on premises unless other credentials are given.</summary>
        static JObject AbsenceConfig(VertecFeed feed, SyncProgram program, bool doNotSyncPast, params object[] additionalExpressions) =>
            AbsenceConfig(feed, new { ExchangeEwsApiUrl = program.EwsUrl }, doNotSyncPast, additionalExpressions);

        /// <summary>
        /// Gives the program one sync config directly (SyncType 2, folder 103 into alice's
        /// calendar) instead of SyncFromVertec, so no sync configs are fetched; the expressions go
        /// in as AdditionalExpressions unchanged.
        /// </summary>
        static JObject AbsenceConfig(VertecFeed feed, object exchangeCredentials, bool doNotSyncPast, params object[] additionalExpressions) => JObject.FromObject(new
        {
            VertecCredentials = new { Username = "admin", Password = "vertec-test-api-token", VertecOfficeConnectorUrl = feed.Url },
            ExchangeCredentials = exchangeCredentials,
            SyncConfigs = new[] { new { SyncType = 2, SmtpMailTargetExchangePostbox = "alice@mail.test", SourceVertecFolderBoldId = 103, DoNotSyncPast = doNotSyncPast, AdditionalExpressions = additionalExpressions } }
        });

        /// <summary>
        /// Sorted, so the result compares in order with the expected id arrays.
        /// </summary>
        static IEnumerable<long> CalendarVertecIds(SyncProgram program) => program.Mailbox("alice@mail.test", "Calendar")
            .Select(i => (long)i["ExtendedProperties"].First(p => (string)p["PropertyDefinition"]["Name"] == "VertecBoldId")["Value"]).OrderBy(id => id);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void With_DoNotSyncPast_an_absence_that_began_before_today_is_written_once_over_two_runs(bool online)
        {
            // The Graph server keeps its mailboxes as files under this folder, and they are read
            // back at the end.
            var state = Path.Combine(Path.GetTempPath(), "exsync-cloud-" + Guid.NewGuid().ToString("N"));
            // Offline the using holds null, which it skips on dispose.
            using (var cloud = online ? new CloudServices.CloudServer(state).Start() : null)
            using (var feed = new VertecFeed())
            using (var program = new SyncProgram())
            {
                // Absence 90 now runs from yesterday to tomorrow: it began before today but is not
                // over, and DoNotSyncPast must still write it.
                feed.Vertec.Store.Get(90).Values["datum"] = DateTime.Today.AddDays(-1);
                feed.Vertec.Store.Get(90).Values["bisDatum"] = DateTime.Today.AddDays(1);
                // The program's trust store must hold the HTTPS server's certificate before the
                // program signs in there.
                if (online)
                    program.Trust(cloud.HttpsUrl);
                program.Config = online
                    ? AbsenceConfig(feed, new { IsExchangeOnline = true, TenantId = "talrivel.onmicrosoft.com", Username = "exchangesync-graph", Password = "secret", GraphApiUrl = cloud.GraphUrl, AuthorityHost = cloud.HttpsUrl }, true)
                    : AbsenceConfig(feed, program, true);

                // The second run must find the item from the first run instead of adding another
                // one.
                Assert.Contains("Testrun finished.", program.Run("--testrun"));
                Assert.Contains("Testrun finished.", program.Run("--testrun"));

                // Only 90 may be present, and only once; online, the first single-value extended
                // property of each event file holds the Vertec id.
                Assert.Equal(new long[] { 90 }, online
                    ? Directory.GetFiles(Path.Combine(state, "calendars", "alice@mail.test"), "*.json").Select(file => long.Parse((string)JObject.Parse(File.ReadAllText(file))["singleValueExtendedProperties"][0]["value"]))
                    : CalendarVertecIds(program));
            }
        }

        [Fact]
        public void An_absence_that_fails_is_logged_and_the_sync_still_deletes_what_Vertec_no_longer_holds()
        {
            using (var feed = new VertecFeed())
            using (var program = new SyncProgram())
            {
                // The first run, without extra expressions, writes both absences.
                program.Config = AbsenceConfig(feed, program, false);
                program.Run("--testrun");
                Assert.Equal(new long[] { 90, 91 }, CalendarVertecIds(program));
                // Deactivating 91 and adding an expression that makes the absence write fail; the
                // run must log that failure and still remove 91.
                feed.Vertec.Store.Get(91).Values["aktiv"] = false;
                program.Config = AbsenceConfig(feed, program, false, new { OclExpression = "'Nowhere/Atlantis'", ExchangeFieldTypeId = 999 });

                var output = program.Run("--testrun");

                Assert.Contains("Exception while creating/updating absence in Exchange", output);
                // 90 stays, and 91 is gone despite the failure.
                Assert.Equal(new long[] { 90 }, CalendarVertecIds(program));
            }
        }

        [Fact]
        public void In_Exchange_Online_the_sync_writes_contacts_appointments_and_absences_then_only_what_changed_and_with_force_all()
        {
            var state = Path.Combine(Path.GetTempPath(), "exsync-cloud-" + Guid.NewGuid().ToString("N"));
            using (var cloud = new CloudServices.CloudServer(state).Start())
            using (var feed = new VertecFeed())
            using (var program = new SyncProgram())
            {
                // Trust runs before the config is written and before any sync run.
                program.Trust(cloud.HttpsUrl);
                program.Config = Config(feed, feed.Url, new
                {
                    IsExchangeOnline = true, TenantId = "talrivel.onmicrosoft.com", Username = "exchangesync-graph", Password = "secret",
                    GraphApiUrl = cloud.GraphUrl, AuthorityHost = cloud.HttpsUrl
                });

                // One JSON file per Graph item under contacts and calendars; the first
                // single-value extended property holds the Vertec id.
                var runs = SyncThreeTimes(program, feed, () => new[] { "contacts", "calendars" }
                    .SelectMany(kind => Directory.GetFiles(Path.Combine(state, kind, "alice@mail.test")))
                    .Select(file => JObject.Parse(File.ReadAllText(file)))
                    .ToDictionary(i => long.Parse((string)i["singleValueExtendedProperties"][0]["value"]), i => ((DateTime)i["lastModifiedDateTime"]).ToString("o")));

                AssertOnlyChangedThenAllWritten(runs);
                // Attachments sit in folders named *.attachments beside the events, and exactly
                // one file must exist across all of them.
                var attachments = Directory.GetDirectories(Path.Combine(state, "calendars", "alice@mail.test"), "*.attachments").SelectMany(Directory.GetFiles);
                Assert.Equal("#microsoft.graph.fileAttachment", (string)JObject.Parse(File.ReadAllText(attachments.Single()))["@odata.type"]);
            }
        }
    }
}
