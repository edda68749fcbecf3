/*
 * One count of sent mails at a DateTime with a test flag. UpdateSendStatistic takes the same three
 * values.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class SendStatistic
    {
        public Guid Id { get; set; }
        public DateTime DateTime { get; set; }
        public bool TestMode { get; set; }
        public long CountOfSentMails { get; set; }
    }
}
