/*
 * Sends one message through each send engine, using a send config that the fixture stores for that
 * mode, and checks what arrived. SMTP mail is fetched from the local mail server, SendGrid and
 * Graph mail from the fixture's cloud mailbox, and Teams posts from files written under the cloud
 * webhook folder. Each subject, apart from the Teams one, carries a new Guid, so a lookup by
 * recipient and subject finds only this test's mail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using talriVel.MailMonkey.Data.SendEngines;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using Xunit;

namespace MailOrder.Tests
{
    [Collection("MailOrder")]
    public class SendEngineTests
    {
        private readonly MailOrderFixture _f;

        public SendEngineTests(MailOrderFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Returns a new list with a new stream on every call, so no two tests share one stream
        /// object.
        /// </summary>
        private static List<AttachedFile> Attachment()
        {
            return new List<AttachedFile> { new AttachedFile { FileName = "Vertrag.txt", Content = new MemoryStream(Encoding.UTF8.GetBytes("Vertrag")) } };
        }

        [Fact]
        public void The_smtp_engine_delivers_the_mail_with_its_attachment_and_saves_it_as_eml()
        {
            var config = _f.StoreSendConfig(SendMode.Smtp);
            var subject = "SMTP " + Guid.NewGuid();

            // The second address list is checked by fetching a mail for that address as well. The
            // trailing true goes with the result's EmlFileName, whose file must exist afterwards.
            var result = new SmtpSendEngine(_f.Logging, _f.DataStore).SendMessage("mailorder@mail.test", "Mail Monkey", subject, new[] { "alice@mail.test" }, new[] { "bob@mail.test" }, null, "<p>Hallo</p>", _f.Folder, Attachment(), config.Id, true);

            var mail = MailOrderFixture.FetchMail("alice@mail.test", subject);
            // The header carries the id wrapped in angle brackets, while result.MessageId holds it
            // without them.
            Assert.Equal("<" + result.MessageId + ">", mail.Headers["Message-Id"]);
            Assert.Equal("<p>Hallo</p>", mail.HtmlBody);
            Assert.Equal("Vertrag.txt", mail.Attachments.Single().ContentDisposition.FileName);
            Assert.NotNull(MailOrderFixture.FetchMail("bob@mail.test", subject));
            Assert.True(File.Exists(result.EmlFileName));
        }

        [Fact]
        public void The_sendgrid_engine_hands_the_mail_to_sendgrid()
        {
            var config = _f.StoreSendConfig(SendMode.Sendgrid);
            // The engine receives only the config id together with the data store. The key
            // therefore has to be stored again before sending, or the engine would not see it.
            config.SendGridKey = "SG.local-test-key";
            _f.DataStore.StoreSendConfig(config);
            var subject = "SendGrid " + Guid.NewGuid();

            new SendGridSendEngine(_f.Logging, _f.DataStore).SendMessage("mailorder@mail.test", "Mail Monkey", subject, new[] { "alice@mail.test" }, null, null, "<p>Hallo</p>", _f.Folder, Attachment(), config.Id);

            var mail = _f.CloudMail("alice@mail.test", subject);
            // Checks only that the received body contains the HTML, not that the body matches it
            // exactly.
            Assert.Contains("<p>Hallo</p>", mail.HtmlBody);
            Assert.Equal("Vertrag.txt", mail.Attachments.Single().ContentDisposition.FileName);
        }

        [Fact]
        public void The_graph_engine_sends_the_mail_through_graph_after_signing_in()
        {
            var config = _f.StoreSendConfig(SendMode.SendEmailWithGraph);
            // This engine is given its tenant host and user through the SMTP fields of the config.
            // They are stored before the send for the same reason as the SendGrid key.
            config.SmtpHost = "talrivel.onmicrosoft.com";
            config.SmtpUsername = "mailorder-graph";
            _f.DataStore.StoreSendConfig(config);
            var subject = "Graph " + Guid.NewGuid();

            new EmailGraphSendEngine(_f.Logging, _f.DataStore).SendMessage("mailorder@mail.test", "Mail Monkey", subject, new[] { "alice@mail.test" }, null, null, "<p>Hallo</p>", _f.Folder, Attachment(), config.Id);

            var mail = _f.CloudMail("alice@mail.test", subject);
            Assert.Equal("<p>Hallo</p>", mail.HtmlBody);
            Assert.Equal("Vertrag.txt", mail.Attachments.Single().ContentDisposition.FileName);
        }

        [Fact]
        public void The_teams_engine_posts_the_card_to_the_channel_webhook()
        {
            var config = _f.StoreSendConfig(SendMode.SendChatToTeamsChannel);

            // The recipient is the webhook address under the fixture's cloud URL, and the body is
            // a JSON array of sections. The assertions below show the subject becoming the card's
            // summary.
            new GraphToChannelSendEngine(_f.Logging, _f.DataStore).SendMessage("mailorder@mail.test", "Mail Monkey", "Auftrag", new[] { _f.Cloud.Url + "webhook/orders" }, null, null, "[{\"text\":\"Hallo\"}]", _f.Folder, new List<AttachedFile>(), config.Id);

            // Each post to the webhook lands as one file in cloud/webhook/orders. Single expects
            // exactly one post there.
            var post = File.ReadAllText(Directory.GetFiles(Path.Combine(_f.Folder, "cloud", "webhook", "orders")).Single());
            Assert.Contains("\"summary\":\"Auftrag\"", post);
            Assert.Contains("\"sections\":[{\"text\":\"Hallo\"}]", post);
        }
    }
}
