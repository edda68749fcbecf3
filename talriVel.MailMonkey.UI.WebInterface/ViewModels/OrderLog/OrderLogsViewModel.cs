/*
 * Carries the page listing the runs of one order, together with the search text and paging values
 * that the other list pages also use.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.OrderLog
{
    public class OrderLogsViewModel : MasterViewModel
    {
        public Guid OrderId { get; set; }
        public string OrderName { get; set; }
        public List<OrderLogViewModel> OrderLogs { get; set; }
        public string SearchText { get; set; }
        public bool ResetSearch { get; set; }
        public bool IsPrevPageEnabled { get; set; }
        public bool IsNextPageEnabled { get; set; }
        public List<AvailablePage> AvailablePages { get; set; }
        public int CurrentPage { get; set; }
        public bool NextPage { get; set; }
        public bool PrevPage { get; set; }
        /// <summary>
        /// Nullable, so a request without a page number can be told apart from one with a number.
        /// </summary>
        public int? Page { get; set; }
    }
}
