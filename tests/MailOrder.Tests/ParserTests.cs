/*
 * Renders HTML templates through the parser engine against a base object from the shared fixture,
 * then checks the produced HTML and the attached files. Each test builds a new engine through
 * Render, which combines the fixture's logging and connection with new SharePoint and Anzen
 * document stores. Tests that need documents first write them under the fixture's document root or
 * its local cloud folder, where the stores find them. Some tests change stored object values. Only
 * one restores them; the others leave their changes in the fixture, which later tests in the
 * collection share.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using talriVel.MailMonkey.Core.Parser;
using talriVel.MailMonkey.Data.DocumentStoreExtensions;
using talriVel.MailMonkey.Infrastructure.Shared;
using Xunit;

namespace MailOrder.Tests
{
    /// <summary>
    /// Test classes in the same named collection share one fixture instance, and xUnit runs them
    /// one after another instead of in parallel.
    /// </summary>
    [Collection("MailOrder")]
    public class ParserTests
    {
        private readonly MailOrderFixture _f;

        public ParserTests(MailOrderFixture fixture)
        {
            _f = fixture;
            // xUnit creates a new instance for every test, so this runs before each one. The
            // invariant culture makes numeric formats such as currency:0.00 print 60 as "60.00",
            // with a dot.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// Parses the template against baseObjectId over a new connection from the fixture. The
        /// returned block carries both ParsedHtml and AttachedFiles.
        /// </summary>
        private HtmlParserOutputBlock Render(long baseObjectId, string template)
        {
            var parser = new ParserEngine(_f.Logging, new SharePointOnlineDocumentStore(), new AnzenDocumentStore());
            return parser.ParseHtml(new HtmlParserInputBlock(baseObjectId, _f.Connection(), template));
        }

        [Fact]
        public void A_template_renders_values_formats_loops_folders_conditions_and_attaches_files()
        {
            // The document folder of object 31 is DocumentRoot/Person/31. The attachfile tag with
            // "self" and the pattern '*.txt' is expected to find the one file written here.
            var dokPfad = Path.Combine(_f.Vertec.Store.DocumentRoot, "Person", "31");
            Directory.CreateDirectory(dokPfad);
            File.WriteAllText(Path.Combine(dokPfad, "Vertrag.txt"), "Vertrag");

            // Covers plain values, a datetime format, two conditions (isMale holds for object 31,
            // name='Keller' does not), a foreach over allInstances ordered by code, a foreach over
            // an sql class-and-where pair, a folder-entry loop over 102 with integer:000 (60 gives
            // 060) and currency:0.00 (60 gives 60.00), a rendered folder, and an attachment.
            var output = Render(31, "<p>{{vorname}} {{name}}, {{geburtsdatum[datetime:dd.MM.yyyy]}}</p>"
                + "{{@if(isMale)}}<b>Herr</b>{{@endif}}{{@if(name='Keller')}}<b>Frau</b>{{@endif}}"
                + "<ul>{{@foreach(Projekt.allInstances->orderby(code))}}<li>{{code}}</li>{{@endforeach}}</ul>"
                + "<ol>{{@foreach(sql:\"Projekt\",\"projektnummer='P-1001'\")}}<li>{{projektnummer}}</li>{{@endforeach}}</ol>"
                + "{{@foreachfolderentry(102)}}<i>{{titel}} {{kalenderdauer[integer:000]}} {{kalenderdauer[currency:0.00]}}</i>{{@endforeachfolderentry}}"
                + "{{@renderfolder(100)}}{{@attachfile(\"self\",\"'*.txt'\")}}");

            // The attachfile tag adds no text of its own. renderfolder(100) produces a table with
            // a header row and one row per folder entry.
            Assert.Equal("<p>Bob Berger, 12.04.1975</p><b>Herr</b><ul><li>ERP</li><li>WEB</li></ul><ol><li>P-1001</li></ol>"
                + "<i>Offerte besprochen 060 60.00</i><i>Projektstart ERP 090 90.00</i>"
                + "<table><tr><th>Name</th><th>E-Mail</th><th>Bezeichnung</th></tr>"
                + "<tr><td>Beispiel AG</td><td>info@beispiel.test</td><td>Beispiel AG</td></tr>"
                + "<tr><td>Berger</td><td>bob@mail.test</td><td>Berger, Bob</td></tr>"
                + "<tr><td>Berger</td><td>bob.berger@beispiel.test</td><td>Berger, Bob</td></tr>"
                + "<tr><td>Keller</td><td>karin.keller@beispiel.test</td><td>Keller, Karin</td></tr></table>", output.ParsedHtml);
            Assert.Equal("Vertrag.txt", output.AttachedFiles.Single().FileName);
        }

        [Fact]
        public void Files_are_attached_from_sharepoint_and_anzen_folders()
        {
            // The drives/dms part of the cloud folder is where "sharepoint:\Kunden\Berger" is read
            // from, and the anzen part is where "anzen:\Kunden\Keller" is read from. Both files
            // share a name, so only their contents tell the two stores apart.
            var library = Path.Combine(_f.Folder, "cloud", "drives", "dms", "Kunden", "Berger");
            Directory.CreateDirectory(library);
            File.WriteAllText(Path.Combine(library, "Offerte.pdf"), "SharePoint");
            var anzen = Path.Combine(_f.Folder, "cloud", "anzen", "Kunden", "Keller");
            Directory.CreateDirectory(anzen);
            File.WriteAllText(Path.Combine(anzen, "Offerte.pdf"), "Anzen");
            // These dokPfad values are not restored, so objects 33 and 32 keep the store paths for
            // the rest of the fixture's life.
            _f.Vertec.Store.Get(33).Values["dokPfad"] = @"sharepoint:\Kunden\Berger";
            _f.Vertec.Store.Get(32).Values["dokPfad"] = @"anzen:\Kunden\Keller";

            var sharePoint = Render(33, "{{@attachfile(\"self\",\"'Offerte.pdf'\")}}").AttachedFiles.Single();
            var anzenFile = Render(32, "{{@attachfile(\"self\",\"'Offerte.pdf'\")}}").AttachedFiles.Single();

            // One array assertion checks both file names and both contents. "SharePoint" and
            // "Anzen" prove that each file came from its own store.
            Assert.Equal(new[] { "Offerte.pdf", "SharePoint", "Offerte.pdf", "Anzen" }, new[] { sharePoint.FileName, Encoding.UTF8.GetString(sharePoint.Content.ToArray()), anzenFile.FileName, Encoding.UTF8.GetString(anzenFile.Content.ToArray()) });
        }

        [Fact]
        public void A_formatted_expression_is_cached_apart_from_the_same_expression_unformatted()
        {
            // The same date appears formatted, then unformatted, then formatted again. If the
            // cache did not keep the format as part of its key, the middle placeholder would print
            // "1975", or the last one would print the full value.
            var output = Render(31, "{{geburtsdatum[datetime:yyyy]}}|{{geburtsdatum}}|{{geburtsdatum[datetime:yyyy]}}");

            // The unformatted value is read straight through the connection, so the expectation
            // does not depend on how the date is printed.
            Assert.Equal("1975|" + _f.Connection().GetVertecExpression(31, "geburtsdatum") + "|1975", output.ParsedHtml);
        }

        /// <summary>
        /// An unknown class makes the whole loop render as the error marker while the text around
        /// it stays. A later loop still renders. In the sql where clause, {code} is filled from
        /// object 55. A nested sql loop fills {boldid} from each outer project, giving one phase
        /// for ERP and two for WEB.
        /// </summary>
        [Theory]
        [InlineData(31, "a{{@foreach(Unbekannt.allInstances)}}x{{@endforeach}}b", "a!!! ERROR IN EXPRESSION !!!b")]
        [InlineData(31, "a{{@foreach(Unbekannt.allInstances)}}x{{@endforeach}}b{{@foreach(Projekt.allInstances->orderby(code))}}{{code}}{{@endforeach}}", "a!!! ERROR IN EXPRESSION !!!bERPWEB")]
        [InlineData(55, "{{@foreach(sql:\"ProjektPhase\",\"code='{code}'\",\"bold_id\")}}{{projekt.code}};{{@endforeach}}", "WEB;ERP;")]
        [InlineData(31, "{{@foreach(Projekt.allInstances->orderby(code))}}{{code}}:{{@foreach(sql:\"ProjektPhase\",\"projekt={boldid}\")}}{{code}},{{@endforeach}};{{@endforeach}}", "ERP:KONZEPT,;WEB:KONZEPT,UMSETZUNG,;")]
        public void Loops_show_expression_errors_fill_sql_parameters_from_the_object_and_nest(long baseObjectId, string template, string expected)
        {
            Assert.Equal(expected, Render(baseObjectId, template).ParsedHtml);
        }

        [Theory]
        [InlineData("a{{@if(isMale)}}b{{@unbekannt}}{{name}}", "a{{@if(isMale)}}b{{@unbekannt}}Berger")]
        [InlineData("{{@foreach(Projekt.allInstances->orderby(code))}}{{code}}:{{@foreachfolderentry(102)}}{{titel}},{{@endforeachfolderentry}};{{@endforeach}}", "ERP:Offerte besprochen,Projektstart ERP,;WEB:Offerte besprochen,Projektstart ERP,;")]
        [InlineData("{{@foreachfolderentry(102)}}{{titel}};{{@endforeachfolderentry}}|{{@foreachfolderentry(102)}}{{kalenderdauer[integer:0]}};{{@endforeachfolderentry}}", "Offerte besprochen;Projektstart ERP;|60;90;")]
        public void Open_tags_stay_and_folder_loops_close_with_their_own_end_tag(string template, string expected)
        {
            // Runs the parse on a task with a 30-second wait, so a parse that never ends fails
            // this test instead of stalling the whole run.
            var rendering = Task.Run(() => Render(31, template).ParsedHtml);

            Assert.True(rendering.Wait(30000), "The parse does not end.");
            Assert.Equal(expected, rendering.Result);
        }

        [Fact]
        public void Files_attached_in_a_folder_loop_and_sql_values_with_quotes_reach_the_mail()
        {
            // One activity folder is left empty and one holds a text file. The assertion expects
            // exactly one attachment from the whole folder loop.
            Directory.CreateDirectory(Path.Combine(_f.Vertec.Store.DocumentRoot, "Aktivitaet", "82"));
            var dokPfad = Path.Combine(_f.Vertec.Store.DocumentRoot, "Aktivitaet", "80");
            Directory.CreateDirectory(dokPfad);
            File.WriteAllText(Path.Combine(dokPfad, "Protokoll.txt"), "Protokoll");
            var person = _f.Vertec.Store.Get(34).Values;
            var name = person["name"];
            // The apostrophe goes into the value substituted for {name} in the where clause. The
            // expected first name shows that the query still found this person.
            person["name"] = "D'Amico";
            try
            {
                var output = Render(34, "{{@foreachfolderentry(102)}}{{@attachfile(\"self\",\"'*.txt'\")}}{{@endforeachfolderentry}}{{@foreach(sql:\"Person\",\"name='{name}'\")}}{{vorname}}{{@endforeach}}");

                Assert.Equal("Zora", output.ParsedHtml);
                Assert.Equal("Protokoll.txt", output.AttachedFiles.Single().FileName);
            }
            finally
            {
                // Restored in finally, so other tests in the shared fixture see the original name
                // even when an assertion fails.
                person["name"] = name;
            }
        }

        [Fact]
        public void The_document_stores_list_past_the_first_page_and_reach_anzen_below_a_base_path()
        {
            var library = Path.Combine(_f.Folder, "cloud", "drives", "dms", "Archiv");
            Directory.CreateDirectory(library);
            // Writes twelve files. The count of 12 then checks that the listing returns every
            // file, even though the store returns its results in pages.
            for (int i = 0; i < 12; i++)
            {
                File.WriteAllText(Path.Combine(library, $"Beleg{i:00}.pdf"), "Beleg");
            }
            Directory.CreateDirectory(Path.Combine(_f.Folder, "cloud", "anzen", "Archiv"));
            File.WriteAllText(Path.Combine(_f.Folder, "cloud", "anzen", "Archiv", "Beleg.pdf"), "Anzen");
            var sharePoint = new SharePointOnlineDocumentStore();
            // Credentials and a site address for the SharePoint store. The Anzen store's base
            // address is the cloud URL plus "anzen", so "anzen:\Archiv" resolves below that base.
            sharePoint.SetCredentials("mailorder-sharepoint", "secret", "https://talrivel.sharepoint.com/sites/dms/Dokumente");
            var anzen = new AnzenDocumentStore();
            anzen.SetCredentials("anzen", "secret", _f.Cloud.Url + "anzen");

            Assert.Equal(12, sharePoint.EnumerateDocuments(@"sharepoint:\Archiv").Count());
            Assert.Equal("Anzen", Encoding.UTF8.GetString(anzen.SearchDocuments(@"anzen:\Archiv", "Beleg.pdf").Single().Content.ToArray()));
        }

        [Fact]
        public void An_attachment_count_other_than_the_expected_one_stops_the_mail()
        {
            Directory.CreateDirectory(Path.Combine(_f.Vertec.Store.DocumentRoot, "Kontakt", "32"));
            // The third attachfile argument gives the number of matches expected. When the actual
            // count differs, the parse throws MailMonkeyParserException instead of returning
            // output.
            Assert.Throws<MailMonkeyParserException>(() => Render(32, "{{@attachfile(\"self\",\"'*.pdf'\",\"1\")}}"));
        }
    }
}
