/*
 * Drives the Connector fluent API end to end: each test gets its own VertecStandIn server, started
 * in a field initializer and stopped in Dispose, so data changed by one test does not reach the
 * next. WithPassword and WithApiToken build connectors for the two login paths, while WithAnswer
 * instead runs a call against a throwaway HttpListener that replies with fixed XML and records the
 * request bodies, so the sent XML can be inspected. The tests cover queries, creates, updates,
 * deletes, raw commands, error answers from the server, refused logins and certificate acceptance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using talriVel.VertecXmlConnector;
using VertecServer;
using Xunit;

namespace VertecXmlConnector.Tests
{
    /// <summary>Part 013's own API against the Vertec stand-in (a fresh server and seed per test).</summary>
    public class ConnectorTests : IDisposable
    {
        private readonly VertecStandIn _server = VertecStandIn.Start();

        public void Dispose() => _server.Stop();

        /// <summary>
        /// Password login needs both the XML and the separate auth URL; one retry keeps failing
        /// logins quick and gives the max-retries message checked in the login test.
        /// </summary>
        private Connector WithPassword(string user = "admin", string password = "secret") =>
            new Connector(VertecVersion.Unicode).UseVertecXmlServerUrl(_server.XmlUrl).UseVertecXmlServerAuthUrl(_server.LoginUrl)
                .AuthenticateWith(user, password).SetMaxRetries(1);

        /// <summary>
        /// The token path sets no auth URL and uses the NonUnicode version, so both encodings are
        /// exercised against the same server.
        /// </summary>
        private Connector WithApiToken(string token = "vertec-test-api-token") =>
            new Connector(VertecVersion.NonUnicode).UseVertecXmlServerUrl(_server.XmlUrl).UseApiToken(token).SetMaxRetries(1);

        [Fact]
        public void QueryReadsMembersAndExpressionsOfEachClass()
        {
            // Query by class name with an SQL filter; ordering by bold_id fixes the result order
            // to 30, 31, 33 for the positional asserts below.
            var result = WithPassword().Query("Adresseintrag")
                .UseSqlWhere("BOLD_ID IN (30,31,33)")
                .UseSqlOrderBy("bold_id")
                .AcceptAllVertecTypesInResult()
                .AddField("defaultEmail", VertecFieldType.ObjectReference)
                .AddField("defaultFax", VertecFieldType.ObjectReference)
                .AddExpression("name_oc", VertecFieldType.String,
                    "if oclIsTypeOf(Kontakt) then if oclAsType(Kontakt).person.notnull then oclAsType(Kontakt).person.asString else name endif else name endif")
                .AddExpression("Emailadresse", VertecFieldType.String, "defaultEmail.zieladresse")
                .AddExpression("City", VertecFieldType.String, "defaultAdresse.adresse.ort")
                .AddExpression("isMale", VertecFieldType.Boolean, "isMale")
                .AddExpression("Geburtsdatum", VertecFieldType.DateTime, "geburtsdatum")
                .Execute().Results;

            Assert.Equal(new long?[] { 30, 31, 33 }, result.Select(o => o.ObjectId));
            // The three ids are of different subclasses, and the name_oc expression picks
            // person.asString only for a Kontakt with a person, which gives "Berger, Bob" for 33
            // and plain name for the others.
            Assert.Equal(new[] { "firma", "person", "kontakt" }, result.Select(o => o.VertecType));
            Assert.Equal(new object[] { "Beispiel AG", "Berger", "Berger, Bob" }, result.Select(o => (object)o["name_oc"]));
            Assert.Equal(43L, (long?)result[1]["defaultEmail"]);
            // An unset reference comes back as null rather than 0.
            Assert.Null((long?)result[1]["defaultFax"]);
            // Read with the key emailadresse although the expression was added as Emailadresse, so
            // this assert relies on the indexer ignoring case.
            Assert.Equal("bob@mail.test", (string)result[1]["emailadresse"]);
            Assert.Equal("Zürich", (string)result[0]["City"]);
            Assert.Null((string)result[2]["City"]);
            Assert.True((bool)result[1]["isMale"]);
            Assert.False((bool)result[0]["isMale"]);
            Assert.Equal(new DateTime(1975, 4, 12), (DateTime?)result[1]["Geburtsdatum"]);

            // Here the query is an OCL expression instead of a class name, so ExpectResultType
            // names the class of the answered objects.
            var activities = WithApiToken().Query("Aktivitaet.allInstances->select(kalendervon.notnull)->orderby(titel)")
                .ExpectResultType("Aktivitaet")
                .AddField("titel", VertecFieldType.String)
                .AddField("eintraege", VertecFieldType.ObjectReferenceList)
                .AddField("kalenderdauer", VertecFieldType.Integer)
                .AddExpression("Von", VertecFieldType.String, "kalendervon.formatdatetime('yyyy-mm-dd') + 'T' + kalendervon.formatdatetime('hh:nn:ss')")
                .Execute().Results;
            Assert.Equal(new object[] { "Offerte besprochen", "Projektstart ERP" }, activities.Select(o => (object)o["titel"]));
            // An ObjectReferenceList field comes back as a List<long?>, empty rather than null
            // when there are no entries.
            Assert.Equal(new long?[] { 32 }, (List<long?>)activities[0]["eintraege"]);
            Assert.Empty((List<long?>)activities[1]["eintraege"]);
            Assert.Equal(90L, (long)activities[1]["kalenderdauer"]);
            // The Von expression joins two formatdatetime results with 'T', giving a sortable text
            // timestamp such as 2025-03-05T14:30:00.
            Assert.Equal("2025-03-05T14:30:00", (string)activities[1]["Von"]);

            // Query without an expression plus UseBaseObjectId reads exactly the object 100; its
            // Text field is returned as stored, markup and braces included.
            var folder = WithApiToken().Query().UseBaseObjectId(100).AcceptAllVertecTypesInResult()
                .AddField("bemerkung", VertecFieldType.Text).Execute().Results.Single();
            Assert.Equal("<p>Guten Tag {{asString}}</p>", (string)folder["bemerkung"]);
        }

        /// <summary>Runs the call against a server that answers every request with the given XML; gives the request bodies.</summary>
        private static List<string> WithAnswer(string answer, Action<string> call)
        {
            // Binding to port 0 lets the OS pick a free port, which is read and released so the
            // HttpListener prefix below can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/xml/";
            probe.Stop();
            var requests = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The loop answers every request with the same XML on a background task until the
            // listener is closed; its outcome is never awaited.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Bodies are appended in arrival order and read by the caller only after call
                    // returns and the listener is closed.
                    requests.Add(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            try
            {
                call(url);
            }
            finally
            {
                // Closing in finally frees the port even when the call throws, which some tests
                // expect.
                listener.Close();
            }
            return requests;
        }

        [Fact]
        public void QueryReadsAnAnswerWithoutWhitespaceAndSendsPlainText()
        {
            VertecQueryResult result = null;
            // The answer has no whitespace between elements, so the parser must not depend on text
            // nodes between them.
            WithAnswer("<Envelope><Body><QueryResponse><Projektbearbeiter><objid>10</objid><name>Admin Anna</name></Projektbearbeiter>"
                + "<Projektbearbeiter><objid>11</objid><name>Clerk Carol</name></Projektbearbeiter></QueryResponse></Body></Envelope>",
                url => result = new Connector(VertecVersion.Unicode).UseVertecXmlServerUrl(url).UseApiToken("t").SetMaxRetries(1)
                    .Query("Projektbearbeiter").ExpectResultType("Projektbearbeiter").AddField("name", VertecFieldType.String).Execute());
            Assert.Equal(new long?[] { 10, 11 }, result.Results.Select(o => o.ObjectId));
            Assert.Equal(new object[] { "Admin Anna", "Clerk Carol" }, result.Results.Select(o => (object)o["name"]));

            // A server before Unicode, its requests re-encoded with encoding 1 (ASCII).
            var requests = WithAnswer("<Envelope><Body><QueryResponse/></Body></Envelope>",
                url => new Connector(VertecVersion.NonUnicode).UseVertecEncoding(1).UseVertecXmlServerUrl(url).UseApiToken("t").SetMaxRetries(1)
                    .Query("Projektbearbeiter").UseSqlWhere("aktiv=1").ExpectResultType("Projektbearbeiter").Execute());
            // Single expects exactly one request, so the token connector sends no separate login
            // call; the Selection element carries the OCL and SQL filter as element text.
            var selection = XElement.Parse(requests.Single()).Descendants("Selection").Single();
            Assert.Equal("Projektbearbeiter", selection.Element("ocl").Value);
            Assert.Equal("aktiv=1", selection.Element("sqlwhere").Value);
        }

        [Fact]
        public void CreateSendsKeyValueAndTagTextEscaped()
        {
            VertecQueryResult created = null;
            // Unlike the query answer, this one has newlines between elements, which the parser
            // must skip.
            var requests = WithAnswer("<Envelope><Body><CreateResponse>\n<Aktivitaet>\n<objid>1000</objid></Aktivitaet>\n</CreateResponse></Body></Envelope>", url =>
            {
                var connector = new Connector(VertecVersion.Unicode).UseVertecXmlServerUrl(url).UseApiToken("t").SetMaxRetries(1);
                // KeyValue and Tag field types change how the value is wrapped in the request, as
                // the asserts below show.
                created = connector.Create().AddField("titel", VertecFieldType.KeyValue).AddField("stichwort", VertecFieldType.Tag)
                    .AddObject(new VertecObject(connector, "Aktivitaet").AddValue("titel", "Anfrage <Shop> & Preise").AddValue("stichwort", "R&D"))
                    .Execute();
            });
            Assert.Equal(1000L, created.Results.Single().ObjectId);
            // The request element is looked up as aktivitaet, so the class name given as
            // Aktivitaet is sent lowercase.
            var activity = XElement.Parse(requests.Single()).Descendants("aktivitaet").Single();
            Assert.Equal("titel", activity.Element("titel").Element("keyvalue").Element("key").Value);
            // XElement.Parse would fail on raw angle brackets or ampersands, and Value unescapes,
            // so matching the original text shows the value was escaped in the request.
            Assert.Equal("Anfrage <Shop> & Preise", activity.Element("titel").Element("keyvalue").Element("value").Value);
            // A Tag field is sent as an add element inside tag.
            Assert.Equal("R&D", activity.Element("stichwort").Element("tag").Element("add").Value);
        }

        [Fact]
        public void AcceptingUnsafeCertificatesLeavesOtherHostsChecked()
        {
            // The login OCL answers the session's user, id 10 for admin.
            var login = WithPassword().AcceptUnsafeSslCertificate().Query("TimSession.allInstances->first.login").AcceptAllVertecTypesInResult().Execute();
            Assert.Equal(10L, login.Results.Single().ObjectId);
            // ServicePointManager's callback is process-wide static, so what
            // AcceptUnsafeSslCertificate installed stays visible here and to later tests.
            var check = ServicePointManager.ServerCertificateValidationCallback;
            // A certificate chain error is accepted for the Vertec server's own host.
            Assert.True(check(WebRequest.Create(new Uri(new Uri(_server.XmlUrl), "/api")), null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            // For any other host the same error is still refused.
            Assert.False(check(WebRequest.Create("https://mail.test/"), null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        [Fact]
        public void CreateStoresEachValueKindAndAnswersTheNewIds()
        {
            var connector = WithApiToken();
            // Adding eintraege twice collects both references on one field, read back as a
            // two-element list.
            var activity = new VertecObject(connector, "aktivitaet")
                .AddValue("titel", "Anfrage <Shop> & Preise")
                .AddValue("datum", new DateTime(2025, 4, 1, 8, 30, 0))
                .AddValue("projekt", 51L)
                .AddValue("erledigt", true)
                .AddValue("kontaktart", 1)
                .AddValue("eintraege", 32L)
                .AddValue("eintraege", 33L);
            var created = connector.Create()
                .AddField("titel", VertecFieldType.String)
                .AddField("datum", VertecFieldType.DateTime)
                .AddField("projekt", VertecFieldType.ObjectReference)
                .AddField("erledigt", VertecFieldType.Boolean)
                .AddField("kontaktart", VertecFieldType.Integer)
                .AddField("eintraege", VertecFieldType.ObjectReference)
                .AddObject(activity)
                .AddObject(new VertecObject(connector, "DocumentData").AddValue("data", "Inhalt"))
                .Execute().Results;

            // Created objects come back in the order sent, with their type names lowercase.
            Assert.Equal(new[] { "aktivitaet", "documentdata" }, created.Select(o => o.VertecType));
            // Reading back uses ObjectReferenceList for eintraege although it was written field by
            // field as ObjectReference.
            var read = connector.Query().UseBaseObjectId(created[0].ObjectId.Value).AcceptAllVertecTypesInResult()
                .AddField("titel", VertecFieldType.String)
                .AddField("datum", VertecFieldType.DateTime)
                .AddField("projekt", VertecFieldType.ObjectReference)
                .AddField("erledigt", VertecFieldType.Boolean)
                .AddField("kontaktart", VertecFieldType.Integer)
                .AddField("eintraege", VertecFieldType.ObjectReferenceList)
                .Execute().Results.Single();
            Assert.Equal("Anfrage <Shop> & Preise", (string)read["titel"]);
            Assert.Equal(new DateTime(2025, 4, 1, 8, 30, 0), (DateTime?)read["datum"]);
            Assert.Equal(51L, (long?)read["projekt"]);
            Assert.True((bool)read["erledigt"]);
            // Integer fields are read back as long.
            Assert.Equal(1L, (long)read["kontaktart"]);
            Assert.Equal(new long?[] { 32, 33 }, (List<long?>)read["eintraege"]);
        }

        [Fact]
        public void UpdateChangesTheObjectThroughItsBaseClass()
        {
            var connector = WithPassword();
            // The object 31 is addressed through its base class Adresseintrag, not its concrete
            // class.
            var result = connector.Update().AddField("aktiv", VertecFieldType.Boolean)
                .AddObject(new VertecObject(connector, "Adresseintrag", 31).AddValue("aktiv", false))
                .Execute();

            Assert.Equal("Updated 1 Objects", result.UpdateResult.UpdateResultText);
            var active = connector.Query("Adresseintrag").UseSqlWhere("aktiv=1").AcceptAllVertecTypesInResult().Execute().Results;
            // Only 31 drops out; 32, which the first query did not include, is also active.
            Assert.Equal(new long?[] { 30, 32, 33 }, active.Select(o => o.ObjectId));
        }

        [Fact]
        public void DeleteRemovesTheObjects()
        {
            var connector = WithPassword();
            var result = connector.Delete().AddObject(130).Execute();

            Assert.Equal("Deleted 1 Objects", result.DeleteResultText);
            // The Scripteintrag filter finds nothing once 130 is deleted, so 130 was the only
            // entry matching it.
            Assert.Empty(connector.Query("Scripteintrag.allInstances->select(freeReference->sqllike('talriVel%'))")
                .ExpectResultType("Scripteintrag").Execute().Results);
        }

        [Fact]
        public void RawCommandIsExecuted()
        {
            var connector = WithApiToken();
            // RawCommand sends the given XML unchanged; here it deactivates user 11.
            connector.RawCommand("<Update><Projektbearbeiter><objref>11</objref><aktiv>0</aktiv></Projektbearbeiter></Update>").Execute();

            var users = connector.Query("Projektbearbeiter").UseSqlWhere("aktiv=1").ExpectResultType("Projektbearbeiter").Execute().Results;
            Assert.Equal(new long?[] { 10 }, users.Select(o => o.ObjectId));
        }

        [Fact]
        public void FaultsOfTheServerReachTheCaller()
        {
            var connector = WithPassword();
            // A query error answer arrives wrapped in VertecXmlConnectorException, with the fault
            // exception as its inner exception.
            var query = Assert.Throws<VertecXmlConnectorException>(() => connector.Query("Projektbearbeiter")
                .AddField("gibtsnicht", VertecFieldType.String).ExpectResultType("Projektbearbeiter").Execute());
            Assert.Contains("gibtsnicht", Assert.IsType<VertecXmlConnectorFaultException>(query.InnerException).Fault.FaultString);

            // A create error answer is thrown directly as the fault exception, not wrapped.
            var create = Assert.Throws<VertecXmlConnectorFaultException>(() => connector.Create()
                .AddObject(new VertecObject(connector, "Gibtsnicht").AddValue("name", "x")).Execute());
            Assert.Contains("gibtsnicht", create.Fault.FaultString);

            // One unknown id makes the whole delete fail, and the next line shows 130 still
            // exists, so no partial delete happened.
            Assert.Throws<VertecXmlConnectorFaultException>(() => connector.Delete().AddObject(130).AddObject(99999).Execute());
            Assert.Single(connector.Query().UseBaseObjectId(130).AcceptAllVertecTypesInResult().Execute().Results);
        }

        [Fact]
        public void LoginIsRefusedForWrongCredentialsAnInactiveUserAndAnUnknownToken()
        {
            var wrongPassword = Assert.Throws<VertecXmlConnectorException>(() => WithPassword("admin", "falsch").Query("Projektbearbeiter").ExpectResultType("Projektbearbeiter").Execute());
            // A wrong password and an inactive user give the same inner message, so the two cases
            // cannot be told apart by the caller.
            Assert.Equal("Invalid Credentials for logging in in Vertec.", wrongPassword.InnerException.Message);

            var inactive = Assert.Throws<VertecXmlConnectorException>(() => WithPassword("otto", "secret").Query("Projektbearbeiter").ExpectResultType("Projektbearbeiter").Execute());
            Assert.Equal("Invalid Credentials for logging in in Vertec.", inactive.InnerException.Message);

            var unknownToken = Assert.Throws<VertecXmlConnectorException>(() => WithApiToken("falsch").Query("Projektbearbeiter").ExpectResultType("Projektbearbeiter").Execute());
            // An unknown token surfaces only as the max-retries message of the query itself.
            Assert.Equal("Max retries reached in VertecQuery.Execute().", unknownToken.Message);

            // A second active user logs in and the session reports id 11.
            var login = WithPassword("carol", "secret").Query("TimSession.allInstances->first.login").AcceptAllVertecTypesInResult().Execute();
            Assert.Equal(11L, login.Results.Single().ObjectId);
        }
    }
}
