/*
 * File name of the saved EML and the message id of one sent mail.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class SendMessageResult
    {
        public string EmlFileName { get; set; }
        public string MessageId { get; set; }
    }
}
