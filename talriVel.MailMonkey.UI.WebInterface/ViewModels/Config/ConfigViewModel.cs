/*
 * Extends MasterViewModel with a single settable InternalAuthentication flag.
 */
namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    public class ConfigViewModel : MasterViewModel
    {
        public bool InternalAuthentication { get; set; }
    }
}
