/*
 * Sends a mail over the local SMTP server, makes a delivery status report come back to the
 * sender's IMAP inbox, and checks that BounceRecognizer ties it to the logged mail of an order
 * run. SendAndRecognize holds the shared path: store a send config, send, record an OrderLog and
 * an OrderLogMail carrying the sent message id, send the report, wait until it arrives, then run
 * recognition. One test feeds the found bounces' ids to Engine.InactivateBouncedObjects and checks
 * that the object is marked inactive. The theory checks which report actions count as bounces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using talriVel.MailMonkey.Core.Bounces;
using talriVel.MailMonkey.Data.SendEngines;
using talriVel.MailMonkey.Infrastructure.Shared;
using Autofac;
using talriVel.MailMonkey.Core.ExecutingEngine;
using talriVel.MailMonkey.Core.Parser;
using talriVel.MailMonkey.Core.SchedulerImpl;
using talriVel.MailMonkey.Data.DocumentStoreExtensions;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using TemplateManagerImpl;
using Xunit;

namespace MailOrder.Tests
{
    [Collection("MailOrder")]
    public class BounceTests
    {
        private readonly MailOrderFixture _f;

        public BounceTests(MailOrderFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Sends a mail of an order run to bob@mail.test, lets a report with this action come back to
        /// the send config's inbox and runs the bounce recognition over the run.
        /// </summary>
        private List<BounceResult> SendAndRecognize(Order order, OrderLogMail mailLog, string action)
        {
            // The config carries the IMAP account and ActivateImapForBounce. The recognizer later
            // finds it by config.Id.
            var config = _f.StoreSendConfig(SendMode.Smtp);
            var sent = new SmtpSendEngine(_f.Logging, _f.DataStore).SendMessage("mailorder@mail.test", "Mail Monkey", "Newsletter", new[] { "bob@mail.test" }, null, null, "<p>Hallo</p>", _f.Folder, new List<AttachedFile>(), config.Id);
            _f.DataStore.UpsertOrderLog(new OrderLog { Id = mailLog.OrderLogId, OrderId = order.Id, OrderStartedAt = DateTime.Now });
            mailLog.OrderId = order.Id;
            // The message id links the report back to this mail log. It is only known from the
            // send result, so it is set after sending.
            mailLog.MessageId = sent.MessageId;
            _f.DataStore.UpsertOrderLogMail(mailLog);
            // A fresh Guid in the subject lets FetchMail find this report and not an earlier one
            // in the shared inbox.
            var subject = "Undelivered Mail Returned to Sender " + Guid.NewGuid();
            MonoTestHost.DeliveryStatusReport.Send(sent.MessageId, subject, action);
            // FetchMail polls the inbox up to 50 times, 200 ms apart, so recognition runs only
            // once the report is there.
            MailOrderFixture.FetchMail("mailorder@mail.test", subject);

            // Recognition is limited to this send config, order and run.
            return new BounceRecognizer(_f.DataStore, _f.Logging).RecognizeBounces(config.Id, order.Id, mailLog.OrderLogId, null);
        }

        [Fact]
        public void A_delivery_status_report_for_a_sent_mail_is_recognized_and_its_address_deactivated_in_Vertec()
        {
            var user = new User { Id = Guid.NewGuid(), Login = "admin", VertecApiToken = "vertec-test-api-token", IsEnabled = true };
            _f.DataStore.StoreUser(user);
            var order = new Order { Id = Guid.NewGuid(), Name = "Bounce order", CreatedBy = user.Id };
            _f.DataStore.StoreOrder(order);
            // VertecId 32 is the object whose "aktiv" value is checked at the end.
            var mailLog = new OrderLogMail { Id = Guid.NewGuid(), OrderLogId = Guid.NewGuid(), VertecId = 32, MailSentAt = DateTime.Now };

            var bounces = SendAndRecognize(order, mailLog, "failed");

            Assert.Equal(mailLog.Id, bounces.Single().OrderLogLogId);
            Assert.Equal(BounceAction.Failed, bounces.Single().BounceAction);
            // The found bounces are read back by order, run and user. Their Vertec ids are what
            // InactivateBouncedObjects receives.
            var vertecIds = _f.DataStore.GetOrderLogFoundBounces(order.Id, mailLog.OrderLogId, user.Id).Select(x => x.VertecId).ToList();
            // The engine is built with a scheduler over an empty Autofac container, and the using
            // disposes the scheduler after the call.
            using (var scheduler = new MailMonkeyScheduler(_f.DataStore, _f.Logging, new ContainerBuilder().Build()))
            {
                var engine = new Engine(_f.Logging, _f.DataStore, new TemplateManager(_f.Logging, _f.DataStore), new ParserEngine(_f.Logging, new SharePointOnlineDocumentStore(), new AnzenDocumentStore()), scheduler, new SharePointOnlineDocumentStore(), new AnzenDocumentStore());
                engine.InactivateBouncedObjects(order.Id, vertecIds);
            }
            // Inactivation must leave "aktiv" false on object 32 in the test store.
            Assert.Equal(false, _f.Vertec.Store.Get(32).Values["aktiv"]);
        }

        /// <summary>
        /// The action string goes into the report. "delayed" must count as one bounce and
        /// "delivered" as none.
        /// </summary>
        [Theory]
        [InlineData("delayed", 1)]
        [InlineData("delivered", 0)]
        public void A_delayed_delivery_counts_as_a_bounce_and_a_delivered_one_does_not(string action, int bounceCount)
        {
            var order = new Order { Id = Guid.NewGuid(), Name = "Report order" };
            _f.DataStore.StoreOrder(order);

            Assert.Equal(bounceCount, SendAndRecognize(order, new OrderLogMail { Id = Guid.NewGuid(), OrderLogId = Guid.NewGuid() }, action).Count);
        }
    }
}
