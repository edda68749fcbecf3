/*
 * Builds a delivery-status report with MimeKit, in the format of RFC 3464, and sends it over SMTP
 * with MailKit. Tests use it to bounce a given message id back to the program.
 */
using MailKit.Net.Smtp;
using MimeKit;

namespace MonoTestHost
{
    /// <summary>
    /// The report bob's mail server sends back to mailorder@mail.test for the mail with this id (through the local
    /// SMTP server).
    /// </summary>
    internal static class DeliveryStatusReport
    {
        public static void Send(string messageId, string subject, string action)
        {
            var status = new MessageDeliveryStatus();
            // First group: the fields about the reporting mail server.
            status.StatusGroups.Add(new HeaderList { { "Reporting-MTA", "dns; mail.test" } });
            // Per-recipient group: Action is the caller's value, and 5.1.1 is the enhanced status
            // code for a bad destination mailbox.
            status.StatusGroups.Add(new HeaderList { { "Final-Recipient", "rfc822; bob@mail.test" }, { "Action", action }, { "Status", "5.1.1" } });
            // In-Reply-To carries the id of the reported mail. The readable text part comes first
            // and the machine-readable status part second, as a report needs.
            var report = new MimeMessage { Subject = subject, InReplyTo = messageId, Body = new MultipartReport("delivery-status") { new TextPart("plain") { Text = "Undeliverable" }, status } };
            report.From.Add(new MailboxAddress("Mail Delivery System", "alice@mail.test"));
            report.To.Add(new MailboxAddress("Mail Monkey", "mailorder@mail.test"));
            using (var client = new SmtpClient())
            {
                // A plain connection without TLS, with a login before the send.
                client.Connect("127.0.0.1", 10025, false);
                client.Authenticate("alice@mail.test", "secret");
                client.Send(report);
                client.Disconnect(true);
            }
        }
    }
}
