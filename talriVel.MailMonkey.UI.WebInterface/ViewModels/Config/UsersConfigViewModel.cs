/*
 * Holds the user list page: the users shown, the search text, and paging state such as the current
 * page, the page links and whether the previous and next controls are enabled.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    public class UsersConfigViewModel : MasterViewModel
    {
        public List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>()
        {
            new BreadCrumb() { Name = "Administration", Url = "/Config", IsActive = false},
            new BreadCrumb() { Name = "Benutzerverwaltung", Url = "/Config/Users", IsActive = true},
        };
        public List<UserViewModel> Users { get; set; }
        public string SearchText { get; set; }
        public bool IsPrevPageEnabled { get; set; }
        public bool IsNextPageEnabled { get; set; }
        public List<AvailablePage> AvailablePages { get; set; }
        public int CurrentPage { get; set; }
        public bool NextPage { get; set; }
        public bool PrevPage { get; set; }
        /// <summary>
        /// Unlike CurrentPage, this is nullable, so it can be left unset.
        /// </summary>
        public int? Page { get; set; }
    }
}
