/*
 * Holds one user's account data and role flags for the user edit page, plus a display form of the
 * last logon time.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    public class UserViewModel : MasterViewModel
    {
        /// <summary>
        /// Each instance gets its own list; the second and third crumbs both point to the user list
        /// URL.
        /// </summary>
        public List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>()
        {
            new BreadCrumb() { Name = "Administration", Url = "/Config", IsActive = false},
            new BreadCrumb() { Name = "Benutzerverwaltung", Url = "/Config/Users", IsActive = false},
            new BreadCrumb() { Name = "Benutzer", Url = "/Config/Users", IsActive = true},
        };

        public Guid Id { get; set; }
        public string Login { get; set; }
        public DateTime LastLogonAt { get; set; }
        /// <summary>
        /// Compares the date part of LastLogonAt with the local current date. A logon earlier today
        /// at 09:05 gives "heute, 09:05", and one on the previous day gives "gestern, 09:05".
        /// Anything else, including future times and an unset default value, gets the
        /// day.month.year form followed by the time.
        /// </summary>
        public string LastLogonAtHumanReadable {
            get
            {
                if (LastLogonAt.Date == DateTime.Now.Date)
                {
                    return "heute, " + LastLogonAt.ToString("HH:mm");
                }
                else if (LastLogonAt.Date == DateTime.Now.Date.AddDays(-1))
                {
                    return "gestern, " + LastLogonAt.ToString("HH:mm");
                }
                else
                {
                    return LastLogonAt.ToString("dd.MM.yyyy") + ", " + LastLogonAt.ToString("HH:mm");
                }
            }
        }
        public long VertecId { get; set; }
        public string VertecApiToken { get; set; }
        public bool IsMailMonkeyAdmin { get; set; }
        public bool IsOrderAdmin { get; set; }
        public bool IsTemplateAdmin { get; set; }
        public bool IsEnabled { get; set; }
        public bool SuccessfulSaved { get; set; }

        internal bool IsValid()
        {
            return true;
        }
    }
}
