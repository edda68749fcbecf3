/*
 * Carries the page for adding example templates and whether file access failed.
 */
namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates
{
    public class AddExamplesTemplatesViewModel : MasterViewModel
    {
        public bool NoFileAccess { get; set; }
    }
}
