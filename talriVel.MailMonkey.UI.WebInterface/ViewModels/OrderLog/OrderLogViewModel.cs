/*
 * One run of an order as a list row: its start and end, its status, its test mode and the number
 * of mails sent.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.OrderLog
{
    public class OrderLogViewModel
    {
        public Guid Id { get; set; }
        public Guid OrderId { get; set; }
        public DateTime OrderStartedAt { get; set; }
        public DateTime OrderFinishedAt { get; set; }
        public OrderStatus OrderStatus { get; set; }
        /// <summary>
        /// Nullable, so a run can have no test mode at all.
        /// </summary>
        public TestMode? TestMode { get; set; }
        public long SentMails { get; set; }
    }
}
