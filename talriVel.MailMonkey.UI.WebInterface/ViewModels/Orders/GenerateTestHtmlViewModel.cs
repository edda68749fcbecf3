/*
 * Model that picks an order by id and a test email number.
 */
using System;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders
{
    public class GenerateTestHtmlViewModel : MasterViewModel
    {
        public Guid Id { get; set; }
        public int TestEmailNumber { get; set; }
    }
}
