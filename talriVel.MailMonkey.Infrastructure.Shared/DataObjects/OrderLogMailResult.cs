/*
 * One page of run mails with the total row count and the run's start time.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class OrderLogMailResult
    {
        public int RowsTotal { get; set; }
        public IEnumerable<OrderLogMail> OrderLogMails { get; set; }
        public DateTime OrderStartedAt;
    }
}
