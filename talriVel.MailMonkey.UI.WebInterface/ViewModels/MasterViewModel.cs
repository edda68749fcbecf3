/*
 * Base page model shared by the other view models. It carries the product version, the user name
 * and a breadcrumb trail, each with a visibility flag, plus three admin flags. FillUserProperties
 * sets the admin flags and the user name from the current principal. It must run before a view
 * reads them, otherwise they stay false and null.
 */
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using Nancy;
using System.Collections.Generic;
using System.Security.Claims;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels
{
    public class MasterViewModel
    {
        public string ProductVersion { get; set; } = "2026-1";
        /// <summary>
        /// The version line shows only while ProductVersion is non-null.
        /// </summary>
        public bool ProductVersionVisible { get { return ProductVersion != null; } }
        public string UserName { get; set; }
        public bool UserNameSet { get { return UserName != null; } }
        /// <summary>
        /// The default trail marks the order overview as active. Subclasses hide this list with
        /// "new", and HasBreadCrumb here still reads this base list.
        /// </summary>
        public List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>() { new BreadCrumb() { Name = "Auftragsübersicht", Url = "/", IsActive = true } };
        public bool HasBreadCrumb { get { return BreadCrumb != null && BreadCrumb.Count > 0; } }

        private bool _loggedInIsMailMonkeyAdmin;
        private bool _loggedInIsOrderAdmin;
        private bool _loggedInIsTemplateAdmin;

        public bool LoggedInIsMailMonkeyAdmin { get { return _loggedInIsMailMonkeyAdmin; } }
        public bool LoggedInIsOrderAdmin { get { return _loggedInIsOrderAdmin; } }
        public bool LoggedInIsTemplateAdmin { get { return _loggedInIsTemplateAdmin; } }

        /// <summary>
        /// Requires an authenticated context, because context.CurrentUser is used without a null
        /// check. Claims are matched by value only, so any claim whose value equals a constant
        /// counts, whatever its type.
        /// </summary>
        public void FillUserProperties(NancyContext context)
        {
            var principal = context.CurrentUser;
            var loggedInUserId = NancyHelpers.GetLoggedInUserId(context);

            if (principal.HasClaim(x => x.Value == talriVel.MailMonkey.UI.WebInterface.Constants.ClaimNameOrderAdmin))
            {
                this._loggedInIsOrderAdmin = true;
            }
            else
            {
                this._loggedInIsOrderAdmin = false;
            }

            if (principal.HasClaim(x => x.Value == talriVel.MailMonkey.UI.WebInterface.Constants.ClaimNameMailMonkeyAdmin))
            {
                this._loggedInIsMailMonkeyAdmin = true;
            }
            else
            {
                this._loggedInIsMailMonkeyAdmin = false;
            }

            if (principal.HasClaim(x => x.Value == talriVel.MailMonkey.UI.WebInterface.Constants.ClaimNameTemplateAdmin))
            {
                this._loggedInIsTemplateAdmin = true;
            }
            else
            {
                this._loggedInIsTemplateAdmin = false;
            }

            // Sets the name shown in the layout, which also makes UserNameSet true.
            this.UserName = NancyHelpers.GetLoggedInUserName(context);
        }
    }
}
