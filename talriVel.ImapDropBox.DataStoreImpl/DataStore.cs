/*
 * Stores settings, one application configuration, monthly usage counters and named Outlook
 * configurations in a single LiteDB file under the current user's local application data folder.
 * Every public method follows the same path: take the static lock, make sure the folder exists,
 * open the database for that one call, work on one named collection, then dispose the database at
 * the end of the using block. Most methods log unexpected exceptions and wrap them in
 * DataStoreException. RememberActivityForPayPerUse only logs its failures, and RetrieveUsage logs
 * and rethrows the original exception. Calls need no particular order, because
 * RetrieveConfiguration creates the configuration record with defaults the first time it finds
 * none.
 */
namespace talriVel.ImapDropBox.DataStoreImpl
{
    using talriVel.ImapDropBox.Shared;
    using LiteDB;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class DataStore : IDataStore, IDisposable
    {
        /// <summary>
        /// Static, so it is shared by all DataStore instances in the process. Each public method
        /// holds it while its LiteDatabase is open, so this class has only one handle on the file
        /// open at a time.
        /// </summary>
        private static object DbLock = new object();

        private ILoggingService _logging;

        /// <summary>
        /// The local application data folder of the current user. It is read again on every access
        /// and never cached.
        /// </summary>
        private string AppDataFolder
        {
            get
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return folder;
            }
        }

        /// <summary>
        /// A fixed relative path appended to AppDataFolder by string concatenation with backslash
        /// separators, and recomputed on each access.
        /// </summary>
        private string DatabasePath
        {
            get
            {
                string path = AppDataFolder + @"\talriVel\VertecMailConnector\VertecMailConnector.db";
                return path;
            }
        }

        /// <summary>
        /// Only the logger is kept. No database handle lives beyond a single method call.
        /// </summary>
        public DataStore(ILoggingService logging)
        {
            _logging = logging;
        }

        /// <summary>
        /// Nothing to release, because every method opens and disposes its own LiteDatabase.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Returns the Value of the first Setting whose Key equals the key exactly, with case
        /// counting. A missing key is an error, not a null result.
        /// </summary>
        public string RetrieveSetting(string key)
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var settings = db.GetCollection<Setting>("Settings");

                        // If duplicate keys exist, the first match wins. StoreSetting itself only
                        // ever updates the first match.
                        var found = settings.Find(x => x.Key == key);

                        if (found.Any())
                        {
                            Setting setting = found.First();
                            return setting.Value;
                        }
                        else
                        {
                            // Raised inside the try, so the first catch below lets it pass
                            // unchanged instead of logging it as unknown.
                            throw new DataStoreException($"Setting with the Key '{key}' does not exist.");
                        }
                    }
                }
            }
            catch (DataStoreException)
            {
                // DataStoreException is rethrown as is, so only the second catch wraps and logs
                // other failures.
                throw;
            }
            catch(Exception exc)
            {
                // Any other failure, such as opening the file or I/O, is logged once here and then
                // wrapped, keeping the original as the inner exception.
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", exc);
                throw new DataStoreException("Unknown exception within DataStoreImpl", exc);
            }
        }

        /// <summary>
        /// Reads the record with Id 1 from "Configurations". If it is absent, a default record is
        /// created, stored and returned, so callers never get null.
        /// </summary>
        public ConfigData RetrieveConfiguration()
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var configurations = db.GetCollection<ConfigData>("Configurations");
                        // Id 1 is the fixed key of the single configuration record.
                        // StoreConfiguration looks up the same Id.
                        var found = configurations.Find(x => x.Id == 1);

                        if (found.Any())
                        {
                            ConfigData configuration = found.First();
                            return configuration;
                        }
                        else
                        {
                            // Default when nothing is stored yet: Id 1 and a 5-minute IMAP poll
                            // interval. Every other field keeps the ConfigData default.
                            var newConfiguration = new ConfigData()
                            {
                                Id = 1,
                                ImapPollIntervallInMin = 5
                            };

                            _logging.Log(LogSeverity.Information, "Konfiguration existiert nicht, lege neue Konfiguration an.");
                            // Inserted through this method's open database: a second
                            // LiteDatabase on the same file is refused while this one is open.
                            configurations.Insert(newConfiguration);
                            _logging.Log(LogSeverity.Information, "Neue Konfiguration erstellt.");

                            return newConfiguration;
                        }
                    }
                }
            }
            catch (DataStoreException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", exc);
                throw new DataStoreException("Unknown exception within DataStoreImpl wile fetching Configuration.", exc);
            }
        }

        /// <summary>
        /// Called before every database open so the file can be created on first use.
        /// Directory.CreateDirectory builds every missing level of the path in one call.
        /// </summary>
        private void MakeSureDatabaseFolderExists()
        {
            string dbFullPath = DatabasePath;
            string dbFolder = Path.GetDirectoryName(dbFullPath);

            // On later calls the folder already exists, so this check is usually the whole cost.
            if (!Directory.Exists(dbFolder))
            {
                _logging.Log(LogSeverity.Warning, "Verzeichnis für DataStore existiert nicht.");
                Directory.CreateDirectory(dbFolder);
                _logging.Log(LogSeverity.Warning, "Verzeichnis für DataStore erstellt.");
            }
        }

        /// <summary>
        /// Upsert by Key: the first Setting with that Key gets the new Value, otherwise a new
        /// Setting is inserted.
        /// </summary>
        public void StoreSetting(string key, string value)
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var settings = db.GetCollection<Setting>("Settings");
                        var found = settings.Find(x => x.Key == key);

                        if (found.Any())
                        {
                            Setting setting = found.First();
                            setting.Value = value;
                            // Update matches on the Id of the found document, so the stored record
                            // is overwritten in place.
                            settings.Update(setting);
                        }
                        else
                        {
                            Setting newSetting = new Setting()
                            {
                                Key = key,
                                Value = value
                            };
                            // The new Setting carries no Id. Its Id field is left for LiteDB to
                            // fill on insert.
                            settings.Insert(newSetting);
                        }
                    }
                }
            }
            catch (DataStoreException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", exc);
                throw new DataStoreException("Unknown exception within DataStoreImpl", exc);
            }
        }

        /// <summary>
        /// Saves the configuration with Id 1. When a record with Id 1 already exists, the caller's
        /// object replaces it completely.
        /// </summary>
        public void StoreConfiguration(ConfigData configuration)
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var configurations = db.GetCollection<ConfigData>("Configurations");
                        var found = configurations.Find(x => x.Id == 1);

                        if (found.Any())
                        {
                            // The Id is forced to 1 so Update hits the single stored record
                            // whatever Id the caller passed.
                            configuration.Id = 1;
                            configurations.Update(configuration);
                            _logging.Log(LogSeverity.Information, "Geänderte Konfiguration erfolgreich gespeichert.");
                        }
                        else
                        {
                            // Insert keeps whatever Id the caller set on the object.
                            configurations.Insert(configuration);
                            _logging.Log(LogSeverity.Information, "Neue Konfiguration erfolgreich gespeichert.");
                        }
                    }
                }
            }
            catch (DataStoreException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", exc);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Configuration.", exc);
            }
        }

        /// <summary>
        /// Counts one processed mail in the record for the current local year and month, creating
        /// that record on the first mail of the month. Failures are logged and swallowed, so a
        /// counting error never reaches the caller.
        /// </summary>
        public void RememberActivityForPayPerUse(long? activityId, bool successful)
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    // The clock is read once so that Year and Month come from the same instant,
                    // even when a call runs across midnight at month end.
                    var now = DateTime.Now;
                    var year = now.Year;
                    var month = now.Month;

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var payPerUseInfos = db.GetCollection<PayPerUseInfo>("PayPerUseInfos");
                        var found = payPerUseInfos.Find(x => x.Year == year && x.Month == month);

                        // Example: the first call of a month with successful = true and activityId
                        // 42 creates Successful 1, Unsuccessful 0, list [42]. A later failed call
                        // raises Unsuccessful to 1.
                        if (found.Any())
                        {
                            var ppuInfo = found.First();
                            if (successful)
                            {
                                ppuInfo.CountOfSuccessfulMails += 1;
                                if (activityId.HasValue)
                                {
                                    // A successful mail with a null activityId still raises the
                                    // count. The count can therefore exceed the number of ids in
                                    // the list.
                                    ppuInfo.SuccessfulCreatedActivities.Add(activityId.Value);
                                }
                            }
                            else
                            {
                                ppuInfo.CountOfUnsuccessfulMails += 1;
                            }

                            payPerUseInfos.Update(ppuInfo);
                            _logging.Log(LogSeverity.Information, "PayPerUse-Info erfolgreich aktualisiert.");
                        }
                        else
                        {
                            // Both counters start at 0 and are raised below. The list is created
                            // here so the Add further down has a target.
                            var ppuInfo = new PayPerUseInfo()
                            {
                                Month = month,
                                Year = year,
                                SuccessfulCreatedActivities = new List<long>()
                            };

                            if (successful)
                            {
                                ppuInfo.CountOfSuccessfulMails += 1;
                                if (activityId.HasValue)
                                {
                                    ppuInfo.SuccessfulCreatedActivities.Add(activityId.Value);
                                }
                            }
                            else
                            {
                                ppuInfo.CountOfUnsuccessfulMails += 1;
                            }

                            payPerUseInfos.Insert(ppuInfo);
                            _logging.Log(LogSeverity.Information, "Neue PayPerUse-Info erfolgreich gespeichert.");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // There is no rethrow: the mail still counts as handled even when the usage record
                // could not be written.
                _logging.Log(LogSeverity.Error, "DataStoreImpl: es trat ein unbekannter Fehler während der Aktualisierung des PayPerUse auf.", exc);
            }
        }

        /// <summary>
        /// Builds one UsageInfo per stored month, newest first. The activity id lists are not
        /// copied, only the two counters.
        /// </summary>
        public UsageInfoBlock RetrieveUsage()
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    UsageInfoBlock ret = new UsageInfoBlock();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var payPerUseInfos = db.GetCollection<PayPerUseInfo>("PayPerUseInfos");
                        // Sorting is done in memory after FindAll. A later year always comes
                        // first; within one year, month 12 comes before month 1.
                        var found = payPerUseInfos.FindAll()
                            .OrderByDescending(x=>x.Year)
                            .ThenByDescending(x=>x.Month);

                        foreach(var item in found)
                        {
                            var usageInfo = new UsageInfo()
                            {
                                Month = item.Month,
                                Year = item.Year,
                                SuccessfulMails = item.CountOfSuccessfulMails,
                                UnsuccessfulMails = item.CountOfUnsuccessfulMails
                            };
                            // An empty collection gives a UsageInfoBlock with nothing added.
                            ret.UsageInfos.Add(usageInfo);
                        }

                        return ret;
                    }
                }
            }
            catch(Exception exc)
            {
                _logging.Log(LogSeverity.Error, "DataStoreImpl: es trat ein unbekannter Fehler während des Abholens des UsageInfoBlocks auf.", exc);
                // Unlike the other methods, the original exception is rethrown here, not wrapped
                // in DataStoreException.
                throw;
            }
        }

        /// <summary>
        /// Upsert inserts the document or replaces the one with the same Id, so the caller's Id
        /// decides whether a record is added or overwritten.
        /// </summary>
        public void StoreOutlookConfiguration(OutlookConfiguration configuration)
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var configurations = db.GetCollection<OutlookConfiguration>("OutlookConfigurations");
                        configurations.Upsert(configuration);
                        _logging.Log(LogSeverity.Information, "Outlook-Konfiguration erfolgreich gespeichert.");

                    }
                }
            }
            catch (DataStoreException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.StoreOutlookConfiguration", exc);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Outlook-Configuration.", exc);
            }
        }

        /// <summary>
        /// Case-insensitive lookup by Type and Name through ToLowerInvariant. Records with a null
        /// Name are skipped. Returns null when nothing matches.
        /// </summary>
        public OutlookConfiguration RetrieveOutlookConfiguration(string type, string name)
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var configurations = db.GetCollection<OutlookConfiguration>("OutlookConfigurations");
                        // For duplicates that match, the first one found is returned.
                        var result = configurations.Find(x => x.Type.ToLowerInvariant() == type.ToLowerInvariant() && x.Name != null && x.Name.ToLowerInvariant() == name.ToLowerInvariant()).FirstOrDefault();
                        return result;
                    }
                }
            }
            catch (DataStoreException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.RetrieveOutlookConfiguration", exc);
                throw new DataStoreException("Unknown exception within DataStoreImpl while retrieving Outlook-Configuration.", exc);
            }
        }

        /// <summary>
        /// Returns the names of all records whose Type matches without regard to case, sorted with
        /// the default string comparer. An unknown type gives an empty list.
        /// </summary>
        public List<string> GetOutlookConfigurationNames(string type)
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var configurations = db.GetCollection<OutlookConfiguration>("OutlookConfigurations");
                        // The query results are put into a list first, and the sorting and
                        // projection run in memory.
                        var result = configurations.Find(x => x.Type.ToLowerInvariant() == type.ToLowerInvariant()).ToList();
                        return result.OrderBy(x => x.Name).Select(x => x.Name).ToList();
                    }
                }
            }
            catch (DataStoreException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.RetrieveOutlookConfiguration", exc);
                throw new DataStoreException("Unknown exception within DataStoreImpl while retrieving Outlook-Configuration.", exc);
            }
        }

        /// <summary>
        /// Uses the same case-insensitive Type and Name match as RetrieveOutlookConfiguration but
        /// does not test Name for null first. Returns null when nothing matches.
        /// </summary>
        public OutlookConfiguration GetOutlookConfiguration(string type, string name)
        {
            try
            {
                lock (DbLock)
                {
                    MakeSureDatabaseFolderExists();

                    using (var db = new LiteDatabase(DatabasePath))
                    {
                        var configurations = db.GetCollection<OutlookConfiguration>("OutlookConfigurations");
                        var result = configurations.Find(x => x.Type.ToLowerInvariant() == type.ToLowerInvariant() && x.Name.ToLowerInvariant() == name.ToLowerInvariant()).FirstOrDefault();
                        return result;
                    }
                }
            }
            catch (DataStoreException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetOutlookConfiguration", exc);
                throw new DataStoreException("Unknown exception within DataStoreImpl while retrieving a specific Outlook-Configuration.", exc);
            }
        }
    }
}
