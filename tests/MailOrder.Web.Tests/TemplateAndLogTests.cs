/*
 * Uses the shared admin session to drive the template pages, the log page, the statistics page and
 * the validation of the order wizard. It checks the results both in the files under HtmlTemplates
 * beside the test binaries and in the fixture's data store. Templates sit in a folder per user
 * named by the user id, and the template list shows them as owner login, backslash, file name. The
 * fixture deletes that HtmlTemplates folder before the service starts, so only files written by
 * tests in the collection are present.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using talriVel.MailMonkey.Infrastructure.Shared;
using Xunit;

namespace MailOrder.Web.Tests
{
    [Collection("Service")]
    public class TemplateAndLogTests
    {
        private readonly ServiceFixture _f;

        public TemplateAndLogTests(ServiceFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void Examples_are_added_and_a_template_is_created_listed_edited_and_deleted()
        {
            // Adds the example templates; the list must then show Beispiel-Adresse.html for admin
            // exactly once. The regex escapes the backslash to match the single backslash in the
            // page.
            Assert.Contains("Beispielvorlagen hinzugefügt", _f.Admin.Submit("/Templates/AddExamples"));
            var list = _f.Admin.Page("/Templates/");
            Assert.Single(Regex.Matches(list, @"<td>admin\\Beispiel-Adresse.html</td>"));

            // The empty edit page proposes a file name in its NewFileName field. A post that sends
            // no Name and no NewFileNameB64 is refused; the next one sends the proposed name back
            // Base64-encoded.
            var newFileName = Browser.Field(_f.Admin.Page("/Templates/Edit"), "NewFileName");
            Assert.Contains("Bitte einen Namen angeben.", _f.Admin.Submit("/Templates/Edit", ("CreationMode", "True"), ("Content", "<p>Hallo</p>")));
            var saved = _f.Admin.Submit("/Templates/Edit", ("CreationMode", "True"), ("NewFileNameB64", Convert.ToBase64String(Encoding.UTF8.GetBytes(newFileName))), ("Name", "Rundbrief.html"), ("Content", "<p>Hallo {{name}}</p>"));
            Assert.Contains("Gespeichert.", saved);
            // The saved page carries the stored file name, which the later edit, delete and file
            // checks all use.
            var fileName = Browser.Field(saved, "NewFileName");
            Assert.Contains(@"<td>admin\Rundbrief.html</td>", _f.Admin.Submit("/Templates/", ("SearchText", "rundbrief")));
            // Asking for the next page from page 2 of the same search still shows the match.
            Assert.Contains(@"<td>admin\Rundbrief.html</td>", _f.Admin.Submit("/Templates/", ("SearchText", "rundbrief"), ("CurrentPage", "2"), ("NextPage", "true")));

            Assert.Contains("Hallo {{name}}", _f.Admin.Page("/Templates/Edit?FileName=" + Uri.EscapeDataString(fileName)));
            // Editing an existing file sends an empty NewFileNameB64, keeps the file name and
            // overwrites the file's content on disk.
            Assert.Contains("Gespeichert.", _f.Admin.Submit("/Templates/Edit", ("FileName", fileName), ("NewFileNameB64", ""), ("Name", "Rundbrief.html"), ("IsPublic", "on"), ("Content", "<p>Guten Tag {{name}}</p>")));
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HtmlTemplates", fileName);
            Assert.Equal("<p>Guten Tag {{name}}</p>", File.ReadAllText(file));

            Assert.Contains($"Vorlage '{fileName}' löschen?", _f.Admin.Page("/Templates/Delete?FileName=" + Uri.EscapeDataString(fileName)));
            Assert.Contains("Vorlage gelöscht", _f.Admin.Submit("/Templates/Delete", ("FileName", fileName)));
            // After the confirming post the file is gone from disk and the list no longer names
            // it.
            Assert.False(File.Exists(file));
            Assert.DoesNotContain("Rundbrief.html", _f.Admin.Page("/Templates/"));
        }

        [Fact]
        public void The_latest_log_lines_and_the_monthly_statistics_are_shown()
        {
            // A line logged through a new LoggingService appears on the log page HTML-encoded,
            // with the umlaut as a numeric entity and the markup escaped, followed by a line
            // break.
            new LoggingService().Log(LogSeverity.Information, "Logzeile für die Seite <b>fett</b>.");
            Assert.Contains("Logzeile f&#252;r die Seite &lt;b&gt;fett&lt;/b&gt;.<br>", _f.Admin.Page("/Logs/"));

            // Two updates for today, 7 with false and 2 with true, appear in the current month's
            // row as the counts 7 and 2, in that column order.
            _f.DataStore.UpdateSendStatistic(DateTime.Today, 7, false);
            _f.DataStore.UpdateSendStatistic(DateTime.Today, 2, true);
            Assert.Contains($"<tr><td>{DateTime.Today.Year}</td><td>{DateTime.Today.Month}</td><td>7</td><td>2</td></tr>", _f.Admin.Page("/Stats/"));
        }

        [Fact]
        public void The_order_wizard_refuses_a_step_with_missing_fields()
        {
            // A template written straight into admin's folder, which is named by admin's user id,
            // is expected to appear twice in the wizard's first page.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HtmlTemplates", _f.DataStore.GetUser("admin").Id.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Schritt1.html"), "<p>Hallo</p>");
            var id = Browser.Field(_f.Admin.Page("/Orders/Create"), "Id");

            // Step one posted with an empty name and no send configuration or template stays at
            // (1/5). It shows one message per missing field and fills the send configuration list
            // again.
            var page = _f.Admin.Submit("/Orders/Create", ("Id", id), ("EditMode", "Create"), ("Name", ""), ("DataSourceType", "1"));
            Assert.Contains("(1/5)", page);
            Assert.Contains("Bitte einen Namen angeben.", page);
            Assert.Contains("Bitte eine Sendeeinstellung wählen.", page);
            Assert.Contains("Bitte eine Vorlage wählen.", page);
            var sendConfig = _f.DataStore.GetSendConfig();
            Assert.Contains($"<option value=\"{sendConfig.Id}\">{sendConfig.Name}</option>", page);
            Assert.Equal(2, Regex.Matches(page, "Schritt1.html\">admin").Count);
            // Once corrected, the same order moves on to step two.
            page = _f.Admin.Submit("/Orders/Create", ("Id", id), ("EditMode", "Create"), ("Name", "Korrigiert"), ("SendConfig", sendConfig.Id.ToString()), ("Template", "Beispiel-Adresse.html"), ("DataSourceType", "1"));
            Assert.Contains("(2/5)", page);

            // Step five with an interval of 0 stays at (5/5), because intervals must be at least
            // 1.
            page = _f.Admin.Submit("/Orders/Create5", ("Id", id), ("EditMode", "Create"), ("SchedulerIntervalValue", "0"));
            Assert.Contains("(5/5)", page);
            Assert.Contains("Bitte ein Intervall ab 1 angeben.", page);
        }
    }
}
