/*
 * One entry of a pager: the page number, its label, and flags for the active and disabled states.
 */
namespace talriVel.MailMonkey.UI.WebInterface.ViewModels
{
    public class AvailablePage
    {
        public int PageNo { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool IsDisabled { get; set; }
    }
}
