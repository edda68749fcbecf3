using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;

namespace MailConnector.Tests
{
    /// <summary>Sends and reads mails on the local mail servers (IMAP 10143, SMTP 10025, password "secret").</summary>
    public static class Mail
    {
        public const string Connector = "connector@mail.test";

        public static void Send(string from, string to, string subject, string body)
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = body };
            using (var smtp = new SmtpClient())
            {
                smtp.Connect("127.0.0.1", 10025, false);
                smtp.Authenticate(from, "secret");
                smtp.Send(message);
                smtp.Disconnect(true);
            }
        }

        /// <summary>The mails in the user's folder whose subject or text holds the token.</summary>
        public static List<MimeMessage> Find(string user, string folder, string token)
        {
            using (var imap = new ImapClient())
            {
                imap.Connect("127.0.0.1", 10143, false);
                imap.Authenticate(user, "secret");
                IMailFolder mailFolder;
                try
                {
                    mailFolder = imap.GetFolder(folder);
                    mailFolder.Open(FolderAccess.ReadOnly);
                }
                catch (FolderNotFoundException)
                {
                    // A folder that does not exist yet counts as empty, so WaitFor keeps polling
                    // instead of failing.
                    return new List<MimeMessage>();
                }
                // Matches the token in either the subject or the body, and each hit is fetched in
                // full.
                return mailFolder.Search(SearchQuery.SubjectContains(token).Or(SearchQuery.BodyContains(token)))
                    .Select(uid => mailFolder.GetMessage(uid)).ToList();
            }
        }

        public static List<MimeMessage> WaitFor(string user, string folder, string token)
        {
            // 150 tries 100 ms apart, so about 15 seconds plus the time of each search, before the
            // TimeoutException.
            for (var i = 0; i < 150; i++)
            {
                var found = Find(user, folder, token);
                if (found.Count > 0)
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException($"No mail with '{token}' in {user} {folder}.");
        }

        public static string NewToken()
        {
            // The first 10 of the 32 hex digits that format N gives, with no hyphens.
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }
    }
}
