/*
 * Model for the order overview: one page of orders, the search text, and the pager state and
 * actions. It keeps the default breadcrumb from MasterViewModel, which marks the order overview as
 * active.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels
{
    public class IndexViewModel : MasterViewModel
    {
        public List<OrderViewModel> Orders { get; set; }
        public string SearchText { get; set; }
        public bool ResetSearch { get; set; }
        public bool IsPrevPageEnabled { get; set; }
        public bool IsNextPageEnabled { get; set; }
        public List<AvailablePage> AvailablePages { get; set; }
        public int CurrentPage { get; set; }
        public bool NextPage { get; set; }
        public bool PrevPage { get; set; }
        public int? Page { get; set; }
    }
}
