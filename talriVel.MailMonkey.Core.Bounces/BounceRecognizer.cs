/*
 * Scans an IMAP inbox for delivery status notifications that answer mails sent in one run of an
 * order, and records which of those mails bounced. RecognizeBounces loads the send configuration
 * and the run's mails, then opens the inbox read-only. It matches each message's In-Reply-To to a
 * stored MessageId, and for each match that carries a message/delivery-status part it downloads
 * the message and gets the reported action from ProcessDeliveryStatusNotification. Progress is
 * written to the data store in 10% steps, and a finally block resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using talriVel.MailMonkey.Data.SendEngines;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;

namespace talriVel.MailMonkey.Core.Bounces
{
/// <summary>
/// Keeps no state between calls other than the data store and logging service passed to the
/// constructor.
/// </summary>
public class BounceRecognizer : IBounceRecognizer
{
        private IDataStore _DataStore;

        private ILoggingService _LoggingService;

        /// <summary>
        /// Returns the bounces found and also saves them through the data store; throws for
        /// configurations whose send mode is not SMTP.
        /// </summary>
        public List<BounceResult> RecognizeBounces(Guid SendConfigId, Guid orderId, Guid orderLogId, Guid? userId)
        {
                _LoggingService.Log(LogSeverity.Information, $"Bounce-Erkennung für Auftrag '{orderId}' / Lauf '{orderLogId}' gestartet.");
                try
                {
                        SendConfig sendConfig = _DataStore.GetSendConfig(SendConfigId);
                        // When this throws, the finally block still runs and writes a not-running
                        // status, even though no running status was set yet.
                        if (sendConfig.SendMode != SendMode.Smtp)
                        {
                                throw new Exception("Bounce recognition only supported for SMTP.");
                        }

                        List<OrderLogMail> mails = _DataStore.GetAllOrderLogMails(orderId, orderLogId, userId);
                        _DataStore.SetOrderLogStatus(orderId, orderLogId, userId, new BounceStatus
                        {
                                BounceRecognitionProgress = 0,
                                BounceRecognitionIsRunning = true
                        });
                        List<BounceResult> bounceResults = new List<BounceResult>();
                        using (ImapClient client = new ImapClient())
                        {
                                client.Connect(sendConfig.ImapHostname, sendConfig.ImapPort, sendConfig.ImapUseSsl);
                                client.Authenticate(sendConfig.ImapUsername, sendConfig.ImapPassword);
                                client.Inbox.Open(FolderAccess.ReadOnly);
                                // Fetching from index 0 to -1 covers every message in the inbox;
                                // Full supplies the envelope and body structure read below, and
                                // UniqueId is needed to download a message later.
                                List<IMessageSummary> summaries = client.Inbox.Fetch(0, -1, MessageSummaryItems.Full | MessageSummaryItems.UniqueId).ToList();
                                int processed = 0;
                                int count = summaries.Count();
                                int lastProgress = 0;
                                foreach (IMessageSummary item in summaries)
                                {
                                        string originalMessageId = item.Envelope.InReplyTo;
                                        // Only stored mails whose MessageId equals this message's
                                        // In-Reply-To value are matched.
                                        IEnumerable<OrderLogMail> mailsAssumable = mails.Where((OrderLogMail x) => x.MessageId == originalMessageId);
                                        if (mailsAssumable.Count() > 0 && item.BodyParts.FirstOrDefault((BodyPartBasic x) => x.ContentType.MimeType.ToLowerInvariant() == "message/delivery-status") != null)
                                        {
                                                // Only candidates are downloaded in full; every
                                                // other message is judged from its summary alone.
                                                MimeMessage mimeMessage = client.Inbox.GetMessage(item.UniqueId);
                                                BounceAction action = ProcessDeliveryStatusNotification(mimeMessage);
                                                // Delivered, Expanded and Unknown results are not
                                                // counted as bounces, but Relayed is.
                                                if (action == BounceAction.Failed || action == BounceAction.Delayed || action == BounceAction.Relayed)
                                                {
                                                        bounceResults.Add(new BounceResult
                                                        {
                                                                OrderLogLogId = mailsAssumable.First().Id,
                                                                BounceAction = action
                                                        });
                                                        _LoggingService.Log(LogSeverity.Information, "E-Mail mit der MessageId '" + originalMessageId + "' ist bounced.");
                                                }
                                        }

                                        // Uses the count before the increment, so the value stays
                                        // below 100. For example, with count 25 and processed 13
                                        // it is 1300 / 25 = 52, which rounds down to 50. Count is
                                        // never zero inside the loop.
                                        int progress = processed * 100 / count;
                                        progress = progress / 10 * 10;
                                        // Because lastProgress starts at 0, the first 0% is not
                                        // reported again, and each 10% step is stored once.
                                        if (lastProgress != progress)
                                        {
                                                lastProgress = progress;
                                                _LoggingService.Log(LogSeverity.Information, $"Bounce-Erkennung: {progress}%");
                                                _DataStore.SetOrderLogStatus(orderId, orderLogId, userId, new BounceStatus
                                                {
                                                        BounceRecognitionProgress = progress,
                                                        BounceRecognitionIsRunning = true
                                                });
                                        }

                                        processed++;
                                }

                                // The bounced status is written only when at least one bounce was
                                // found.
                                if (bounceResults.Count > 0)
                                {
                                        _DataStore.SetMailsBouncedStatus(orderId, orderLogId, userId, bounceResults);
                                }
                        }

                        return bounceResults;
                }
                finally
                {
                        // Runs on success and on failure, so the status always ends as not running
                        // with progress 0.
                        _DataStore.SetOrderLogStatus(orderId, orderLogId, userId, new BounceStatus
                        {
                                BounceRecognitionProgress = 0,
                                BounceRecognitionIsRunning = false
                        });
                        _LoggingService.Log(LogSeverity.Information, $"Bounce-Erkennung für Auftrag '{orderId}' / Lauf '{orderLogId}' beendet.");
                }
        }

        public BounceRecognizer(IDataStore dataStore, ILoggingService loggingService)
        {
                _DataStore = dataStore;
                _LoggingService = loggingService;
        }

        /// <summary>
        /// Returns null for any send mode other than SMTP and Graph.
        /// </summary>
        private ISendEngine GetSendEngine(SendMode sendMode)
        {
                ISendEngine result = null;
                if (sendMode == SendMode.Smtp)
                {
                        result = new SmtpSendEngine(_LoggingService, _DataStore);
                }

                if (sendMode == SendMode.SendEmailWithGraph)
                {
                        result = new EmailGraphSendEngine(_LoggingService, _DataStore);
                }

                return result;
        }

        /// <summary>
        /// Returns the Action of the first per-recipient status group whose value it recognizes, or
        /// Unknown when there is no delivery-status report or no known action.
        /// </summary>
        private BounceAction ProcessDeliveryStatusNotification(MimeMessage message)
        {
                MultipartReport report = message.Body as MultipartReport;
                // A body that is not a multipart/report, or whose report type is not
                // delivery-status (checked without regard to case), gives Unknown.
                if (report == null || report.ReportType == null || !report.ReportType.Equals("delivery-status", StringComparison.OrdinalIgnoreCase))
                {
                        return BounceAction.Unknown;
                }

                foreach (MessageDeliveryStatus status in report.OfType<MessageDeliveryStatus>())
                {
                        _ = status.StatusGroups[0]["Original-Envelope-Id"];
                        // Starts at index 1 because, in a delivery status report, the first group
                        // holds the per-message fields and the groups after it hold the
                        // per-recipient fields.
                        for (int i = 1; i < status.StatusGroups.Count(); i++)
                        {
                                _ = status.StatusGroups[i]["Original-Recipient"];
                                // The match is case-sensitive, and a missing or unrecognized
                                // Action value matches no case, so the search moves on to the next
                                // recipient group.
                                switch (status.StatusGroups[i]["Action"])
                                {
                                case "failed":
                                        return BounceAction.Failed;
                                case "delayed":
                                        return BounceAction.Delayed;
                                case "delivered":
                                        return BounceAction.Delivered;
                                case "relayed":
                                        return BounceAction.Relayed;
                                case "expanded":
                                        return BounceAction.Expanded;
                                }
                        }
                }

                return BounceAction.Unknown;
        }
}
}
