/*
 * Model for the statistics page: monthly mail counts, with its own single-entry breadcrumb that
 * hides the base trail.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels
{
    public class StatsViewModel : MasterViewModel
    {
        public new List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>() { new BreadCrumb() { Name = "Statistiken", Url = "/", IsActive = true } };
        public List<MonthlyStatsViewModel> MonthlyStats { get; set; }
    }
}
