/*
 * Carries the password-change form of the administration area: the posted Password, a two-level
 * breadcrumb, and the flags the page shows after IsValid runs or a save succeeds.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    public class ChangePasswordViewModel : MasterViewModel
    {
        public List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>()
        {
            new BreadCrumb() { Name = "Administration", Url = "/Config", IsActive = false},
            new BreadCrumb() { Name = "Passwort ändern", Url = "/Config/ChangePassword", IsActive = true},
        };
        public string Password { get; set; }
        public bool PasswordIsInvalid { get; internal set; }
        public bool SuccessfulSaved { get; internal set; }

        internal bool IsValid()
        {
            // Only null or empty counts as invalid, so a password made only of spaces passes.
            PasswordIsInvalid = string.IsNullOrEmpty(Password);
            return !PasswordIsInvalid;
        }
    }
}
