namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Logs
{
    public class LogsViewModel : MasterViewModel
    {
        /// <summary>
        /// The latest log lines joined by line breaks, shown as HTML.
        /// </summary>
        public string Logtext { get; set; }
    }
}
