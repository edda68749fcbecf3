/*
 * Moves orders onto named send configurations. Up takes the configuration the data store returns,
 * or a new one when that is null, names it, saves it and points every order in "Orders" at its Id.
 * Down deletes all SendConfig records and sets each order's reference back to null.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using LiteDB;
using System.Linq;

namespace talriVel.MailMonkey.Data.DataStoreImpl.Migrations
{
    internal class Migrate_0002_Migrate_to_Sendconfigs : MigrationStepBase, IMigrationStep
    {
        public Migrate_0002_Migrate_to_Sendconfigs(DataStore dataStore, LiteDatabase database) : base(dataStore, database) { }

        public void Down()
        {
            var sendconfigs = _database.GetCollection<SendConfig>(nameof(SendConfig));
            foreach (var sendconfig in sendconfigs.FindAll())
                sendconfigs.Delete(sendconfig.Id);

            var orders = _database.GetCollection<Order>("Orders");
            // ToList loads all orders before the loop, so the loop upserts into a collection it is
            // no longer enumerating.
            foreach (var order in orders.FindAll().ToList())
            {
                order.SendConfig = null;
                orders.Upsert(order);
            }
        }

        public void Up()
        {
            var sendconfig = _dataStore.GetSendConfig();
            var sendconfigs = _database.GetCollection<SendConfig>(nameof(SendConfig));
            if (sendconfig == null)
                sendconfig = new SendConfig();
            // The name is set even when an existing configuration was found, replacing any earlier
            // name.
            sendconfig.Name = "Default SMTP Connection";
            sendconfigs.Upsert(sendconfig);

            var orders = _database.GetCollection<Order>("Orders");
            foreach (var order in orders.FindAll().ToList())
            {
                order.SendConfig = sendconfig.Id;
                orders.Upsert(order);
            }
        }
    }
}
