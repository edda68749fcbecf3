/*
 * Checks the order-log pages. StoreRun writes an order, one run with a log file, and one sent-mail
 * record with an .eml file, in the same shape the engine records them. The first test walks the
 * run list with search and paging, the log text, the mail list and the .eml download. The second
 * drives bounce recognition end to end: a delivery report reaches the local IMAP inbox, the status
 * page shows the failed mail, and deactivation reaches the object store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using Xunit;

namespace MailOrder.Web.Tests
{
    [Collection("Service")]
    public class OrderLogTests
    {
        private readonly ServiceFixture _f;

        public OrderLogTests(ServiceFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// An order with one run that sent one mail to bob@mail.test, as the engine records it.
        /// </summary>
        private (Order Order, OrderLog Log, OrderLogMail Mail) StoreRun(Guid? sendConfig = null)
        {
            // Without a sendConfig argument, the order uses the config that GetSendConfig()
            // returns.
            var order = new Order { Id = Guid.NewGuid(), Name = "Protokollierter Auftrag", CreatedBy = _f.DataStore.GetUser("admin").Id, SendConfig = sendConfig ?? _f.DataStore.GetSendConfig().Id };
            _f.DataStore.StoreOrder(order);
            var log = new OrderLog { Id = Guid.NewGuid(), OrderId = order.Id, OrderStartedAt = DateTime.Now, SentMails = 1, PathToLogfile = Path.Combine(_f.Folder, order.Id + ".txt") };
            File.WriteAllLines(log.PathToLogfile, new[] { "Order started.", "Mail sent to Bob <bob@mail.test>." });
            _f.DataStore.UpsertOrderLog(log);
            // VertecId 31 ties the mail to the object that the bounce test later deactivates. The
            // random MessageId is what the delivery report refers to.
            var mail = new OrderLogMail { Id = Guid.NewGuid(), OrderId = order.Id, OrderLogId = log.Id, MailSentAt = DateTime.Now, Recipients = new List<string> { "bob@mail.test" }, CcRecipients = new List<string>(), BccRecipients = new List<string>(), VertecId = 31, MessageId = Guid.NewGuid() + "@mail.test", PathToEmailFile = Path.Combine(_f.Folder, order.Id + ".eml") };
            File.WriteAllText(mail.PathToEmailFile, "Subject: Newsletter\r\n\r\nHallo Bob\r\n");
            _f.DataStore.UpsertOrderLogMail(mail);
            return (order, log, mail);
        }

        [Fact]
        public void The_order_log_pages_show_a_run_its_log_and_its_mails_and_a_mail_downloads_as_eml()
        {
            var (order, log, mail) = StoreRun();

            // The runs page writes the ampersand in this link HTML-encoded.
            var link = $"/OrderLog/OrderLogContent?OrderId={order.Id}&amp;Id={log.Id}";
            var runs = _f.Admin.Page("/OrderLog/?OrderId=" + order.Id);
            Assert.Contains(link, runs);
            // Adds five later runs with status Error. A search for "Error" then leaves the stored
            // run off the first result page and shows it on the next.
            for (var i = 1; i <= 5; i++)
            {
                _f.DataStore.UpsertOrderLog(new OrderLog { Id = Guid.NewGuid(), OrderId = order.Id, OrderStartedAt = log.OrderStartedAt.AddMinutes(i), OrderStatus = OrderStatus.Error });
            }
            // Reads OrderId back from the page's form field, as a browser post would send it.
            var orderId = ("OrderId", Browser.Field(runs, "OrderId"));
            Assert.DoesNotContain(link, _f.Admin.Submit("/OrderLog/", orderId, ("SearchText", "Error")));
            Assert.Contains(link, _f.Admin.Submit("/OrderLog/", orderId, ("SearchText", "Error"), ("CurrentPage", "1"), ("NextPage", "true")));
            Assert.Contains(link, _f.Admin.Submit("/OrderLog/", orderId, ("ResetSearch", "true"), ("Page", "2")));
            // Each log line ends with <br/>, and angle brackets in the text are HTML-encoded.
            Assert.Contains("Order started.<br/>Mail sent to Bob &lt;bob@mail.test&gt;.", _f.Admin.Page($"/OrderLog/OrderLogContent?OrderId={order.Id}&Id={log.Id}"));
            var mails = _f.Admin.Page($"/OrderLog/OrderLogMails?OrderId={order.Id}&OrderLogId={log.Id}");
            Assert.Contains("bob@mail.test", mails);
            Assert.Contains("bob@mail.test", _f.Admin.Submit("/OrderLog/OrderLogMails", ("OrderId", Browser.Field(mails, "OrderId")), ("OrderLogId", Browser.Field(mails, "OrderLogId")), ("SearchText", "bob")));

            var download = _f.Admin.Get($"/OrderLog/DownloadOrderLogMail?OrderId={order.Id}&OrderLogId={log.Id}&Id={mail.Id}");
            Assert.Equal("message/rfc822", download.Content.Headers.ContentType.MediaType);
            // The file name arrives in quotes in the header, so Trim removes them before the
            // compare.
            Assert.Equal($"{order.Id}.eml", download.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Contains("Hallo Bob", download.Content.ReadAsStringAsync().Result);

            // An order administrator opens the bounce recognition of another user's order.
            order.CreatedBy = Guid.NewGuid();
            _f.DataStore.StoreOrder(order);
            Assert.Contains("Bounce-Erkennung starten", _f.Admin.Page($"/OrderLog/OrderLogBounces?OrderId={order.Id}&OrderLogId={log.Id}"));
        }

        [Fact]
        public void Bounce_recognition_is_started_its_status_page_shows_the_bounced_mail_and_the_address_is_deactivated()
        {
            var admin = _f.DataStore.GetUser("admin");
            admin.VertecApiToken = "vertec-test-api-token";
            _f.DataStore.StoreUser(admin);
            // The bounce config turns on IMAP and points to the local mail server's ports.
            var sendConfig = new SendConfig { Id = Guid.NewGuid(), Name = "Bounces", SendMode = SendMode.Smtp, SmtpHost = "127.0.0.1", SmtpPort = 10025, ActivateImapForBounce = true, ImapHostname = "127.0.0.1", ImapPort = 10143, ImapUsername = "mailorder@mail.test", ImapPassword = "secret" };
            _f.DataStore.StoreSendConfig(sendConfig);
            var (order, log, mail) = StoreRun(sendConfig.Id);
            SendDeliveryStatusReport(mail.MessageId);

            var query = $"?OrderId={order.Id}&OrderLogId={log.Id}";
            Assert.Contains("Bounce-Erkennung starten", _f.Admin.Page("/OrderLog/OrderLogBounces" + query));
            var started = _f.Admin.Post("/OrderLog/OrderLogBounces", ("OrderId", order.Id.ToString()), ("OrderLogId", log.Id.ToString()));
            Assert.Equal("/OrderLog/OrderLogBouncesStatus" + query, started.Headers.Location.OriginalString);

            string status = null;
            // Polls the status page up to 100 times at 100 ms, about ten seconds in all, until it
            // shows both a Failed row and the finished message.
            for (var i = 0; i < 100 && !((status = _f.Admin.Page("/OrderLog/OrderLogBouncesStatus" + query)).Contains("<td>Failed</td>") && status.Contains("Beendet.")); i++)
            {
                Thread.Sleep(100);
            }
            // The row lists the recipient, the object id and the status.
            Assert.Contains("<td>bob@mail.test </td><td>31</td><td>Failed</td>", status);

            Assert.Contains("<li>31</li>", _f.Admin.Page("/OrderLog/OrderLogInactivateBounces" + query));
            Assert.Contains("inaktiviert", _f.Admin.Submit("/OrderLog/OrderLogInactivateBounces", ("OrderId", order.Id.ToString()), ("OrderLogId", log.Id.ToString())));
            // Deactivation finishes in the background, so this polls the object store the same
            // way. false.Equals stays false while the value is null or still true.
            for (var i = 0; i < 100 && !false.Equals(_f.Vertec.Store.Get(31).Values["aktiv"]); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(false, _f.Vertec.Store.Get(31).Values["aktiv"]);
        }

        /// <summary>
        /// The report bob's mail server sends back for the mail with this id; returns once it is in the inbox.
        /// </summary>
        private static void SendDeliveryStatusReport(string messageId)
        {
            // Has the delivery report sent for the message id, then polls the inbox up to 50 times
            // at 200 ms until a subject containing that id appears. Check refreshes the folder
            // between searches.
            MonoTestHost.DeliveryStatusReport.Send(messageId, "Undelivered Mail " + messageId, "failed");
            using (var client = new ImapClient())
            {
                client.Connect("127.0.0.1", 10143, false);
                client.Authenticate("mailorder@mail.test", "secret");
                // Opened read-only, since the loop only searches the inbox.
                client.Inbox.Open(FolderAccess.ReadOnly);
                for (var i = 0; i < 50 && client.Inbox.Search(SearchQuery.SubjectContains(messageId)).Count == 0; i++)
                {
                    Thread.Sleep(200);
                    client.Inbox.Check();
                }
            }
        }
    }
}
