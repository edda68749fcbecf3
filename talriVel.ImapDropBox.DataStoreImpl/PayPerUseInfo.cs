/*
 * Monthly usage record: two mail counters plus the ids of successfully created activities, one
 * record per year and month.
 */
namespace talriVel.ImapDropBox.DataStoreImpl
{
    using System.Collections.Generic;

    public class PayPerUseInfo
    {
        public int Id { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public long CountOfSuccessfulMails { get; set; }
        public long CountOfUnsuccessfulMails { get; set; }
        public List<long> SuccessfulCreatedActivities { get; set; }
    }
}
