/*
 * Holds an identifier, a hash string and an optional sync type for one Exchange object.
 */
using talriVel.VertecOfficeConnector.ExchangeSync.Config;

namespace talriVel.VertecOfficeConnector.ExchangeSync.ExchangeOnlineSync
{
    class ExchangeObject
    {
        public string Id { get; set; }
        public string Hash { get; set; }
        /// <summary>
        /// Nullable, so an object may carry no sync type at all.
        /// </summary>
        public SyncType? SyncType { get; set; }
    }
}
