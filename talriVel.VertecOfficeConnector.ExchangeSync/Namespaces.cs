// Namespaces that Sync/SyncManager.cs and Sync/SyncServiceProvider.cs import and that hold no class of their own here.
namespace talriVel.VertecOfficeConnector.ExchangeSync.EWS { }
namespace talriVel.VertecOfficeConnector.ExchangeSync.Vertec { }
namespace talriVel.VertecOfficeConnector.ExchangeSync.Utils { }
