/*
 * Pairs an OrderLogLogId with the BounceAction found for it. IDataStore.SetMailsBouncedStatus
 * takes a list of these.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class BounceResult
    {
        public Guid OrderLogLogId { get; set; }
        public BounceAction BounceAction { get; set; }
    }
}
