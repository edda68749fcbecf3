/*
 * Monthly mail usage counts gathered in a block. The block starts with an empty list, and
 * TotalMails is computed on each read.
 */
using System.Collections.Generic;

namespace talriVel.ImapDropBox.Shared
{
    public class UsageInfoBlock
    {
        public List<UsageInfo> UsageInfos { get; set; }

        public UsageInfoBlock() 
        {
            UsageInfos = new List<UsageInfo>();
        }
    }

    public class UsageInfo
    {
        public int Month { get; set; }
        public int Year { get; set; }
        public long SuccessfulMails { get; set; }
        public long UnsuccessfulMails { get; set; }

        /// <summary>
        /// For example, 40 successful and 2 unsuccessful mails give 42.
        /// </summary>
        public long TotalMails { get { return SuccessfulMails + UnsuccessfulMails; } }

    }
}
