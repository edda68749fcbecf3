/*
 * Sets up the initial data layout. Up writes a schema record with version 0 and makes sure one
 * VertecConfig record exists. Down deletes every record in the "Schema" collection and leaves the
 * VertecConfig collection as it is.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using LiteDB;
using System.Linq;

namespace talriVel.MailMonkey.Data.DataStoreImpl.Migrations
{
    internal class Migrate_0001_Initialize : MigrationStepBase, IMigrationStep
    {
        public Migrate_0001_Initialize(DataStore dataStore, LiteDatabase database) : base(dataStore, database) { }

        public void Down()
        {
            var schemaCollection = _database.GetCollection<SchemaVersion>("Schema");
            foreach (var schema in schemaCollection.FindAll())
                schemaCollection.Delete(schema.Id);
        }

        public void Up()
        {
            SchemaVersion schemaVersion = new SchemaVersion();
            schemaVersion.VersionNo = 0;
            _database.GetCollection<SchemaVersion>("Schema").Upsert(schemaVersion);

            var vertecCollection = _database.GetCollection<VertecConfig>(nameof(VertecConfig));
            VertecConfig vertec = vertecCollection.FindAll().FirstOrDefault();
            // A new VertecConfig is stored only when the collection has no records, so an existing
            // configuration survives running Up again.
            if (vertec == null)
            {
                vertec = new VertecConfig();
                vertecCollection.Upsert(vertec);
            }
        }
    }
}
