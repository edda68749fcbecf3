/*
 * One mail sent during an order run, linked by OrderId and OrderLogId. It holds to, cc and bcc
 * lists, the message id, a VertecId, the saved email path and bounce state.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class OrderLogMail
    {
        public Guid Id { get; set; }
        public Guid OrderId { get; set; }
        public Guid OrderLogId { get; set; }
        public DateTime MailSentAt { get; set; }
        public List<string> Recipients { get; set; }
        public List<string> CcRecipients { get; set; }
        public List<string> BccRecipients { get; set; }
        public string MessageId { get; set; }
        public long VertecId { get; set; }
        public string PathToEmailFile { get; set; }
        public bool IsBounced { get; set; }
        /// <summary>
        /// Nullable, so a mail can carry no bounce action at all. It sits beside the separate
        /// IsBounced flag.
        /// </summary>
        public BounceAction? BounceAction { get; set; }
    }
}
