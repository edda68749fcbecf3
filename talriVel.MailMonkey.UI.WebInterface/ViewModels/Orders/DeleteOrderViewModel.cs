/*
 * Model for deleting an order: its id and name plus the btDelete and btBack flags, with the base
 * breadcrumb.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders
{
    public class DeleteOrderViewModel : MasterViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool btDelete { get; set; }
        public bool btBack { get; set; }
    }
}
