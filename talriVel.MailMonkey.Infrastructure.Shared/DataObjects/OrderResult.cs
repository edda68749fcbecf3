/*
 * One page of orders together with the RowsTotal count, as GetOrders returns it.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class OrderResult
    {
        public int RowsTotal { get; set; }
        public IEnumerable<Order> Orders { get; set; }
    }
}
