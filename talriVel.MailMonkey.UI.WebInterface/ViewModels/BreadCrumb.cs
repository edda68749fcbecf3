/*
 * One step of the breadcrumb trail: its label, its link and whether it is the current step.
 */
namespace talriVel.MailMonkey.UI.WebInterface.ViewModels
{
    public class BreadCrumb
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool IsActive { get; set; }
    }
}
