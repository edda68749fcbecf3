/*
 * Carries the delete confirmation for a template file and the orders that the deletion concerns.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates
{
    public class DeleteTemplateViewModel : MasterViewModel
    {
        public string FileName { get; set; }
        public List<OrderViewModel> ConcernedOrders { get; set; }
    }
}
