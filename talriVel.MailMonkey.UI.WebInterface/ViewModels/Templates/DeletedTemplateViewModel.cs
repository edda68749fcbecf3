/*
 * Carries the page shown after a template is deleted; it adds nothing of its own.
 */
namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates
{
    public class DeletedTemplateViewModel : MasterViewModel
    {
    }
}
