/*
 * Describes the page for confirming the deletion of a send configuration, including a list of
 * concerned orders.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    public class SendConfigDeleteViewModel : MasterViewModel
    {
        /// <summary>
        /// The list is rebuilt on every read so the last crumb always shows the current Name; a
        /// null Name concatenates as an empty string.
        /// </summary>
        public List<BreadCrumb> BreadCrumb {
            get {
                return new List<BreadCrumb>() {
                    new BreadCrumb() { Name = "Administration", Url = "/Config", IsActive = false},
                    new BreadCrumb() { Name = "Sendeeinstellungen", Url = "/Config/SendConfigs", IsActive = false},
                    new BreadCrumb() { Name = "Sendeeinstellung '" + Name + "' löschen", Url = "", IsActive = true},
                };
            }
        }

        public List<OrderViewModel> ConcernedOrders;
        public System.Guid Id { get; set; }
        public string Name { get; set; }
    }
}
