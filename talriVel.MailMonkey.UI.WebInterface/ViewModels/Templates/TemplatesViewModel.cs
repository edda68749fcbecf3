/*
 * Carries the template list page: the rows, the search text and the paging values shared with the
 * other list pages, and a breadcrumb with a single level.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates
{
    public class TemplatesViewModel : MasterViewModel
    {
        /// <summary>
        /// Declared with new, so it hides any inherited BreadCrumb. Code that reads the property
        /// through a MasterViewModel reference does not see this list.
        /// </summary>
        public new List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>() { new BreadCrumb() { Name = "Vorlagen", Url = "/Templates", IsActive = true } };
        public List<TemplateViewModel> Templates { get; set; }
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
