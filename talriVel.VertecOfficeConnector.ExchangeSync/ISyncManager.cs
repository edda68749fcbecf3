/*
 * Declares the single entry point that runs one full synchronisation pass.
 */
namespace talriVel.VertecOfficeConnector.ExchangeSync
{
    interface ISyncManager
    {
        void Sync(bool forceMode = false);
    }
}
