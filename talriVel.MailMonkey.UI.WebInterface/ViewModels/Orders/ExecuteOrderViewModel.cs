/*
 * Model for running an order, identified by id and name, with the base breadcrumb.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders
{
    public class ExecuteOrderViewModel : MasterViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
