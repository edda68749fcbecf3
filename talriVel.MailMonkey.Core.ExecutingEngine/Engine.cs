/*
 * Runs one mail order from start to finish. It loads the order and its send configuration, opens a
 * connection with the order owner's credentials and checks the license. It then renders the
 * template for the objects returned by the order's folder or list expression and hands each
 * rendered message to a send engine chosen by SendMode. Progress is recorded in three places: the
 * stored order (status and counters through SetOrderStatus), an OrderLog record with OrderLogMail
 * entries in the data store, and a text file written by OrderLog under the local application data
 * folder. A failure on one object is counted as a warning and the loop moves on, while a failure
 * outside the loop ends the run with status Error. Once the main try block has been entered, its
 * finally block asks the scheduler for the next fire time and closes the OrderLog record.
 */
using talriVel.License.LicenseShared;
using talriVel.License.LicenseValidator;
using talriVel.MailMonkey.Data.DocumentStoreExtensions;
using talriVel.MailMonkey.Data.SendEngines;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.Infrastructure.VertecConnectionImpl;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace talriVel.MailMonkey.Core.ExecutingEngine
{
    /// <summary>
    /// This class is responsible to execute a whole Order
    /// </summary>
    public class Engine : IExecutingEngine
    {
        /// <summary>
        /// Collaborators set once by the constructor. The engine has no other fields, so all state
        /// for a run lives in the locals of ExecuteOrder.
        /// </summary>
        private ILoggingService _loggingService;
        private IDataStore _dataStore;
        private ITemplateManager _templateManager;
        private IHtmlParser _parser;
        private IMailMonkeyScheduler _scheduler;
        private SharePointOnlineDocumentStore _sharePointOnlineDocumentStore;
        private AnzenDocumentStore _anzenDocumentStore;

        /// <summary>
        /// ClearCredentials is called on both document stores here, once per engine instance,
        /// before any order is run through it.
        /// </summary>
        public Engine(ILoggingService loggingService, IDataStore dataStore, ITemplateManager templateManager, IHtmlParser parser, IMailMonkeyScheduler scheduler, SharePointOnlineDocumentStore sharepointDocStore, AnzenDocumentStore anzenDocumentStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;
            _templateManager = templateManager;
            _parser = parser;
            _scheduler = scheduler;
            _sharePointOnlineDocumentStore = sharepointDocStore;
            _sharePointOnlineDocumentStore.ClearCredentials();
            _anzenDocumentStore = anzenDocumentStore;
            _anzenDocumentStore.ClearCredentials();
        }

        /// <summary>
        /// Builds a fresh connection from the order owner's credentials and passes all given ids to
        /// it in one call. It only logs start and end; the order's status and logs are not touched.
        /// An exception from the order lookup or the connection setup reaches the caller.
        /// </summary>
        public void InactivateBouncedObjects(Guid orderId, List<long> VertecIds)
        {
            Order order = _dataStore.GetOrder(orderId);
            IVertecConnection vertecConnection = GetVertecConnection(order);
            _loggingService.Log(LogSeverity.Information, string.Format("Inaktivierung aller Bounced-Objekte für Auftrag mit der Id '{0}' gestartet.", orderId));
            vertecConnection.InactivateBouncedObjects(VertecIds);
            _loggingService.Log(LogSeverity.Information, string.Format("Inaktivierung aller Bounced-Objekte für Auftrag mit der Id '{0}' beendet.", orderId));
        }

        /// <summary>
        /// Creates a new engine instance on every call, each sharing this engine's logging service
        /// and data store. The checks are independent ifs, so the last matching mode wins. For a
        /// SendMode none of them matches, the method returns null.
        /// </summary>
        private ISendEngine GetSendEngine(SendMode sendMode)
        {
            ISendEngine sendEngine = null;
            if (sendMode == SendMode.Smtp)
            {
                sendEngine = new SmtpSendEngine(this._loggingService, this._dataStore);
            }

            if (sendMode == SendMode.Sendgrid)
            {
                sendEngine = new SendGridSendEngine(_loggingService, _dataStore);
            }

            if (sendMode == SendMode.SendEmailWithGraph)
            {
                sendEngine = new EmailGraphSendEngine(_loggingService, _dataStore);
            }

            if (sendMode == SendMode.SendChatToTeamsChannel)
            {
                sendEngine = new GraphToChannelSendEngine(_loggingService, _dataStore);
            }

            return sendEngine;
        }


        /// <summary>
        /// The run counts as a test run only when RecipientEmailForTest and WhichEmailToTest are
        /// both given. A non-null RecipientEmailForTest on its own is still enough to redirect
        /// every message to that address. With renderOnly set, messages are still rendered, counted
        /// and logged, but the send engine is told not to deliver them, and the reports and send
        /// statistics are skipped.
        /// </summary>
        public RenderedOrderResult ExecuteOrder(Guid id, string RecipientEmailForTest = null, int? WhichEmailToTest = null, TestMode? testMode = null, bool renderOnly = false)
        {
            RenderedOrderResult result = new RenderedOrderResult();
            Order order = null;
            OrderLog orderLog = new OrderLog();
            int SentMsgsCount = 0;
            DateTime startdate = DateTime.Now;

            // These lookups run before the try block. If one of them throws, or order.SendConfig
            // is null, the exception goes straight to the caller, and neither the catch (status
            // Error, failure mail) nor the finally (scheduler, OrderLog record) runs.
            order = _dataStore.GetOrder(id);
            SendConfig sendConfig = _dataStore.GetSendConfig(order.SendConfig.Value);
            ISendEngine sendEngine = GetSendEngine(sendConfig.SendMode);


            try
            {
                // The OrderLog record is stored as Running before any other work. The finally
                // block later updates this same object with the end time, final status and sent
                // count.
                orderLog.OrderId = order.Id;
                orderLog.OrderStartedAt = DateTime.Now;
                orderLog.OrderStatus = OrderStatus.Running;
                orderLog.TestMode = testMode;
                _dataStore.UpsertOrderLog(orderLog);
                // The start notice goes out before the license check, so the owner is told the
                // order started even when the license then stops it.
                if (order.SendMsgToUserOnJobStart)
                {
                    string subject = $"talriVel MailMonkey: Ihr Auftrag '{order.Name}' wurde gestartet.";
                    SendMessageToUser(order, subject, string.Empty);
                }

                var vertecConnection = GetVertecConnection(order);

                // If the license is invalid, the run stops with status Error and a result whose
                // Body holds the reason. The finally block still reschedules the job and closes
                // the OrderLog record.
                if (!LicenseIsValid(order, vertecConnection))
                {
                    _loggingService.Log(LogSeverity.Warning, "License is not valid. Executing of order stopped.");
                    SetOrderStatus(id, OrderStatus.Error);
                    // SetOrderStatus works on a freshly loaded copy of the order. The local order
                    // must also be updated because the finally block copies order.OrderStatus into
                    // the OrderLog record.
                    order.OrderStatus = OrderStatus.Error;
                    result.Body = "License is invalid";
                    return result;
                }

                // Resets the stored progress counters to 0 of 0 so the loop's updates start from a
                // clean state.
                SetOrderStatus(id, OrderStatus.Running, 0, 0);
                order.OrderStatus = OrderStatus.Running;
                // The pre-order shell command runs only after the license passes. Its exceptions
                // are logged inside the method and never stop the order.
                ExecuteShellCommand();
                // isTest only changes the name of the log folder (a Test suffix). Redirection and
                // test-mode behaviour are decided separately below.
                bool isTest = false;
                if (RecipientEmailForTest != null && WhichEmailToTest.HasValue)
                {
                    isTest = true;
                }


                // The returned run folder is reused as the output path for every SendMessage call
                // and for the final reports. OrderLog.txt inside it collects all text entries of
                // this run.
                var path = OrderLog(order, startdate, isTest, $"Order with Id '{id}' and Name '{order.Name}' started.");
                orderLog.PathToLogfile = Path.Combine(path, "OrderLog.txt");

                _loggingService.Log(LogSeverity.Information, $"Starting to execute order with the Id '{id} and Name '{order.Name}'.");

                if (RecipientEmailForTest != null && WhichEmailToTest.HasValue)
                {
                    if (testMode == TestMode.SingleTestEmail)
                    {
                        _loggingService.Log(LogSeverity.Information, $"in test mode to Email-Recipient '{RecipientEmailForTest}' for rendered E-Mail number '{WhichEmailToTest}'.");
                    }
                    if (testMode == TestMode.AllTestEmails)
                    {
                        _loggingService.Log(LogSeverity.Information, $"in test mode to Email-Recipient '{RecipientEmailForTest}' for ALL rendered E-Mails.");
                    }
                    if (testMode == TestMode.OnlyListOfRecipients)
                    {
                        _loggingService.Log(LogSeverity.Information, $"in test mode to Email-Recipient '{RecipientEmailForTest}' for a list of ALL Recipients.");
                    }
                }
                // The template comes either from the template manager by the order's template name
                // or from the data source folder through the connection. The folder option needs
                // DataSourceFolderId and fails the whole run without it.
                string template = null;
                if (!order.UseTemplateFromDataSourceFolder)
                {
                    template = _templateManager.GetTemplate(order.Template);
                }
                else
                {
                    if (!order.DataSourceFolderId.HasValue)
                    {
                        throw new MailMonkeyException("Option 'UseTemplateFromDataSourceFolder' used, but no data source folder id supplied.");
                    }

                    template = vertecConnection.GetTemplateFromFolder((long)(order.DataSourceFolderId));
                }

                // A master template, when set, wraps the order's template at its {{content}}
                // placeholder. The order's own template is then rendered only as part of the
                // master.
                if (!String.IsNullOrEmpty(order.MasterTemplate))
                {
                    //master template was selected by user / stored in database         
                    var masterTemplateHtml = _templateManager.GetTemplate(order.MasterTemplate);
                    template = ReplaceTemplateChildPlaceholder(masterTemplateHtml, template);
                }

                List<long> objectsToSend;

                // The global condition is evaluated once, before any object is loaded. If it
                // returns false, the run ends as Pending with an empty result and no mails, and
                // the text log notes that the condition was not met.
                if (!String.IsNullOrEmpty(order.DataSourceOclCondition))
                {
                    //check for condition to process this order...

                    _loggingService.Log(LogSeverity.Information, $"Order with the Id '{id} and Name '{order.Name}' has an OCL-Condition.");

                    if (!(vertecConnection.GetVertecBooleanGlobalExpressionResult(order.DataSourceOclCondition)))
                    {
                        _loggingService.Log(LogSeverity.Information, $"The OCL-Condition for Order with the Id '{id} and Name '{order.Name}' returned 'False'.");
                        OrderLog(order, startdate, isTest, $"Order with the Id '{id} and Name '{order.Name}' has an OCL-Condition which is not fulfilled.");
                        SetOrderStatus(id, OrderStatus.Pending);
                        order.OrderStatus = OrderStatus.Pending;
                        return result;
                    }

                }

                // Folder orders take the objects of DataSourceFolderId. All other data source
                // types evaluate DataSourceOcl as a list expression with 0 as the object argument.
                if (order.DataSourceType == DataSourceType.Folder)
                {
                    if (order.DataSourceFolderId == 0)
                    {
                        throw new MailMonkeyException("Order with DataSourceType 'Folder' has no folder-Id!");
                    }
                    objectsToSend = vertecConnection.GetVertecObjectsFromFolder((long)order.DataSourceFolderId, null, null, null);
                }
                else
                {
                    objectsToSend = vertecConnection.GetVertecListExpression(0, order.DataSourceOcl);
                }

                // Counts messages since the last sending pause. It is reset only when a pause
                // threshold is reached.
                int mailsSinceLastPause = 0;
                if (objectsToSend.Count < 1)
                {
                    _loggingService.Log(LogSeverity.Warning, $"Order with the Id '{id} and Name '{order.Name}' has an empty Object-Set (folder or OCL-Condition did not deliver entries).");
                }

                // MaxCountOfEmails is taken before SingleTestEmail narrows the set, so it reports
                // the full size of the data source.
                result.MaxCountOfEmails = objectsToSend.Count;

                if (RecipientEmailForTest != null && WhichEmailToTest.HasValue)
                {
                    // we are in test mode....

                    if (WhichEmailToTest > objectsToSend.Count)
                    {
                        // Out-of-range test numbers fall back to the first object. For example,
                        // with 5 objects, test number 7 becomes 1 and test number 0 becomes 1. The
                        // warning is logged after the reset, so it shows the number 1.
                        WhichEmailToTest = 1;
                        _loggingService.Log(LogSeverity.Warning, $"Testemail with number '{WhichEmailToTest}' does not exist, because DataSource has only '{objectsToSend.Count}' entries. Selecting first one as fallback.");

                    }
                    if (WhichEmailToTest < 1)
                    {
                        WhichEmailToTest = 1;
                        _loggingService.Log(LogSeverity.Warning, $"Testemail with number '{WhichEmailToTest}' does not exist, because DataSource has only '{objectsToSend.Count}' entries. Selecting first one as fallback.");
                    }

                    if (objectsToSend.Count != 0 && testMode == TestMode.SingleTestEmail)
                    {
                        // Only SingleTestEmail narrows the run to one object.
                        // WhichEmailToTest is 1-based, so test number 3 picks objectsToSend[2].
                        // The count check guards the index on an empty set, and the clamps above
                        // keep the number at 1 or more and no higher than the count.
                        objectsToSend = (new List<long>() { objectsToSend[WhichEmailToTest.Value - 1] });
                    }
                }

                // Taken after any narrowing, so a SingleTestEmail run reports a total of 1.
                var totalCountOfmessagesToSend = objectsToSend.Count;
                // The final status stays Pending unless at least one object throws, in which case
                // it becomes Warning.
                var orderstatus = OrderStatus.Pending;
                int warningVsErrorCounter = 0;
                List<OrderRecipient> allRecipients = new List<OrderRecipient>();
                // Original recipient strings already mailed in this run. It is used only when
                // SendOnlyOneEmailToTheSameRecipient is set, and matching is exact and
                // case-sensitive.
                var recipientsList = new HashSet<string>();

                foreach (var objectId in objectsToSend)
                {
                    // One OrderLogMail per object. It is stored only when sending is allowed and
                    // no exception occurs before the upsert.
                    var mailLog = new OrderLogMail();
                    mailLog.OrderId = orderLog.OrderId;
                    mailLog.OrderLogId = orderLog.Id;

                    try
                    {
                        #region render Template
                        bool sendingAllowed = true;

                        // An object that fails its own condition is still rendered below, but it
                        // gets no recipient-list row, no stored mail log and no SendMessage call.
                        if (!string.IsNullOrEmpty(order.DataSourceOclSingleObjectCondition))
                        {
                            //check for condition to process this order...

                            _loggingService.Log(LogSeverity.Information, $"Order with the Id '{id} and Name '{order.Name}' has an Object-OCL-Condition.");

                            if (!(vertecConnection.GetVertecBooleanExpressionResult(objectId, order.DataSourceOclSingleObjectCondition)))
                            {
                                _loggingService.Log(LogSeverity.Information, $"The Object-OCL-Condition for Order with the Id '{id} and Name '{order.Name}' and ObjectId '{objectId}' returned 'False'.");
                                sendingAllowed = false;
                            }
                        }

                        // The result fields are overwritten for every object, so the returned
                        // result describes the last object processed.
                        result.IsSent = sendingAllowed;

                        var sender = vertecConnection.GetVertecExpression(objectId, order.SenderEmailOcl);
                        var senderName = vertecConnection.GetVertecExpression(objectId, order.SenderNameOcl);

                        var subject = vertecConnection.GetVertecExpression(objectId, order.SubjectOcl);

                        var recipient = vertecConnection.GetVertecExpression(objectId, order.RecipientOcl);
                        // The original recipient, Cc and Bcc are kept before the test redirection
                        // so the recipient list and the duplicate check see the real addresses.
                        var recipientForAllRecipientsList = recipient;
                        result.FromEmail = sender;
                        result.FromName = senderName;
                        result.Subject = subject;
                        result.To = recipient;

                        // The Cc expression yields one string, wrapped as a single-element array,
                        // so result.Cc is that string unchanged. The same applies to Bcc below.
                        string[] recipientCc = new string[0];
                        if (!string.IsNullOrEmpty(order.RecipientCcOcl))
                        {
                            recipientCc = new string[] { vertecConnection.GetVertecExpression(objectId, order.RecipientCcOcl) };
                            result.Cc = string.Join(";", recipientCc);
                        }

                        string[] recipientBcc = new string[0];
                        if (!string.IsNullOrEmpty(order.RecipientBccOcl))
                        {
                            recipientBcc = new string[] { vertecConnection.GetVertecExpression(objectId, order.RecipientBccOcl) };
                            result.Bcc = string.Join(";", recipientBcc);
                        }

                        var recipientCcForAllRecipientsList = result.Cc;
                        var recipientBccForAllRecipientsList = result.Bcc;

                        // Redirection sends the message only to the test address and drops Cc and
                        // Bcc. The original addresses still go into allRecipients.
                        if (RecipientEmailForTest != null)
                        {
                            // redirect email to test email
                            recipient = RecipientEmailForTest;
                            recipientCc = new string[0];
                            recipientBcc = new string[0];
                        }
                        mailLog.Recipients = new List<string> { recipient };
                        mailLog.CcRecipients = recipientCc.ToList();
                        mailLog.BccRecipients = recipientBcc.ToList();

                        // The template is rendered against the current object through the same
                        // connection. Parsed HTML and attachments come back together in output.
                        var input = new HtmlParserInputBlock(objectId, vertecConnection, template);
                        var output = _parser.ParseHtml(input);


                        result.Body = output.ParsedHtml;
                        result.AttachedFiles = output.AttachedFiles;
                        #endregion

                        if (sendingAllowed)
                        {
                            // The row is added before sending, so an exception later in this block
                            // can still find it and mark it as failed.
                            allRecipients.Add(new OrderRecipient(subject, recipientForAllRecipientsList, recipientCcForAllRecipientsList, recipientBccForAllRecipientsList, objectId));

                            #region send Email
                            bool shallToSend = true;
                            // Not delivering still goes through the send engine below. Only the
                            // flag passed to it changes.
                            if (testMode == TestMode.OnlyListOfRecipients || renderOnly)
                            {
                                shallToSend = false;
                            }

                            // On a repeated original recipient, the object is still rendered,
                            // logged and counted, but marked not to be sent. For example, three
                            // objects with the same recipient lead to one delivery and two
                            // suppressed calls.
                            if (order.SendOnlyOneEmailToTheSameRecipient)
                            {
                                if (recipientsList.Contains(recipientForAllRecipientsList))
                                {
                                    shallToSend = false;
                                }
                                else
                                {
                                    recipientsList.Add(recipientForAllRecipientsList);
                                }
                            }

                            // Both counters grow for every allowed object, including suppressed
                            // duplicates and render-only runs. SentMsgsCount therefore counts
                            // generated messages, not deliveries.
                            SentMsgsCount = SentMsgsCount + 1;
                            mailsSinceLastPause = mailsSinceLastPause + 1;

                            // SendMessage is called for every allowed object. The final argument
                            // carries the inverse of shallToSend, and the order's SaveEml setting
                            // and the run folder are passed along for the engine's file output.
                            var sentMessageReply = sendEngine.SendMessage(sender, senderName, subject, new string[] { recipient }, recipientCc, recipientBcc, output.ParsedHtml, path, output.AttachedFiles, order.SendConfig, order.SaveEml, !shallToSend);

                            // The text log line starts with "Sent Email" even when the message was
                            // suppressed.
                            var builder = new StringBuilder();
                            builder.Append("Sent Email to recipient '" + recipient);

                            if (recipientCc.Count() > 0)
                            {
                                foreach (var cc in recipientCc)
                                {
                                    builder.Append(", CC:" + cc);
                                }
                            }
                            if (recipientBcc.Count() > 0)
                            {
                                foreach (var bcc in recipientBcc)
                                {
                                    builder.Append(", BCC: " + bcc);
                                }
                            }

                            builder.Append(" and subject '" + subject + "'. Filename: '" + sentMessageReply.EmlFileName + "'.");
                            OrderLog(order, startdate, isTest, builder.ToString());

                            // The mail log entry stores the file name and message id returned by
                            // the engine, linked to the object id.
                            mailLog.MailSentAt = DateTime.Now;
                            mailLog.PathToEmailFile = sentMessageReply.EmlFileName;
                            mailLog.MessageId = sentMessageReply.MessageId;
                            mailLog.VertecId = objectId;
                            _dataStore.UpsertOrderLogMail(mailLog);

                            // The follow-up server command and the pause run only for messages
                            // that were actually meant to be sent. An exception from the command
                            // is handled by the per-object catch, after the mail log has already
                            // been stored.
                            if (shallToSend)
                            {
                                // if email was sent...
                                if (order.ExecuteXMLServerCommandOnSuccess)
                                {
                                    //...execute a xmlServer command for object
                                    ExecuteXMLServerCommand(objectId, vertecConnection, order.XMLServerCommandOnSuccess);
                                }

                                // With SendingPauseAfterXMessages at 50 and SendingPauseXSeconds
                                // at 10, the thread sleeps 10 seconds once the counter reaches 50,
                                // and the counter restarts from 0. A value of 0 for either setting
                                // turns the pause off.
                                if (sendConfig.SendingPauseAfterXMessages > 0 && sendConfig.SendingPauseAfterXMessages <= mailsSinceLastPause)
                                {
                                    mailsSinceLastPause = 0;
                                    if (sendConfig.SendingPauseXSeconds > 0)
                                    {
                                        System.Threading.Thread.Sleep(new TimeSpan(0, 0, sendConfig.SendingPauseXSeconds));
                                    }
                                }
                            }

                            // Progress is written to the stored order after each allowed object,
                            // as generated count against the total.
                            SetOrderStatus(id, OrderStatus.Running, SentMsgsCount, totalCountOfmessagesToSend);
                            #endregion



                        }

                    }
                    catch (Exception ex)
                    {

                        // One failed object turns the run status to Warning and adds its exception
                        // text to the order's text log, and the loop continues with the next
                        // object.
                        warningVsErrorCounter = warningVsErrorCounter + 1;
                        orderstatus = OrderStatus.Warning;
                        OrderLog(order, startdate, isTest, $"Exception: {ex}'");

                        // Only objects that reached the allRecipients list have a row to mark. A
                        // failure during rendering or in the condition leaves no row, so the
                        // report does not list that object.
                        var failedRecipient = allRecipients.FirstOrDefault(x => x.Boldid == objectId);
                        if (failedRecipient != null)
                        {
                            failedRecipient.SendOk = false;
                            failedRecipient.ErrorMessage = ex.ToString();
                        }

                    }
                    finally
                    {
                        // Runs after every object, success or failure, and disposes the content of
                        // each attachment currently held in result.AttachedFiles.
                        foreach (AttachedFile file in result.AttachedFiles)
                        {
                            file.Content.Dispose();
                        }
                    }

                }

                // After the loop the summary goes to the text log. Any warnings also trigger the
                // failure notice when SendMsgToUserOnJobFailure is set.
                if (warningVsErrorCounter == 0)
                {
                    //success
                    OrderLog(order, startdate, isTest, $"Order with Id '{id}' and Name '{order.Name}' successful.");

                }
                else
                {
                    var message = $"Order with Id '{id}' and Name '{order.Name}' completed with {warningVsErrorCounter} warnings. Please have a look into the log.";
                    OrderLog(order, startdate, isTest, message);

                    if (order != null && order.SendMsgToUserOnJobFailure)
                    {
                        string subject = $"talriVel MailMonkey: Ihr Auftrag '{order.Name}' wurde mit Warnungen beendet.";
                        SendMessageToUser(order, subject, message);
                    }
                }

                // OnlyListOfRecipients sends the plain recipient list to the test address.
                // Otherwise SendOrderReportWhenJobFinished sends the report with success and error
                // columns to the order owner. The statistic marks the run as a test whenever
                // testMode has a value.
                if (!renderOnly)
                {
                    if (testMode == TestMode.OnlyListOfRecipients)
                    {
                        SendListOfEmailRecipientsToTester(order, allRecipients, totalCountOfmessagesToSend, SentMsgsCount, RecipientEmailForTest, path, startdate, false);
                    }

                    if (order.SendOrderReportWhenJobFinished && testMode != TestMode.OnlyListOfRecipients)
                    {
                        SendListOfEmailRecipientsToTester(order, allRecipients, totalCountOfmessagesToSend, SentMsgsCount, null, path, startdate, true);
                    }

                    _dataStore.UpdateSendStatistic(DateTime.Now, SentMsgsCount, testMode.HasValue);
                }

                // Writes the final status (Pending, or Warning after failures) without touching
                // the progress counters, which keep their last values.
                SetOrderStatus(id, orderstatus);
                order.OrderStatus = orderstatus;

                return result;

            }
            catch (Exception ex)
            {
                // Any exception outside the per-object catch ends here. The status becomes Error,
                // the owner is optionally notified with the exception text, and the result is
                // flagged with ExceptionWhileGenerating.
                string message = $"Exception while executing Order with Id '{id}': {ex}";
                _loggingService.Log(LogSeverity.Error, message);
                SetOrderStatus(id, OrderStatus.Error);
                if (order != null)
                {
                    order.OrderStatus = OrderStatus.Error;
                }

                if (order != null && order.SendMsgToUserOnJobFailure)
                {
                    string subject = $"talriVel MailMonkey: Ihr Auftrag '{order.Name}' wurde fehlerhaft beendet.";
                    SendMessageToUser(order, subject, subject + ":" + ex?.ToString());
                }

                result.ExceptionWhileGenerating = true;

                return result;

            }
            finally
            {
                // Runs on every exit from the try block, including the early returns for an
                // invalid license or an unmet condition. The OrderLog record receives the final
                // status taken from the local order.
                _scheduler.CalculateNextFireTimeForJob(order);

                if (order != null && orderLog?.OrderId != null)
                {
                    orderLog.OrderFinishedAt = DateTime.Now;
                    orderLog.OrderStatus = order.OrderStatus;
                    orderLog.SentMails = SentMsgsCount;
                    _dataStore.UpsertOrderLog(orderLog);
                }
            }
        }

        /// <summary>
        /// Builds an HTML table with one row per entry in allRecipients and mails it through the
        /// system-message send config. Exceptions are not caught here, so a failure reaches
        /// ExecuteOrder's outer catch and turns the run into Error.
        /// </summary>
        private void SendListOfEmailRecipientsToTester(Order order, List<OrderRecipient> allRecipients, int dataSourceCount, int totalSendedMsgs, string recipientEmail, string orderLogPath, DateTime startOfOrderProcessing, bool sendErrorStatus)
        {
            // Runtime is measured from the run's start time to now. TotalMinutes is fractional, so
            // 90 seconds shows as 1.5.
            TimeSpan timespan = (DateTime.Now - startOfOrderProcessing);
            if (recipientEmail == null)
            {
                // Without an explicit address, the report goes to the email address of the user
                // returned by GetUserFromOrder.
                recipientEmail = GetUserFromOrder(order).Email;
            }
            var subject = $"talriVel MailMonkey: Auftrag '{order.Name}' // Auftragsreport";
            var builder = new StringBuilder();
            builder.Append($"Anzahl der generierten Emails: {totalSendedMsgs} bei {dataSourceCount} Einträgen in der Datenquelle.<br /><p>");

            builder.Append($"Laufzeit: {timespan.TotalMinutes} min.<br /><p>");
            builder.Append("Email-Empfänger:<br /><br />");

            builder.Append("<table style='border:1px solid black;border-collapse:collapse;'>");
            builder.Append("<tr style = 'border:1px solid black;'>");
            builder.Append("<th style = 'background: #CCC;text-align:left;border:1px solid black;'>Betreff</th>");
            builder.Append("<th style = 'background: #CCC;text-align:left;border:1px solid black;'>E-Mail-Empfänger</th>");
            builder.Append("<th style = 'background: #CCC;text-align:left;border:1px solid black;'>E-Mail-Empfänger Cc</th>");
            builder.Append("<th style = 'background: #CCC;text-align:left;border:1px solid black;'>E-Mail-Empfänger Bcc</th>");
            builder.Append("<th style = 'background: #CCC;text-align:left;border:1px solid black;'>Vertec-Objekt</th>");
            // The success and error columns appear only in the finished-job report, not in the
            // test recipient list, and each row below adds matching cells.
            if (sendErrorStatus)
            {
                builder.Append("<th style = 'background: #CCC;text-align:left;border:1px solid black;'>Erfolgreich</th>");
                builder.Append("<th style = 'background: #CCC;text-align:left;border:1px solid black;'>Fehlermeldung</th>");
            }

            builder.Append("</tr>");

            foreach (var item in allRecipients)
            {
                builder.Append("<tr style = 'border:1px solid black;'>");
                string vertecListLink = $@"vertec://{item.Boldid}";
                builder.Append("<td style='border: 1px solid black;'>" + item.Subject + "</td>");
                builder.Append("<td style='border: 1px solid black;'>" + item.Recipient + "</td>");
                builder.Append("<td style='border: 1px solid black;'>" + item.RecipientCc + "</td>");
                builder.Append("<td style='border: 1px solid black;'>" + item.RecipientBcc + "</td>");
                builder.Append("<td style='border: 1px solid black;'><a href='" + vertecListLink + "'>Vertec-Objekt</a></td>");
                if (sendErrorStatus)
                {
                    string success = null;
                    // SendOk is rendered as Ja or Nein. Rows are set to false only by
                    // ExecuteOrder's per-object catch.
                    if (item.SendOk)
                    {
                        success = "Ja";
                    }
                    else
                    {
                        success = "Nein";
                    }

                    builder.Append("<td style='border: 1px solid black;'>" + success + "</td>");
                    builder.Append("<td style='border: 1px solid black;'>" + item.ErrorMessage + "</td>");

                }
                builder.Append("</tr>");
            }

            builder.Append("</table>");



            // Without a send config enabled for system messages, the report is not sent and only
            // an error is logged.
            var sendConfig = _dataStore.GetSendConfigForSystemMessages();
            if (sendConfig != null)
            {
                var sendEngine = GetSendEngine(sendConfig.SendMode);
                // The sender address doubles as the display name. The order's SaveEml setting and
                // the run folder are passed on, and the final false asks for normal delivery.
                sendEngine.SendMessage(sendConfig.SmtpEmailAddress, sendConfig.SmtpEmailAddress, subject, new string[] { recipientEmail }, new string[0], new string[0], builder.ToString(), orderLogPath, new List<AttachedFile>(), sendConfig.Id, order.SaveEml, false);
            }
            else
            {
                _loggingService.Log(LogSeverity.Error, "Could not send system message: no send config is enabled for system messages.");
            }


        }

        /// <summary>
        /// Runs each non-empty line of the configured shell command as its own cmd.exe /C call, in
        /// order. Stderr is read alongside stdout, so neither pipe fills and blocks the command,
        /// and both are logged.
        /// </summary>
        private void ExecuteShellCommand()
        {
            try
            {
                // Runs only when the flag is set and a command text exists. All exceptions,
                // including from loading the config, are logged as warnings and never reach the
                // order run.
                var VertecConfig = _dataStore.GetVertecConfig();
                if (VertecConfig.ExecuteShellCommandBeforeOrder && VertecConfig.ShellCommand != null)
                {
                    // Lines are split on the platform newline and empty lines are skipped. For
                    // example, "a", an empty line and "b" start two processes.
                    var lines = VertecConfig.ShellCommand.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    foreach (var line in lines)
                    {
                        if (!String.IsNullOrEmpty(line))
                        {
                            var psi = new ProcessStartInfo("cmd.exe", "/C " + line)
                            {
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                UseShellExecute = false,
                                CreateNoWindow = true
                            };
                            var process = new Process()
                            {
                                StartInfo = psi
                            };
                            process.Start();
                            var errorReading = process.StandardError.ReadToEndAsync();
                            var output = process.StandardOutput.ReadToEnd();
                            var error = errorReading.Result;
                            if (!String.IsNullOrEmpty(error))
                            {
                                _loggingService.Log(LogSeverity.Warning, "The shell command had the following error output: " + error + ".");
                            }
                            _loggingService.Log(LogSeverity.Information, "The shell command the the following output: " + output + ".");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Warning, $"Executing of shell command raised the following exception: {ex}");
            }
        }

        /// <summary>
        /// The command text is first rendered as a template against the object, so placeholders are
        /// filled the same way as in mail bodies, and the result is executed through the
        /// connection.
        /// </summary>
        private void ExecuteXMLServerCommand(long objectId, IVertecConnection vertecConnection, string xMLServerCommandOnSuccess)
        {
            var input = new HtmlParserInputBlock(objectId, vertecConnection, xMLServerCommandOnSuccess);
            var output = _parser.ParseHtml(input);

            vertecConnection.ExecuteCommand(output.ParsedHtml);
        }

        /// <summary>
        /// Only the first {{content}} is replaced, matched case-insensitively. For example, master
        /// "&lt;div&gt;{{CONTENT}}&lt;/div&gt;" with child "&lt;p&gt;x&lt;/p&gt;" gives
        /// "&lt;div&gt;&lt;p&gt;x&lt;/p&gt;&lt;/div&gt;". Without a placeholder the master is
        /// returned unchanged and the child template is dropped.
        /// </summary>
        private string ReplaceTemplateChildPlaceholder(string masterTemplate, string htmlTemplate)
        {
            int index = masterTemplate.IndexOf("{{content}}", StringComparison.InvariantCultureIgnoreCase);
            if (index > -1)
            {
                return masterTemplate.Substring(0, index) + htmlTemplate + masterTemplate.Substring(index + "{{content}}".Length);
            }
            else
            {
                this._loggingService.Log(LogSeverity.Warning, "Master-Template does not contain {{content}} - Placeholder!");
                return masterTemplate;
            }
        }

        /// <summary>
        /// Every exception is swallowed so a failing notice never changes the order's outcome. The
        /// message goes to the order owner from the system-message sender address, with no
        /// attachments and no saved file.
        /// </summary>
        private void SendMessageToUser(Order order, string subject, string body)
        {
            try
            {
                var sendConfig = _dataStore.GetSendConfigForSystemMessages();
                if (sendConfig != null)
                {
                    var recipientUser = GetUserFromOrder(order).Email;
                    var sendEngine = GetSendEngine(sendConfig.SendMode);
                    sendEngine.SendMessage(sendConfig.SmtpEmailAddress, sendConfig.SmtpEmailAddress, subject, new string[] { recipientUser }, new string[0], new string[0], body, string.Empty, new List<AttachedFile>(), sendConfig.Id, false, false);
                }
                else
                {
                    _loggingService.Log(LogSeverity.Error, "Could not send system message: no send config is enabled for system messages.");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The checks run in order and the first failure returns false: missing config, invalid
        /// signature result, end date, product id, user count, then minimum version.
        /// </summary>
        private bool LicenseIsValid(Order order, IVertecConnection vertecConnection)
        {
            var licenseConfiguration = _dataStore.GetLicenseConfig();
            if (licenseConfiguration == null)
            {
                _loggingService.Log(LogSeverity.Warning, "License: license is missing.");
                return false;
            }
            else
            {
                // A failed validation returns false without writing a log entry, unlike the checks
                // below.
                var validationResult = Validator.Validate(licenseConfiguration.License, true);
                if (!validationResult.IsValid) return false;

                //validate end date
                if (validationResult.LicenseInfo.ValidUntil <= DateTime.UtcNow)
                {
                    // The end date is compared with UTC now, and a license ending exactly now is
                    // already rejected.
                    _loggingService.Log(LogSeverity.Warning, "License: license end date reached.");
                    return false;
                }

                //validate Product
                if (validationResult.LicenseInfo.ProductId != 3)
                {
                    // Only product id 3 is accepted.
                    _loggingService.Log(LogSeverity.Warning, "License: license is for the wrong product.");
                    return false;
                }

                //validate user count
                var applicationBasedData = ApplicationBasedData.GetApplicationBasedData(validationResult.LicenseInfo.ApplicationBasedData);
                // Licensed users must be at least the active count. For example, 10 licensed with
                // 10 active passes, while 10 licensed with 12 active fails.
                if (applicationBasedData.LicensedUsers < GetCurrentlyActiveUser(order, vertecConnection))
                {
                    _loggingService.Log(LogSeverity.Warning, "License: your vertec instance has more active users than you have licensed.");
                    return false;
                }

                //validate min MM version
                string productVersion = applicationBasedData.LicensedVersion;
                // The versions are compared ordinally as strings, so "2022-2" is rejected while
                // "2023-1" and "2023-2" pass. A null version counts as less than any string and is
                // rejected.
                if (string.CompareOrdinal("2023-1", applicationBasedData.LicensedVersion) > 0)
                {
                    _loggingService.Log(LogSeverity.Warning, "License: license if for the older product version " + productVersion + ".");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The active user count comes from a global integer expression evaluated through the
        /// connection.
        /// </summary>
        private int GetCurrentlyActiveUser(Order order, IVertecConnection vertecConnection)
        {
            return vertecConnection.GetVertecIntGlobalExpressionResult("TimSession.allInstances->first.licUsercount");
        }

        /// <summary>
        /// Appends one line to OrderLog.txt and returns the run folder. For a given order name and
        /// start time the folder is the same for every call, so all lines of a run go to one file.
        /// Two runs of the same order starting in the same minute share a folder. Any exception
        /// yields null instead of a path.
        /// </summary>
        private string OrderLog(Order order, DateTime orderDateTime, bool testOrder, string logtext)
        {
            try
            {
                // The folder name is the order name with illegal characters removed, so two names
                // differing only in such characters share one folder.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\talriVel\\VertecMailMonkey\\OrderLog";
                path = Path.Combine(path, RemoveIllegalChars(order.Name));

                string datePath;
                // The quoted 'Test' is literal text in the format string, so test runs get folder
                // names ending in -Test.
                if (testOrder)
                {
                    datePath = orderDateTime.ToString("yyyy-MM-dd-HH-mm-'Test'");
                }
                else
                {
                    datePath = orderDateTime.ToString("yyyy-MM-dd-HH-mm");
                }
                path = Path.Combine(path, datePath);


                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var retPath = path;

                path = Path.Combine(path, "OrderLog.txt");
                File.AppendAllText(path, logtext + Environment.NewLine);

                return retPath;
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// Removes every character that is invalid in file names or paths. For example, "A/B"
        /// becomes "AB". Duplicates between the two sets only cause repeated, harmless Replace
        /// calls.
        /// </summary>
        private string RemoveIllegalChars(string name)
        {
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            for (int i = 0; i < invalidChars.Length; i++)
            {
                char invalidChar = invalidChars[i];
                name = name.Replace(invalidChar.ToString(), "");
            }
            return name;
        }

        /// <summary>
        /// Loads the stored order afresh, sets its status and, when given, the progress counters,
        /// then stores it. Counters passed as null keep their stored values, and the caller's
        /// in-memory order is not updated.
        /// </summary>
        private void SetOrderStatus(Guid orderId, OrderStatus orderStatus, int? currentEntry = null, int? maxEntries = null)
        {
            var order = _dataStore.GetOrder(orderId);
            order.OrderStatus = orderStatus;
            if (currentEntry.HasValue)
                order.RunningCurrentMessage = currentEntry.Value;
            if (maxEntries.HasValue)
                order.RunningMessageCount = maxEntries.Value;
            _dataStore.StoreOrder(order);
        }

        /// <summary>
        /// Each call builds a new connection from the owner's login, password and API token plus
        /// the app and connection settings. Failures to load either config are logged and rethrown.
        /// </summary>
        private IVertecConnection GetVertecConnection(Order order)
        {
            User user = GetUserFromOrder(order);

            AppConfig appConfig;


            try
            {
                appConfig = _dataStore.GetAppConfig();
            }
            catch (Exception)
            {
                _loggingService.Log(LogSeverity.Warning, $"Could not load AppConfig.");
                throw;
            }

            VertecConfig vertecConfig;
            try
            {
                vertecConfig = _dataStore.GetVertecConfig();
            }
            catch (Exception)
            {
                _loggingService.Log(LogSeverity.Warning, $"Could not load Vertec Config. Maybe you did not generate it?");
                throw;

            }

            // An unknown culture name is only logged, and the connection then receives a null
            // culture.
            CultureInfo cultureInfo = null;
            try
            {
                cultureInfo = CultureInfo.GetCultureInfo(appConfig.XmlServerCulture);

            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Warning, $"Could not load CultureInfo: {ex}");
            }

            // The auth token cache is on unless DeactivateAuthTokenCacheForOrder is set.
            var vertecConnection = new VertecConnection(this._loggingService, user.Login, user.Password, appConfig.UrlXmlServer, appConfig.UrlXmlAuthServer, appConfig.IgnoreXmlServerCertificate, cultureInfo, appConfig.VertecTimeOutInSecs, !vertecConfig.DeactivateAuthTokenCacheForOrder, appConfig.VertecIsUnicode, appConfig.UsePost66Login, user.VertecApiToken);


            return vertecConnection;

        }

        /// <summary>
        /// CreatedBy must be set. The user is then looked up by the id from order.GetOwner(), and a
        /// missing user throws.
        /// </summary>
        private User GetUserFromOrder(Order order)
        {
            User user = null;
            if (!order.CreatedBy.HasValue)
            {
                throw new Exception("Order.CreatedBy is null, could not obtain username/password.");
            }
            var userId = order.GetOwner();


            user = _dataStore.GetUser(userId);
            if (user == null)
            {
                throw new Exception($"Could not find User with the Id '{order.CreatedBy.Value}'.");
            }

            return user;
        }

    }
}
