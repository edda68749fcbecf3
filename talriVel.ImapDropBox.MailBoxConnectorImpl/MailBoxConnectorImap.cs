/*
 * Connects to one IMAP mailbox and one SMTP server, using settings re-read from the data store on
 * every call. Each IMAP operation creates its own ImapClient, connects, authenticates, opens the
 * Inbox, and disposes the client when done, so calls share no connection. GetMails turns every
 * Inbox message into a MailBoxMail with a cleaned plain-text body. The other methods take the uid
 * stored in such a MailBoxMail to stream that message as EML, delete it, or move it into an error
 * subfolder. SendMessage builds a MIME message whose body comes from the base class and sends it
 * over SMTP.
 */
using talriVel.ImapDropBox.Shared;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace talriVel.ImapDropBox.MailBoxConnectorImpl
{
    /// <summary>
    /// IMAP/SMTP implementation of MailBoxConnectorBase, using the data store and logging service
    /// passed to the base constructor.
    /// </summary>
    public class MailBoxConnectorImap : MailBoxConnectorBase
    {

        public MailBoxConnectorImap(IDataStore dataStore, ILoggingService loggingService) : base(dataStore, loggingService)
        {
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Writes the raw MIME content of the message with the mail's uid into the caller's stream;
        /// the stream is not rewound or closed here.
        /// </summary>
        public override void GetMailAsEml(MailBoxMail mail, System.IO.Stream stream)
        {
            uint uid = mail.UniqueId;

            try
            {
                var config = this._dataStore.RetrieveConfiguration();
                using (ImapClient imap = new ImapClient())
                {
                    imap.Connect(config.ImapHost, config.ImapPort, config.UseSsl);

                    // entsprechenden alias.username mit entsprechenden users pw für das öffnen des 
                    // Postfaches angeben 
                    imap.Authenticate(config.ImapUsername, config.ImapPassword);

                    // The Inbox has to be opened before GetMessage, because MailKit folder
                    // operations need an open folder.
                    imap.Inbox.Open(FolderAccess.ReadWrite);
                    List<UniqueId> uidList = new List<UniqueId>();

                    var id = new UniqueId(uid);
                    uidList.Add(id);


                    // A uid that no longer exists on the server makes this throw, which is logged
                    // below and rethrown.
                    var mimeMessage = imap.Inbox.GetMessage(id);
                    mimeMessage.WriteTo(stream);
                }
            }
            catch (Exception e)
            {
                this._loggingService.Log(LogSeverity.Error, $"E-Mail mit der UniqueId '{uid}' konnte nicht als *.eml-Stream abgerufen werden.", e);
                // Rethrowing keeps the failure visible to the caller after it has been logged.
                throw;
            }
        }

        public override IEnumerable<MailBoxMail> GetMails()
        {
            var emailConfig = this._dataStore.RetrieveConfiguration();

            return GetMailsWithImap();
        }

        /// <summary>
        /// Fetches and converts every Inbox message in one pass over a single connection, and
        /// returns the result as a fully built list.
        /// </summary>
        public IEnumerable<MailBoxMail> GetMailsWithImap()
        {
            var emailConfig = this._dataStore.RetrieveConfiguration();

            using (var client = new ImapClient())
            {
                var mailBoxMails = new List<MailBoxMail>();

                _loggingService.Log(LogSeverity.Debug, "Connecting to IMAP-Host.");
                client.Connect(emailConfig.ImapHost, emailConfig.ImapPort, emailConfig.UseSsl);

                // entsprechenden alias.username mit entsprechenden users pw für das öffnen des 
                // Postfaches angeben
                _loggingService.Log(LogSeverity.Debug, "Authenticating at IMAP-Host.");
                client.Authenticate(emailConfig.ImapUsername, emailConfig.ImapPassword);

                // EMails aus Inbox abrufen
                _loggingService.Log(LogSeverity.Debug, "Opening IMAP-Postbox.");
                // Read-only access is enough here, since listing and reading messages changes
                // nothing on the server.
                client.Inbox.Open(FolderAccess.ReadOnly);
                // The range 0 to -1 covers every message from the first index to the last, and
                // requesting UniqueId fills mail.UniqueId for the later GetMessage call.
                var mails = client.Inbox.Fetch(0, -1, MessageSummaryItems.Full | MessageSummaryItems.UniqueId).ToList();

                _loggingService.Log(LogSeverity.Debug, $"Found {mails.Count} messages in IMAP-Postbox.");

                foreach (var mail in mails)
                {
                    var uid = mail.UniqueId;

                    // Each message is downloaded in full because the recipients and body text are
                    // read from the MIME structure.
                    var message = client.Inbox.GetMessage(uid);                    

                    // An dieser Stelle sammle ich alle Original-Empfänger aus dem BodyText, wenn es keine Gibt
                    // wird einfach auf die eigentlichen zugegriffen
                    var originalRecipients = GetOriginalRecipientsFromBodyText(emailConfig, message);

                    var messageRecipients = message.To.Mailboxes;                    

                    // Only the To addresses are collected; Cc and Bcc recipients are not part of
                    // TargetEmails.
                    var TargetEmails = new List<string>(messageRecipients.Select(x => x.Address).ToList());

                    // BodyText der EMail zu Gesicht erhalten
                    var bodyText = message.GetTextBody(TextFormat.Text);

                    // GetTextBody returns null when the message has no text/plain part, for
                    // example an HTML-only mail, so the text is taken from the HTML body instead.
                    if (bodyText == null)
                    {
                        _loggingService.Log(LogSeverity.Information, $"Email Text Body was empty, fetching text from Html instead.");
                        bodyText = GetTextBodyFromHtmlBody(message);
                    }
                 
                    // Both cleanup steps run whichever source the text came from.
                    bodyText = GetHtmlWithoutComments(bodyText);
                    bodyText = TidyExtractedText(bodyText);

                    // message.Date.DateTime drops the offset and keeps the sender's clock time, so
                    // the date carries no time zone.
                    var mailBoxMail = new MailBoxMail(
                            uid.Id,
                            message.MessageId,
                            message.InReplyTo,
                            message.Subject,
                            message.From.ToString(),
                            originalRecipients,
                            TargetEmails,
                            bodyText,
                            message.Date.DateTime);

                    mailBoxMails.Add(mailBoxMail);
                }

                return mailBoxMails;
            }
        }

        /// <summary>
        /// Löscht die gegebene Mail aus dem Posteingang des Benutzers
        /// </summary>
        public override void DeleteMail(MailBoxMail mail, string subject)
        {
            uint uid = mail.UniqueId;

            try
            {
                var config = this._dataStore.RetrieveConfiguration();
                using (ImapClient imap = new ImapClient())
                {
                    imap.Connect(config.ImapHost, config.ImapPort, config.UseSsl);

                    // entsprechenden alias.username mit entsprechenden users pw für das öffnen des 
                    // Postfaches angeben 
                    imap.Authenticate(config.ImapUsername, config.ImapPassword);

                    imap.Inbox.Open(FolderAccess.ReadWrite);
                    List<UniqueId> uidList = new List<UniqueId>();

                    var id = new UniqueId(uid);
                    uidList.Add(id);

                    var mimeMessage = imap.Inbox.GetMessage(id);

                    // The silent flag only suppresses the server's reply with the updated flags;
                    // the Deleted flag is still set.
                    imap.Inbox.AddFlags(id, MessageFlags.Deleted, true);
                    // Expunging with a UID list removes only this message, not other messages that
                    // are already flagged as deleted.
                    imap.Inbox.Expunge(uidList);

                    this._loggingService.Log(LogSeverity.Debug, $"E-Mail mit der UniqueId '{uid}' und dem Betreff '{subject}' erfolgreich gelöscht.");
                }
            }
            catch (Exception e)
            {
                this._loggingService.Log(LogSeverity.Error, $"E-Mail mit der UniqueId '{uid}' und dem Betreff '{subject}' konnte nicht gelöscht werden.", e);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other IMAP methods, exceptions here are not caught or logged, so they reach
        /// the caller directly.
        /// </summary>
        public override void MoveMailToErrorFolder(MailBoxMail mail, string subject)
        {
            uint uid = mail.UniqueId;

            var config = this._dataStore.RetrieveConfiguration();
            using (ImapClient imap = new ImapClient())
            {
                imap.Connect(config.ImapHost, config.ImapPort, config.UseSsl);

                // entsprechenden alias.username mit entsprechenden users pw für das öffnen des 
                // Postfaches angeben 
                imap.Authenticate(config.ImapUsername, config.ImapPassword);

                imap.Inbox.Open(FolderAccess.ReadWrite);

                List<UniqueId> uidList = new List<UniqueId>();

                var id = new UniqueId(uid);
                uidList.Add(id);

                IMailFolder destFolder;
                try
                {
                    // GetSubfolder throws FolderNotFoundException when the folder is missing,
                    // which triggers creating it.
                    destFolder = imap.Inbox.GetSubfolder("Fehlerhaft");
                }
                catch (FolderNotFoundException)
                {
                    // Passing true creates a folder that can hold messages, as MoveTo below
                    // requires.
                    destFolder = imap.Inbox.Create("Fehlerhaft", true);                    
                }

                if (destFolder != null)
                {
                    // Subscribing makes the folder appear in mail clients that list only
                    // subscribed folders.
                    destFolder.Subscribe();

                    // The message leaves the Inbox, so a later GetMails no longer returns it.
                    imap.Inbox.MoveTo(uidList, destFolder);
                    this._loggingService.Log(LogSeverity.Debug, $"E-Mail mit der UniqueId '{uid}' und dem Betreff '{subject}' in den Fehlerordner verschoben.");
                }
                else
                {
                    this._loggingService.Log(LogSeverity.Error, $"E-Mail mit der UniqueId '{uid}' und dem Betreff '{subject}' konnte nicht in den Fehlerordner verschoben werden.");
                }

            }

        }

        /// <summary>
        /// The sender address is passed in, while the display name is fixed; the recipient address
        /// is also used as its own display name.
        /// </summary>
        public override void SendMessage(string recipient, string sender, string subject, string bodytext)
        {
            try
            {
                var config = this._dataStore.RetrieveConfiguration();
                MimeMessage mailToSend = new MimeMessage();

                mailToSend.From.Add(new MailboxAddress("talriVel VertecMailConnector", sender));
                mailToSend.To.Add(new MailboxAddress(recipient, recipient));
                mailToSend.Subject = subject;
                // The body is built by the base class from the subject and the body text.
                mailToSend.Body = GetParsedHtmlBody(subject, bodytext);

                using (var smtpClient = new SmtpClient())
                {
                    smtpClient.Connect(config.SmtpHost, config.SmtpPort, config.UseSslForSmtp);
                    smtpClient.Authenticate(config.SmtpUsername, config.SmtpPassword);
                    smtpClient.Send(mailToSend);
                    // Disconnect(true) logs out properly with QUIT before the client is disposed.
                    smtpClient.Disconnect(true);
                }
            }
            catch (Exception e)
            {
                this._loggingService.Log(LogSeverity.Error, $"Unbekannte Exception während des Sendens einer E-Mail-Nachricht aufgetreten.", e);
                throw;
            }
        }
    }
}
