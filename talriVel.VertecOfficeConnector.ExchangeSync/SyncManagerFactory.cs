/*
 * Chooses each run's sync implementation: SyncManager unless ExchangeCredentials.IsExchangeOnline
 * is set, otherwise the ExchangeOnlineSync one. SyncResult holds 64-bit counts of processed
 * records and created, changed and deleted items.
 */
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using talriVel.VertecOfficeConnector.ExchangeSync.Sync;
using ExchangeOnlineSync = talriVel.VertecOfficeConnector.ExchangeSync.ExchangeOnlineSync;

namespace talriVel.VertecOfficeConnector.ExchangeSync
{
    class SyncResult
    {
        internal long RecordsProcessed { get; set; }
        internal long ItemsCreated { get; set; }
        internal long ItemsChanged { get; set; }
        internal long ItemsDeleted { get; set; }
    }

    class SyncManagerFactory
    {
        internal static ISyncManager GetSyncManager(LoggingService loggingService, Configuration config)
        {
            // ExchangeCredentials must not be null here, or this throws a NullReferenceException.
            if (!config.ExchangeCredentials.IsExchangeOnline)
            {
                return new SyncManager(loggingService, config);
            }
            else
            {
                return new ExchangeOnlineSync.SyncManager(loggingService, config);
            }
        }
    }
}
