using System;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.OrderLog
{
    public class OrderLogLogContentViewModel : MasterViewModel
    {
        public Guid OrderId { get; set; }
        public string OrderName { get; set; }
        public DateTime OrderStartedAt { get; set; }
        /// <summary>
        /// The log lines joined by line breaks, shown as HTML.
        /// </summary>
        public string LogContent { get; set; }
    }
}
