/*
 * Model for the main page, holding one block of log text.
 */
namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class MainViewModel
    {
        public string Logtext { get; set; }
    }
}
