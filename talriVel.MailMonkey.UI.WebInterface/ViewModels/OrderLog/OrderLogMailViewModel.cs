/*
 * One sent mail of an order run as a list row: when it was sent, its recipients, the VertecId and
 * its bounce state.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.OrderLog
{
    public class OrderLogMailViewModel
    {
        public Guid Id { get; set; }
        public Guid OrderId { get; set; }
        public Guid OrderLogId { get; set; }
        public DateTime MailSentAt { get; set; }
        public List<string> Recipients { get; set; }
        public long VertecId { get; set; }
        public bool IsBounced { get; set; }
        /// <summary>
        /// Nullable, so a mail can carry no bounce action.
        /// </summary>
        public BounceAction? BounceAction { get; set; }
    }
}
