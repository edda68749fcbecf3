/*
 * Send counts per Year and Month returned by IDataStore.GetMonthlyStats, with live mails and test
 * mails counted in separate long totals.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class MonthlyStats
    {
        public List<MonthStatistic> MonthStatistics { get; set; }
    }

    public class MonthStatistic
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public long SentMails { get; set; }
        public long SentTestMails { get; set; }
    }
}
