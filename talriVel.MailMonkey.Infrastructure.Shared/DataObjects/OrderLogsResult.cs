/*
 * One page of order runs together with the RowsTotal count, for paged queries.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class OrderLogsResult
    {
        public int RowsTotal { get; set; }
        public IEnumerable<OrderLog> OrderLogs { get; set; }
    }
}
