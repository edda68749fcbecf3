/*
 * Defines the mail record read from a mailbox and the connector contract that lists mails, writes
 * one as EML into a stream, deletes it, moves it to an error folder or sends a message. A
 * MailBoxMail is identified either by a numeric UniqueId or by a string GraphId, depending on
 * which constructor built it. The connector extends IDisposable, so its owner disposes it after
 * use.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace talriVel.ImapDropBox.Shared
{
    public class MailBoxMail
    {
        public string MessageId { get; set; }
        public string InReplyTo { get; set; }
        public string GraphId { get; private set; }
        public uint UniqueId { get; private set; }
        public string Subject { get; set; }
        public string Sender { get; private set; }
        public List<string> Recipients { get; private set; }

        public List<string> OriginalRecipients { get; private set; }
        public string Text { get; private set; }
        public DateTime SendDate { get; set; }

        /// <summary>
        /// Sets UniqueId and leaves GraphId null. Afterwards MessageId, InReplyTo, Subject and
        /// SendDate can still be changed, while the other properties are fixed.
        /// </summary>
        public MailBoxMail(uint uniqueId, string messageId, string inReplyTo, string subject, string sender, List<string> originalRecipients, List<string> recipients, string text, DateTime sendDate)
        {
            UniqueId = uniqueId;
            MessageId = messageId;
            InReplyTo = inReplyTo;
            Subject = subject;
            Sender = sender;
            OriginalRecipients = originalRecipients;
            Recipients = recipients;
            Text = text;
            SendDate = sendDate;
        }

        /// <summary>
        /// Sets GraphId and leaves UniqueId at 0, so a mail built here has no numeric id.
        /// </summary>
        public MailBoxMail(string graphId, string messageId, string inReplyTo, string subject, string sender, List<string> originalRecipients, List<string> recipients, string text, DateTime sendDate)
        {
            GraphId = graphId;
            MessageId = messageId;
            InReplyTo = inReplyTo;
            Subject = subject;
            Sender = sender;
            OriginalRecipients = originalRecipients;
            Recipients = recipients;
            Text = text;
            SendDate = sendDate;
        }
    }

    public interface IMailBoxConnector: IDisposable
    {
        IEnumerable<MailBoxMail> GetMails();

        void GetMailAsEml(MailBoxMail mail, Stream stream);

        void DeleteMail(MailBoxMail mail, string subject);

        void MoveMailToErrorFolder(MailBoxMail mail, string subject);

        void SendMessage(string recipient, string sender, string subject, string bodytext);
    }
}
