/*
 * Confirmation model shown after an order's owner was changed. It carries the order id and name,
 * and its own breadcrumb trail links back to the overview and marks this step as active.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders
{
    public class ChangedOwnerViewModel : MasterViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        public new List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>() {
            new BreadCrumb()
            {
                Name = "Auftragsübersicht",
                Url = "/",
                IsActive = false
            },
            new BreadCrumb()
            {
                Name = "Auftragsbesitzer geändert",
                Url = "",
                IsActive = true
            }
        };
    }
}
