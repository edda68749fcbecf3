/*
 * One page of users together with the RowsTotal count, as GetUsers returns it.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class UserResult
    {
        public int RowsTotal { get; set; }
        public IEnumerable<User> Users { get; set; }
    }
}
