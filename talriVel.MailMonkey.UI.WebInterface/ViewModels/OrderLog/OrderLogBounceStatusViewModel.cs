/*
 * Carries the bounce page of one run of an order: the run's identity, whether bounce recognition
 * is running and how far it is, and the bounced mails it has found.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.OrderLog
{
    public class OrderLogBounceStatusViewModel : MasterViewModel
    {
        public Guid OrderId { get; set; }
        public Guid OrderLogId { get; set; }
        public string OrderName { get; set; }
        public DateTime OrderStartedAt { get; set; }
        public bool BounceRecognitionIsRunning { get; set; }
        public int BounceRecognitionProgress { get; set; }
        public List<OrderLogMailViewModel> FoundBounces { get; set; }
    }
}
