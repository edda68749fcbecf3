/*
 * One page of send configs together with the RowsTotal count.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class SendConfigsResult
    {
        public int RowsTotal { get; set; }
        public IEnumerable<SendConfig> SendConfigs { get; set; }
    }
}
