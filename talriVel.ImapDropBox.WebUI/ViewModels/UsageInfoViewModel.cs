/*
 * Mail counts for one month; TotalMails is computed on every read, so 7 successful and 3 failed
 * mails give 10.
 */
namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class UsageInfoViewModel
    {
        public int Month { get; set; }
        public int Year { get; set; }
        public int SuccessfulMails { get; set; }
        public int UnsuccessfulMails { get; set; }
        public int TotalMails  { get {
                return this.SuccessfulMails + this.UnsuccessfulMails;
            }
        }
    }
}
