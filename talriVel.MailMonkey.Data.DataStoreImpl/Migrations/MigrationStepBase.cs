/*
 * Gives migration steps the data store and LiteDB database they work on, and declares the Up and
 * Down pair that applies or reverts a step.
 */
using LiteDB;

namespace talriVel.MailMonkey.Data.DataStoreImpl.Migrations
{
    internal abstract class MigrationStepBase
    {
        protected DataStore _dataStore;
        protected LiteDatabase _database;
        protected MigrationStepBase(DataStore dataStore, LiteDatabase database)
        {
            _dataStore = dataStore;
            _database = database;
        }
    }

    internal interface IMigrationStep
    {
        void Up();
        void Down();
    }
}
