/*
 * Form model for changing an order's owner: the order id and name, the selected owner as a string,
 * and the options offered. Its own breadcrumb trail links back to the overview and marks this step
 * as active.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders
{
    public class ChangeOwnerViewModel : MasterViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public List<NancyHtmlStringOption> Owners { get; set; }

        /// <summary>
        /// Hides the base trail, and code that reads it through MasterViewModel, such as
        /// HasBreadCrumb, sees the base list instead.
        /// </summary>
        public new List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>() {
            new BreadCrumb()
            {
                Name = "Auftragsübersicht",
                Url = "/",
                IsActive = false
            },
            new BreadCrumb()
            {
                Name = "Auftragsbesitzer ändern",
                Url = "",
                IsActive = true
            }
        };
    }
}
