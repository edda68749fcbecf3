/*
 * Sent mail counts for one calendar month, with normal and test mails counted separately.
 */
namespace talriVel.MailMonkey.UI.WebInterface.ViewModels
{
    public class MonthlyStatsViewModel
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public long SentMails { get; set; }
        public long SentTestMails { get; set; }
    }
}
