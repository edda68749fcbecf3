/*
 * Persists the mail tool's data in LiteDB files under the local application data folder. One main
 * database holds orders, users, send configurations, templates, single-document settings and the
 * schema version, and it stays open in a static handle that all instances share. A statistics
 * database and one order-log database per order are opened for each call under a shared lock and
 * closed before the call returns. Per-order reads check that the caller created the order, and
 * some of them also accept users flagged as order admins. Application settings are read from the
 * process configuration file instead of LiteDB. Failures are logged first; every Store and Upsert
 * method and a few readers wrap them in DataStoreException, while most other members rethrow the
 * original exception.
 */
using talriVel.MailMonkey.Data.DataStoreImpl.Migrations;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security;

namespace talriVel.MailMonkey.Data.DataStoreImpl
{
    public class DataStore : IDataStore, IDisposable
    {
        /// <summary>
        /// Static, so it serialises work across every DataStore instance in the process: the
        /// constructor's one-time open of the main database, and every open of the statistics or
        /// per-order database files.
        /// </summary>
        private static object DatabaseLock = new object();
        /// <summary>
        /// One main database handle shared by all instances. It is set on the first construction
        /// and cleared by Dispose, so disposing any instance closes it for every other instance
        /// until a new DataStore is constructed.
        /// </summary>
        private static LiteDatabase _liteDatabase;

        /// <summary>
        /// A bare file name, so GetLiteDbConnectionString joins it to RelativeDatabasePath and the
        /// statistics file sits next to the main database.
        /// </summary>
        const string DatabaseStatsName = "VertecMailMonkeyStats.db";
        /// <summary>
        /// The same file name is used inside each order's own folder, so every order gets a
        /// separate order-log database holding its OrderLog and OrderLogMail collections.
        /// </summary>
        const string DatabaseOrderLogName = "VertecMailMonkeyOrderLog.db";

        ILoggingService _logging;

        private string AppDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Full path of the main database file. Its parent folder is the directory that
        /// MakeSureDatabaseFolderExists creates when it is called without an argument.
        /// </summary>
        private string DatabasePath => AppDataFolder + @"\talriVel\VertecMailMonkey\VertecMailMonkey.db";
        /// <summary>
        /// Same folder as DatabasePath, ending in a backslash so that plain concatenation with a
        /// file or subfolder name gives a valid path.
        /// </summary>
        private string RelativeDatabasePath => AppDataFolder + @"\talriVel\VertecMailMonkey\";
        /// <summary>
        /// Parent folder of the per-order folders; each order-log method appends the order id and a
        /// backslash to it.
        /// </summary>
        private string RelativeDatabasePathToOrderLog => this.RelativeDatabasePath + @"OrderLog\";

        /// <summary>
        /// Only the first construction opens the main database; later instances reuse the static
        /// handle, so the logging service passed to them affects logging only.
        /// </summary>
        public DataStore(ILoggingService logging)
        {
            _logging = logging;

            lock (DatabaseLock)
            {
                // The null check runs inside the lock, so two threads constructing at once cannot
                // both open the file; the folder must exist before LiteDB can create the database
                // file in it.
                if (_liteDatabase == null)
                {
                    // Ensure Folder exists
                    MakeSureDatabaseFolderExists();

                    _liteDatabase = new LiteDatabase(this.GetLiteDbConnectionString());
                }

            }

        }

        /// <summary>
        /// Closes the shared main handle and clears the field, so the next constructor call opens
        /// it again. Members that use _liteDatabase fail on any instance after this until that
        /// happens.
        /// </summary>
        public void Dispose()
        {
            if (_liteDatabase != null)
            {
                _liteDatabase.Dispose();
                _liteDatabase = null;
            }
        }

        #region Orders

        /// <summary>
        /// Returns orders that use the given file either as their template or as their master
        /// template. Both sides are lower-cased with the invariant culture, so the match ignores
        /// case.
        /// </summary>
        public List<Order> GetOrdersByTemplate(string fileName)
        {
            try
            {
                // MasterTemplate is checked for null before it is lower-cased; Template is
                // lower-cased directly.
                return _liteDatabase.GetCollection<Order>("Orders").Find(x => x.Template.ToLowerInvariant() == fileName.ToLowerInvariant() || x.MasterTemplate != null && x.MasterTemplate.ToLowerInvariant() == fileName.ToLowerInvariant()).ToList();
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while renaming Templates in existing Orders.", ex);
            }
        }

        /// <summary>
        /// Returns every order whose SendConfig equals the given id, in the order the collection
        /// yields them.
        /// </summary>
        public List<Order> GetOrdersBySendConfig(Guid configId)
        {
            try
            {
                return _liteDatabase.GetCollection<Order>("Orders").Find(x => x.SendConfig == configId).ToList();
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while renaming Templates in existing Orders.", ex);
            }
        }

        /// <summary>
        /// Returns one page of send configurations sorted by Name, together with the number of
        /// matches before paging.
        /// </summary>
        public SendConfigsResult GetSendConfigs(Guid thisUser, string searchtext, int pageNumber, int pageSize)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<SendConfig>("SendConfig");
                var result = default(IEnumerable<SendConfig>);

                // A null or empty search text skips filtering and lists every send configuration.
                if (String.IsNullOrEmpty(searchtext))
                {
                    result = dbCollection.FindAll();
                }
                else
                {
                    // Case-insensitive substring match on Name; entries without a name never match
                    // a non-empty search.
                    result = dbCollection.Find(x => x.Name != null && x.Name.ToLowerInvariant().Contains(searchtext.ToLowerInvariant()));

                }

                // Sorting comes before counting and paging, so page boundaries follow Name order.
                result = result.OrderBy(x => x.Name);

                // RowsTotal counts every match before Skip and Take, so callers can work out the
                // page count from it.
                var returnValue = new SendConfigsResult()
                {
                    RowsTotal = result.Count()
                };

                // Page numbers start at 1, and anything at or below 1 gives the first page. With
                // pageNumber 3 and pageSize 5, Skip(10) and Take(5) return matches 11 to 15.
                if (pageNumber > 1)
                {
                    result = result.Skip(pageSize * (pageNumber - 1));
                }
                // Take with a pageSize of zero or less yields an empty page, but RowsTotal still
                // holds the full count.
                result = result.Take(pageSize);

                returnValue.SendConfigs = result.ToList();

                return returnValue;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Paged order listing with an optional text search and an optional user restriction; the
        /// defaults return the first five orders of all users.
        /// </summary>
        public OrderResult GetOrders(Guid? userId = null, string searchtext = null, int pageNumber = 1, int pageSize = 5)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<Order>("Orders");
                var result = default(IEnumerable<Order>);

                if (String.IsNullOrEmpty(searchtext))
                {
                    result = dbCollection.FindAll();
                }
                else
                {
                    // Filtering runs in memory over all orders. It matches a case-insensitive
                    // substring in Remark or Name, or a DataSourceFolderId whose string form
                    // equals the lower-cased search text exactly. The non-short-circuit |
                    // evaluates all three operands, and each one guards its own null.
                    result = dbCollection.FindAll().Where(x => (x.Remark != null && x.Remark.ToLowerInvariant().Contains(searchtext.ToLowerInvariant())) | (x.Name != null && x.Name.ToLowerInvariant().Contains(searchtext.ToLowerInvariant())) | (x.DataSourceFolderId != null && x.DataSourceFolderId.ToString() == searchtext.ToLowerInvariant()));

                }

                if (userId.HasValue)
                {
                    // A user sees orders they created or orders they own; either field is enough.
                    result = result.Where(x => x.CreatedBy == userId || x.Owner == userId);
                }

                result = result.OrderBy(x => x.Name);

                var returnValue = new OrderResult()
                {
                    RowsTotal = result.Count()
                };

                if (pageNumber > 1)
                {
                    result = result.Skip(pageSize * (pageNumber - 1));
                }
                result = result.Take(pageSize);

                returnValue.Orders = result.ToList();

                return returnValue;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Lists the runs logged for one order, newest first, paged like the other listings.
        /// </summary>
        public OrderLogsResult GetOrderLogs(Guid orderId, Guid? userId = null, string searchtext = null, int pageNumber = 1, int pageSize = 5)
        {
            try
            {
                // Builds the path of this order's own log database: the OrderLog folder, then the
                // order id, then the order-log file name.
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                // Only the order's creator passes this check. Any other user gets an empty list
                // with RowsTotal left at its default. If no order has this id, GetOrder returns
                // null and reading CreatedBy throws, which the catch logs and rethrows.
                if (userId.HasValue)
                {
                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    if (ownerId != userId)
                    {
                        var errorResult = new OrderLogsResult()
                        {
                            OrderLogs = new List<OrderLog>()
                        };

                        return errorResult;
                    }
                }

                lock (DatabaseLock)
                {
                    // Creates the order's folder when it is missing, so asking for the logs of an
                    // order that never ran opens a new, empty database and returns no entries.
                    MakeSureDatabaseFolderExists(orderPath);

                    // The path is absolute, so GetLiteDbConnectionString passes it through
                    // unchanged. The using block closes the file before the lock is released.
                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        if (userId.HasValue)
                        {
                            var ownerId = this.GetOrder(orderId).CreatedBy;

                            if (ownerId != userId)
                            {
                                var errorResult = new OrderLogsResult()
                                {
                                    OrderLogs = new List<OrderLog>()
                                };

                                return errorResult;
                            }
                        }

                        var dbCollection = liteDatabase.GetCollection<OrderLog>("OrderLog");
                        var result = dbCollection.FindAll();

                        // ToList fixes the newest-first order in memory before counting and
                        // paging, so the returned page doesn't depend on the database staying
                        // open.
                        result = result.OrderByDescending(x => x.OrderStartedAt).ToList();

                        var returnValue = new OrderLogsResult()
                        {
                            RowsTotal = result.Count()
                        };

                        if (pageNumber > 1)
                        {
                            result = result.Skip(pageSize * (pageNumber - 1));
                        }
                        result = result.Take(pageSize);

                        returnValue.OrderLogs = result.ToList();

                        return returnValue;
                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Paged user listing sorted by Login, with an optional case-insensitive search on the
        /// login.
        /// </summary>
        public UserResult GetUsers(string searchtext = null, int pageNumber = 1, int pageSize = 5)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<User>("Users");
                var result = default(IEnumerable<User>);

                if (String.IsNullOrEmpty(searchtext))
                {
                    result = dbCollection.FindAll();
                }
                else
                {
                    // The query is evaluated by LiteDB on the lower-cased Login. This is the same
                    // expression StoreUser indexes as idx_Login.
                    result = dbCollection.Find(Query.Contains("LOWER($.Login)", searchtext.ToLowerInvariant()));

                }
                // The results are materialised here, and again after sorting, so counting and
                // paging work on an in-memory list.
                result = result.ToList();

                result = result.OrderBy(x => x.Login).ToList();

                var returnValue = new UserResult()
                {
                    RowsTotal = result.Count()
                };

                if (pageNumber > 1)
                {
                    result = result.Skip(pageSize * (pageNumber - 1));
                }
                result = result.Take(pageSize);

                returnValue.Users = result.ToList();

                return returnValue;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Loads every order and keeps those that are both scheduled and valid; the filter runs in
        /// memory.
        /// </summary>
        public List<Order> GetScheduledOrders()
        {
            try
            {
                return _liteDatabase.GetCollection<Order>("Orders")
                    .FindAll().Where(x => x.IsScheduled && x.IsValid).ToList();
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Without an argument the result points at the main database. With a name, Path.Combine
        /// joins it to RelativeDatabasePath, so the statistics file name lands in the main folder.
        /// An absolute path, such as an order-log database path, is returned unchanged, because
        /// Path.Combine discards the first argument when the second is rooted.
        /// </summary>
        private string GetLiteDbConnectionString(string databaseName = null)
        {
            if (databaseName == null)
            {
                string connectionString = $@"Filename={DatabasePath};Password={GetLiteDbPassword()}";
                return connectionString;
            }
            else
            {
                string databasePath = Path.Combine(this.RelativeDatabasePath, databaseName);
                string connectionString = $@"Filename={databasePath};Password={GetLiteDbPassword()}";
                return connectionString;
            }
        }

        /// <summary>
        /// Appends the literal one character at a time to a SecureString and returns that object's
        /// ToString() result. Every connection string built here embeds the returned text as its
        /// Password value, so the main, statistics and order-log databases all use the same one.
        /// </summary>
        private string GetLiteDbPassword()
        {
            var secureString = new SecureString();
            foreach (var character in "<LITEDB_PASSWORD>")
            {
                secureString.AppendChar(character);
            }

            return secureString.ToString();
        }

        /// <summary>
        /// Upsert inserts the order, or replaces the stored one with the same Id. EnsureIndex only
        /// creates the lower-cased Name index if it is not there yet, so calling it after every
        /// store does not rebuild it.
        /// </summary>
        public void StoreOrder(Order order)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<Order>("Orders");

                dbCollection.Upsert(order);
                dbCollection.EnsureIndex("idx_Name", "LOWER($.Name)", false);
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Configuration.", ex);
            }
        }

        /// <summary>
        /// With no argument, ensures the main database folder exists; order-log callers pass their
        /// own folder instead. CreateDirectory also creates missing parent folders, so one call
        /// builds the whole OrderLog/orderId chain. A warning is logged before and after creating
        /// the folder.
        /// </summary>
        void MakeSureDatabaseFolderExists(string overwrittenPath = null)
        {
            string directory;

            if (overwrittenPath == null)
            {
                directory = Path.GetDirectoryName(DatabasePath);
            }
            else
            {
                directory = overwrittenPath;
            }

            // Ensure Folder exists
            if (Directory.Exists(directory) == false)
            {
                _logging.Log(LogSeverity.Warning, "Verzeichnis für DataStore existiert nicht.");
                Directory.CreateDirectory(directory);
                _logging.Log(LogSeverity.Warning, "Verzeichnis für DataStore erstellt.");
            }
        }

        /// <summary>
        /// Scans all orders in memory and returns the first with a matching Id, or null when none
        /// matches. Callers that read CreatedBy from the result throw on an unknown id.
        /// </summary>
        public Order GetOrder(Guid id)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<Order>("Orders");
                var result = dbCollection.FindAll().FirstOrDefault(x => x.Id == id);

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Removes only the order document from the main database; this method leaves the order's
        /// log folder and files on disk.
        /// </summary>
        public void DeleteOrder(Guid id)
        {
            try
            {
                _liteDatabase.GetCollection<Order>("Orders").Delete(id);
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes the send configuration only when the user's IsMailMonkeyAdmin flag is true; any
        /// other user is ignored without an error. An unknown user id makes GetUser return null,
        /// and the resulting exception is logged and rethrown.
        /// </summary>
        public void DeleteSendConfig(Guid userId, Guid configId)
        {
            try
            {
                if (GetUser(userId).IsMailMonkeyAdmin == true)
                {
                    _liteDatabase.GetCollection<Order>("SendConfig").Delete(configId);
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Looks the user up by Id with an in-memory scan and returns null when no user matches.
        /// </summary>
        public User GetUser(Guid id)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<User>("Users");
                var result = dbCollection.FindAll().FirstOrDefault(x => x.Id == id);

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Enabled users only, sorted by Login.
        /// </summary>
        public List<User> GetActiveUsers()
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<User>("Users");
                var result = dbCollection.Find(x => x.IsEnabled == true).OrderBy(x => x.Login).ToList();

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison on Login, unlike the lower-cased search in GetUsers.
        /// Returns null when nothing matches.
        /// </summary>
        public User GetUser(string login)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<User>("Users");
                var result = dbCollection.FindAll().FirstOrDefault(x => x.Login == login);

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Finds the user by VertecId with an in-memory scan; null when no user matches.
        /// </summary>
        public User GetUser(long vertecId)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<User>("Users");
                var result = dbCollection.FindAll().FirstOrDefault(x => x.VertecId == vertecId);

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Inserts the user or replaces the stored one with the same Id, then makes sure the
        /// lower-cased Login index used by GetUsers exists.
        /// </summary>
        public void StoreUser(User user)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<User>("Users");
                dbCollection.Upsert(user);
                dbCollection.EnsureIndex("idx_Login", "LOWER($.Login)", false);
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing User.", ex);
            }
        }

        /// <summary>
        /// Counts every stored user, whether enabled or not.
        /// </summary>
        public int GetCountOfUsers()
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<User>("Users");
                var result = dbCollection.Count();

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        #endregion

        #region Configs

        /// <summary>
        /// The Vertec settings are kept as a single document; this returns the first one in the
        /// collection, or null before any has been stored.
        /// </summary>
        public VertecConfig GetVertecConfig()
        {
            try
            {
                return _liteDatabase.GetCollection<VertecConfig>("VertecConfig").FindAll().FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the settings fresh from the configuration file's app settings on every call;
        /// nothing here comes from LiteDB. Missing or unparsable values fall back to false, 0 or
        /// null, except AuthenticationMode, which falls back to Vertec.
        /// </summary>
        public AppConfig GetAppConfig()
        {
            try
            {
                var appConfig = new AppConfig();

                string urlXmlServer = System.Configuration.ConfigurationManager.AppSettings["VertecXmlServer"];

                string urlAuthServer = System.Configuration.ConfigurationManager.AppSettings["VertecXmlAuthServer"];

                // A missing key or any text that is not a bool leaves this at false.
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["AcceptSelfSignedSslCertificates"], out var ignoreXmlServerCertificate);

                string xmlServerCulture = System.Configuration.ConfigurationManager.AppSettings["VertecXmlServerCulture"];

                // Defaults to "false" and is only overwritten when the key exists, so a missing
                // key gives isUnicode false.
                string vertecIsUnicode = "false";
                if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Any(x => x == "VertecIsUnicode"))
                {
                    vertecIsUnicode = System.Configuration.ConfigurationManager.AppSettings["VertecIsUnicode"];
                }

                bool.TryParse(vertecIsUnicode, out var isUnicode);

                // A missing or non-numeric timeout leaves this at 0.
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["VertecTimeOutInSecs"], out var vertecTimeOutInSecs);

                string vertecVersion = System.Configuration.ConfigurationManager.AppSettings["VertecVersion"];

                string useTwoFactor = "false";
                if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Any(x => x == "UseTwoFactor"))
                {
                    useTwoFactor = System.Configuration.ConfigurationManager.AppSettings["UseTwoFactor"];
                }

                bool.TryParse(useTwoFactor, out var twoFactorUse);

                string authenticationMode = System.Configuration.ConfigurationManager.AppSettings["AuthenticationMode"];
                // Enum.TryParse is case-sensitive here, so a value in the wrong case also falls
                // back to Vertec.
                if (!Enum.TryParse(authenticationMode, out MailMonkeyAuthenticationMode authenticationModeResult))
                {
                    authenticationModeResult = MailMonkeyAuthenticationMode.Vertec;
                }

                appConfig.IgnoreXmlServerCertificate = ignoreXmlServerCertificate;
                appConfig.UrlXmlServer = urlXmlServer;
                appConfig.UrlXmlAuthServer = urlAuthServer;
                appConfig.XmlServerCulture = xmlServerCulture;
                appConfig.VertecIsUnicode = isUnicode;
                appConfig.VertecTimeOutInSecs = vertecTimeOutInSecs;
                appConfig.VertecVersion = vertecVersion;
                // Derived from VertecVersion instead of being read from its own setting; see
                // IsPost66LoginUsed. A missing VertecVersion makes Split throw, and the catch logs
                // and rethrows it.
                appConfig.UsePost66Login = IsPost66LoginUsed(vertecVersion);
                appConfig.UseTwoFactor = twoFactorUse;
                appConfig.VertecApiToken = System.Configuration.ConfigurationManager.AppSettings["VertecApiToken"];
                appConfig.AuthenticationMode = authenticationModeResult;
                appConfig.GraphAuthorityHost = System.Configuration.ConfigurationManager.AppSettings[Constants.AppConfigGraphAuthorityHost];
                appConfig.GraphBaseUrl = System.Configuration.ConfigurationManager.AppSettings[Constants.AppConfigGraphBaseUrl];
                appConfig.SendGridHost = System.Configuration.ConfigurationManager.AppSettings[Constants.AppConfigSendGridHost];


                return appConfig;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetAppConfig()", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the first two dot-separated parts of the version as major and minor numbers. For
        /// example, "6.7" and "6.10.1" give true, "6.6" gives false, "7.0" gives true, and "6" or
        /// "6.x" give false because the parts are missing or not numeric.
        /// </summary>
        private bool IsPost66LoginUsed(string vertecVersion)
        {
            var verParts = vertecVersion.Split('.');

            // A version without a dot has only one part and is treated as an older version.
            if (verParts.Count() < 2)
            {
                return false;
            }

            if (!int.TryParse(verParts[0], out var majorVersion))
            {
                return false;
            }

            if (!int.TryParse(verParts[1], out var minorVersion))
            {
                return false;
            }

            //Ab Vertec 6.7 auf neues Login-Verfahren mittels Post-Methode umgestellt
            if (majorVersion == 6 && minorVersion >= 7)
            {
                return true;
            }

            // Any major version above 6 qualifies whatever its minor number is; for example, "7.0"
            // gives true.
            if (majorVersion > 6)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the single Vertec settings document by Id and logs the id on success.
        /// </summary>
        public void StoreVertecConfig(VertecConfig config)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<VertecConfig>("VertecConfig");
                dbCollection.Upsert(config);

                _logging.Log(LogSeverity.Information, $"Vertec-Config mit der Id {config.Id} erfolgreich gespeichert.");
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Configuration.", ex);
            }
        }

        /// <summary>
        /// Returns whichever send configuration the collection yields first, or null when none is
        /// stored.
        /// </summary>
        public SendConfig GetSendConfig()
        {
            try
            {
                return _liteDatabase.GetCollection<SendConfig>("SendConfig").FindAll().FirstOrDefault(); ;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the send configuration flagged for system messages, or null. StoreSendConfig
        /// keeps at most one of them flagged.
        /// </summary>
        public SendConfig GetSendConfigForSystemMessages()
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<SendConfig>("SendConfig");
                var result = dbCollection.Find(x => x.UseForSystemMessages == true).FirstOrDefault();

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Looks the configuration up by primary key and returns null when the id is unknown.
        /// </summary>
        public SendConfig GetSendConfig(Guid id)
        {
            try
            {
                return _liteDatabase.GetCollection<SendConfig>("SendConfig").FindById(id);
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Saves the configuration. If it is flagged for system messages, it clears that flag on
        /// every other stored configuration, so only the latest one saved with the flag keeps it.
        /// </summary>
        public void StoreSendConfig(SendConfig config)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<SendConfig>("SendConfig");

                dbCollection.Upsert(config);

                // This runs after the upsert and excludes the saved Id, so the configuration just
                // stored stays flagged.
                if (config.UseForSystemMessages == true)
                {
                    //Mark all other SendConfigs as "NO!!! UseForSystemMessages"
                    var otherConfigs = dbCollection.Find(x => x.UseForSystemMessages == true && x.Id != config.Id).ToList();

                    foreach (var curConfig in otherConfigs)
                    {
                        curConfig.UseForSystemMessages = false;
                        dbCollection.Upsert(curConfig);
                    }
                }

                _logging.Log(LogSeverity.Information, $"Send-Config mit der Id {config.Id} erfolgreich gespeichert.");
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Configuration.", ex);
            }
        }

        /// <summary>
        /// Single-document licence settings; returns the first one stored, or null.
        /// </summary>
        public LicenseConfig GetLicenseConfig()
        {
            try
            {
                return _liteDatabase.GetCollection<LicenseConfig>("LicenseConfig").FindAll().FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Stores the licence settings by Id and logs the id on success.
        /// </summary>
        public void StoreLicenseConfig(LicenseConfig config)
        {
            try
            {
                _liteDatabase.GetCollection<LicenseConfig>("LicenseConfig").Upsert(config);

                _logging.Log(LogSeverity.Information, $"License-Config mit der Id {config.Id} erfolgreich gespeichert.");
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Configuration.", ex);
            }
        }

        /// <summary>
        /// Single-document integration settings; returns the first one stored, or null.
        /// </summary>
        public IntegrationConfig GetIntegrationConfig()
        {
            try
            {
                return _liteDatabase.GetCollection<IntegrationConfig>("IntegrationConfig").FindAll().FirstOrDefault();
            }
            catch (Exception ex)
            {
                this._logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Stores the integration settings by Id and logs the id on success.
        /// </summary>
        public void StoreIntegrationConfig(IntegrationConfig config)
        {
            try
            {
                _liteDatabase.GetCollection<IntegrationConfig>("IntegrationConfig").Upsert(config);

                this._logging.Log(LogSeverity.Information, $"Integration-Config with Id {config.Id} saved succcesful.");
            }
            catch (Exception ex)
            {
                this._logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Configuration.", ex);
            }
        }

        /// <summary>
        /// Adds sentMails to a per-day counter in the statistics database. Test-mode and real sends
        /// are counted in separate entries.
        /// </summary>
        public void UpdateSendStatistic(DateTime datetime, int sentMails, bool testMode)
        {
            try
            {
                lock (DatabaseLock)
                {
                    // Ensure Folder exists
                    MakeSureDatabaseFolderExists();

                    // The statistics database is opened only for this call, under DatabaseLock,
                    // and closed before the lock is released.
                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(DataStore.DatabaseStatsName)))
                    {
                        // Cuts off the time of day so that all sends on one day share an entry.
                        // For example, 10 mails at 09:00 and 5 at 17:00 on the same day with
                        // testMode false end up in one entry with CountOfSentMails 15.
                        datetime = datetime.Date;
                        var dbCollection = liteDatabase.GetCollection<SendStatistic>("SendStatistic");

                        // The lookup runs in memory on the date and TestMode together; a new entry
                        // starts at a count of zero.
                        var statisticEntry = dbCollection.FindAll().FirstOrDefault(x => x.DateTime == datetime && x.TestMode == testMode);
                        if (statisticEntry == null)
                        {
                            statisticEntry = new SendStatistic() { DateTime = datetime, TestMode = testMode };
                        }

                        statisticEntry.CountOfSentMails = statisticEntry.CountOfSentMails + sentMails;

                        // Upsert inserts the new entry or replaces the existing one.
                        dbCollection.Upsert(statisticEntry);
                        dbCollection.EnsureIndex("idx_DateTime", "$.DateTime", false);
                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Configuration.", ex);
            }
        }

        /// <summary>
        /// Writes the log entry into the database of the order named by orderLog.OrderId, creating
        /// that order's folder first if needed, then makes sure the OrderStartedAt index exists.
        /// </summary>
        public void UpsertOrderLog(OrderLog orderLog)
        {
            try
            {
                var directoryNameOrders = orderLog.OrderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var dbCollection = liteDatabase.GetCollection<OrderLog>("OrderLog");

                        dbCollection.Upsert(orderLog);
                        dbCollection.EnsureIndex("idx_OrderStartedAt", "$.OrderStartedAt", false);
                    }
                }
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing OrderLog.", ex);
            }

        }

        /// <summary>
        /// Stores one sent-mail record in the database of the order named by OrderId; the
        /// MailSentAt index is created on first use.
        /// </summary>
        public void UpsertOrderLogMail(OrderLogMail orderLogMail)
        {
            try
            {
                var directoryNameOrders = orderLogMail.OrderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var dbCollection = liteDatabase.GetCollection<OrderLogMail>("OrderLogMail");

                        dbCollection.Upsert(orderLogMail);
                        dbCollection.EnsureIndex("idx_MailSentAt", "$.MailSentAt", false);
                    }
                }
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing OrderLogMail.", ex);
            }

        }

        /// <summary>
        /// Returns the lines of a run's log file. Denied access, an unknown run and an unreadable
        /// file are each reported as a one-line message array instead of an exception, so callers
        /// cannot tell those messages apart from real log lines. Only the order's creator passes
        /// the access check here.
        /// </summary>
        public string[] GetOrderLogLogContent(Guid orderId, Guid orderLogId, Guid? userId)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);


                if (userId.HasValue)
                {
                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    if (ownerId != userId)
                    {
                        var errorResult = new string[] { "You have no permission to view this OrderLog." };

                        return errorResult;
                    }
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var dbCollection = liteDatabase.GetCollection<OrderLog>("OrderLog");

                        // Finds the run in this order's log database by its Id.
                        var result = dbCollection.Find(x => x.Id == orderLogId).FirstOrDefault();

                        if (result != null)
                        {
                            var databasePathToLogContent = result.PathToLogfile;

                            try
                            {
                                // The path comes from the stored OrderLog, not from the order
                                // folder. Any read failure, not only a missing file, returns the
                                // "Logfile not found." message.
                                var logContentLines = File.ReadAllLines(databasePathToLogContent);

                                return logContentLines;
                            }
                            catch (Exception)
                            {
                                var errorResult = new string[] { "Logfile not found." };

                                return errorResult;
                            }


                        }
                        else
                        {
                            var noResult = new string[] { "OrderLog not found." };

                            return noResult;
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetOrderLogLogContent", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns one run's log entry, or null when access is denied or the run is not found. The
        /// order's creator and order admins are both allowed.
        /// </summary>
        public OrderLog GetOrderLog(Guid orderId, Guid orderLogId, Guid? userId)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                if (userId.HasValue)
                {
                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    // Because && short-circuits, GetUser is only called when the caller is not the
                    // creator; an unknown user at that point throws, and the exception is logged
                    // and rethrown.
                    if (ownerId != userId && this.GetUser(userId.Value).IsOrderAdmin == false)
                    {
                        return null;
                    }
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var dbCollection = liteDatabase.GetCollection<OrderLog>("OrderLog");

                        var result = dbCollection.Find(x => x.Id == orderLogId).FirstOrDefault();

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetOrderLog", ex);
                throw;
            }
        }

        /// <summary>
        /// Paged list of the mails sent in one run, optionally filtered by recipient text, together
        /// with the run's start time. The order's creator and order admins can see it; other users
        /// get an empty list.
        /// </summary>
        public OrderLogMailResult GetOrderLogMails(Guid orderId, Guid orderLogId, Guid? userId, string searchtext = null, int pageNumber = 1, int pageSize = 5)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                if (userId.HasValue)
                {
                    // When userId is given, the user is loaded before the creator check, so an
                    // unknown user who is not the creator causes an exception.
                    var user = this.GetUser(userId.Value);

                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    if (ownerId != userId && user.IsOrderAdmin == false)
                    {
                        var errorResult = new OrderLogMailResult()
                        {
                            OrderLogMails = new List<OrderLogMail>()
                        };
                        return errorResult;
                    }
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var orderLogInfo = liteDatabase.GetCollection<OrderLog>("OrderLog").Find(x => x.Id == orderLogId).FirstOrDefault();

                        var dbCollection = liteDatabase.GetCollection<OrderLogMail>("OrderLogMail");

                        // The mails are selected by run id within the order's own database.
                        var result = dbCollection.Find(x => x.OrderLogId == orderLogId);

                        // Case-insensitive substring search across To, Cc and Bcc. An empty string
                        // matches every mail that has at least one recipient in any of the three
                        // lists, while null skips the filter.
                        if (searchtext != null)
                        {
                            searchtext = searchtext.ToLowerInvariant();
                            result = result.Where(x =>
                                x.Recipients.Any(y => y.ToLowerInvariant().Contains(searchtext)) |
                                x.CcRecipients.Any(y => y.ToLowerInvariant().Contains(searchtext)) |
                                x.BccRecipients.Any(y => y.ToLowerInvariant().Contains(searchtext)));
                        }

                        if (result != null)
                        {
                            // OrderStartedAt is read from the matching OrderLog, so a run id with
                            // mails but no OrderLog entry throws, and the exception is logged and
                            // rethrown.
                            var returnValue = new OrderLogMailResult()
                            {
                                RowsTotal = result.Count(),
                                OrderStartedAt = orderLogInfo.OrderStartedAt
                            };

                            // Paging works as in GetOrders, but without sorting, so mails come
                            // back in the order the query yields them. Counting and ToList both
                            // run before the using block closes the database.
                            if (pageNumber > 1)
                            {
                                result = result.Skip(pageSize * (pageNumber - 1));
                            }
                            result = result.Take(pageSize);

                            returnValue.OrderLogMails = result.ToList();

                            return returnValue;
                        }

                        return new OrderLogMailResult()
                        {
                            OrderLogMails = new List<OrderLogMail>()
                        };

                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.OrderLogMailResult", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the bounce-recognition state of a run. Denied access and an unknown run both give
        /// a default BounceStatus instead of an error.
        /// </summary>
        public BounceStatus GetOrderLogStatus(Guid orderId, Guid orderLogId, Guid? userId)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                if (userId.HasValue)
                {
                    var user = this.GetUser(userId.Value);

                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    if (ownerId != userId && user.IsOrderAdmin == false)
                    {
                        return new BounceStatus();
                    }
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var orderLogInfo = liteDatabase.GetCollection<OrderLog>("OrderLog").Find(x => x.Id == orderLogId).FirstOrDefault();
                        if (orderLogInfo != null)
                        {
                            return new BounceStatus()
                            {
                                BounceRecognitionIsRunning = orderLogInfo.BounceRecognitionIsRunning,
                                BounceRecognitionProgress = orderLogInfo.BounceRecognitionProgress
                            };
                        }

                        return new BounceStatus();

                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetOrderLogStatus", ex);
                throw;
            }
        }

        /// <summary>
        /// Saves the bounce-recognition state of a run. Denied access and an unknown run make it
        /// return without saving and without an error.
        /// </summary>
        public void SetOrderLogStatus(Guid orderId, Guid orderLogId, Guid? userId, BounceStatus bounceStatus)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                if (userId.HasValue)
                {
                    var user = this.GetUser(userId.Value);

                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    if (ownerId != userId && user.IsOrderAdmin == false)
                    {
                        return;
                    }
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var dbCollection = liteDatabase.GetCollection<OrderLog>("OrderLog");
                        var orderLogInfo = dbCollection.Find(x => x.Id == orderLogId).FirstOrDefault();

                        if (orderLogInfo != null)
                        {
                            orderLogInfo.BounceRecognitionIsRunning = bounceStatus.BounceRecognitionIsRunning;

                            // The progress value is stored only while recognition is running; once
                            // it stops, progress is reset to 0, whatever value the caller sent.
                            if (bounceStatus.BounceRecognitionIsRunning)
                            {
                                orderLogInfo.BounceRecognitionProgress = bounceStatus.BounceRecognitionProgress;
                            }
                            else
                            {
                                orderLogInfo.BounceRecognitionProgress = 0;
                            }

                            dbCollection.Upsert(orderLogInfo);
                        }

                        return;
                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.SetOrderLogStatus", ex);
                throw;
            }
        }

        /// <summary>
        /// Marks the listed mails of a run as bounced and records each mail's bounce action. Denied
        /// access returns without changes, and an empty list changes nothing.
        /// </summary>
        public void SetMailsBouncedStatus(Guid orderId, Guid orderLogId, Guid? userId, List<BounceResult> bounceResult)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                if (userId.HasValue)
                {
                    var user = this.GetUser(userId.Value);

                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    if (ownerId != userId && user.IsOrderAdmin == false)
                    {
                        return;
                    }
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var dbColOrderLog = liteDatabase.GetCollection<OrderLog>("OrderLog");
                        var orderLogInfo = dbColOrderLog.Find(x => x.Id == orderLogId).FirstOrDefault();

                        var dbCollection = liteDatabase.GetCollection<OrderLogMail>("OrderLogMail");
                        foreach (var bounceRes in bounceResult)
                        {
                            // A mail is updated only if it belongs to this run and its Id equals
                            // the result's OrderLogLogId; results with no match are skipped.
                            var logEntry = dbCollection.Find(x => x.OrderLogId == orderLogId && x.Id == bounceRes.OrderLogLogId).ToList();

                            if (logEntry.Count() > 0)
                            {
                                var dbEntry = logEntry.First();

                                dbEntry.IsBounced = true;
                                dbEntry.BounceAction = bounceRes.BounceAction;

                                dbCollection.Upsert(dbEntry);
                            }
                        }
                        return;
                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetAllOrderLogMails", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the bounced mails of a run, oldest first. Unlike the other per-order readers,
        /// the user id is required, so the creator-or-order-admin check always runs.
        /// </summary>
        public List<OrderLogMail> GetOrderLogFoundBounces(Guid orderId, Guid orderLogId, Guid thisUserId)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                var user = this.GetUser(thisUserId);

                var ownerId = this.GetOrder(orderId).CreatedBy;
                if (ownerId != thisUserId && user.IsOrderAdmin == false)
                {
                    return new List<OrderLogMail>();
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var dbColOrderLog = liteDatabase.GetCollection<OrderLog>("OrderLog");
                        var orderLogInfo = dbColOrderLog.Find(x => x.Id == orderLogId).FirstOrDefault();

                        var dbCollection = liteDatabase.GetCollection<OrderLogMail>("OrderLogMail");

                        var result = dbCollection.Find(x => x.OrderLogId == orderLogId && x.IsBounced == true);

                        // Sorting by MailSentAt ascending puts the earliest sent mail first.
                        return result.OrderBy(x => x.MailSentAt).ToList();
                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetAllOrderLogMails", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns every mail of a run without paging or sorting. Other users get an empty list
        /// unless they created the order or are order admins.
        /// </summary>
        public List<OrderLogMail> GetAllOrderLogMails(Guid orderId, Guid orderLogId, Guid? userId)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                if (userId.HasValue)
                {
                    var user = this.GetUser(userId.Value);

                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    if (ownerId != userId && user.IsOrderAdmin == false)
                    {
                        return new List<OrderLogMail>();
                    }
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var orderLogInfo = liteDatabase.GetCollection<OrderLog>("OrderLog").Find(x => x.Id == orderLogId).FirstOrDefault();

                        var dbCollection = liteDatabase.GetCollection<OrderLogMail>("OrderLogMail");

                        var result = dbCollection.Find(x => x.OrderLogId == orderLogId);

                        return result.ToList();
                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetAllOrderLogMails", ex);
                throw;
            }
        }

        /// <summary>
        /// Opens the stored .eml-style file of one sent mail for reading and returns it together
        /// with its file name. It returns null on denied access or an unknown mail id, and only the
        /// order's creator passes the check.
        /// </summary>
        public OrderLogMailStream GetOrderLogMail(Guid orderId, Guid orderLogId, Guid id, Guid? userId)
        {
            try
            {
                var directoryNameOrders = orderId.ToString() + "\\";
                var orderPath = System.IO.Path.Combine(this.RelativeDatabasePathToOrderLog, directoryNameOrders);
                var databasePathToOrderLogStatusFlags = System.IO.Path.Combine(orderPath, DataStore.DatabaseOrderLogName);

                if (userId.HasValue)
                {
                    var ownerId = this.GetOrder(orderId).CreatedBy;

                    if (ownerId != userId)
                    {
                        return null;
                    }
                }

                lock (DatabaseLock)
                {
                    MakeSureDatabaseFolderExists(orderPath);

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(databasePathToOrderLogStatusFlags)))
                    {
                        var dbCollection = liteDatabase.GetCollection<OrderLogMail>("OrderLogMail");

                        // The mail is matched on its own Id within the order's database.
                        var result = dbCollection.Find(x => x.Id == id).FirstOrDefault();

                        if (result != null)
                        {
                            // The stream stays open after the database and lock are released; the
                            // caller owns it and must dispose it. A missing file makes the
                            // FileStream constructor throw, and the exception is logged and
                            // rethrown.
                            var fileStream = new FileStream(result.PathToEmailFile, FileMode.Open, FileAccess.Read);

                            var returnValue = new OrderLogMailStream()
                            {
                                Stream = fileStream,
                                FileName = Path.GetFileName(result.PathToEmailFile)
                            };

                            return returnValue;
                        }

                        return null;

                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl.GetOrderLogMail", ex);
                throw;
            }
        }

        /// <summary>
        /// Sums the daily statistics into per-month totals of real and test mails, newest month
        /// first.
        /// </summary>
        public MonthlyStats GetMonthlyStats()
        {
            try
            {
                lock (DatabaseLock)
                {
                    // Ensure Folder exists
                    MakeSureDatabaseFolderExists();

                    using (var liteDatabase = new LiteDatabase(GetLiteDbConnectionString(DataStore.DatabaseStatsName)))
                    {
                        var statisticsForMonths = new List<MonthStatistic>();

                        // Only consider last six months
                        var start = DateTime.Now;

                        int currentMonth = start.Month;
                        int currentYear = start.Year;

                        // Steps back six months from the current month and wraps into the previous
                        // year when needed. For example, starting at month 3 of year Y gives 2, 1,
                        // 0→12 of Y-1, 11, 10, 9, so the lower bound is month 9 of Y-1. The
                        // current month is included as well, so up to seven months can appear.
                        for (int i = 1; i <= 6; i++)
                        {
                            currentMonth--;

                            if (currentMonth < 1)
                            {
                                currentMonth = currentMonth + 12;
                                currentYear--;
                            }
                        }
                        var entriesDb = liteDatabase.GetCollection<SendStatistic>("SendStatistic");
                        // Year times 100 plus month turns a year and month into one comparable
                        // number. For example, month 9 of year Y becomes Y*100+9, which sorts
                        // above every month of earlier years because a month never reaches 100.
                        var entries = entriesDb.Find(x => x.DateTime.Year * 100 + x.DateTime.Month >= currentYear * 100 + currentMonth);

                        foreach (var entry in entries)
                        {
                            // Groups entries by calendar month. A month with no stored entries
                            // does not appear in the result at all.
                            var statisticOfMonth = statisticsForMonths.FirstOrDefault(x => x.Year == entry.DateTime.Year && x.Month == entry.DateTime.Month);
                            if (statisticOfMonth == null)
                            {
                                statisticOfMonth = new MonthStatistic();
                                statisticOfMonth.Year = entry.DateTime.Year;
                                statisticOfMonth.Month = entry.DateTime.Month;
                                statisticsForMonths.Add(statisticOfMonth);
                            }

                            // Test-mode counts go only into SentTestMails and real sends only into
                            // SentMails.
                            if (entry.TestMode)
                            {
                                statisticOfMonth.SentTestMails = statisticOfMonth.SentTestMails + entry.CountOfSentMails;
                            }
                            else
                            {
                                statisticOfMonth.SentMails = statisticOfMonth.SentMails + entry.CountOfSentMails;
                            }

                        }

                        var monthlyStats = new MonthlyStats()
                        {
                            MonthStatistics = statisticsForMonths.OrderByDescending(x => x.Year).ThenByDescending(x => x.Month).ToList()
                        };

                        return monthlyStats;
                    }
                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Configuration.", ex);
            }
        }

        #endregion

        #region Templates

        /// <summary>
        /// Case-sensitive match on FileName. When nothing is stored yet, it returns a new, unsaved
        /// Template for that path stamped with the current time, so callers must pass it to
        /// StoreTemplate to keep it.
        /// </summary>
        public Template GetTemplate(string filepath)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<Template>("Templates");
                var result = dbCollection.Find(x => x.FileName == filepath).FirstOrDefault();
                if (result == null)
                {
                    result = new Template()
                    {
                        FileName = filepath,
                        CreatedAt = DateTime.Now
                    };
                }

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        /// <summary>
        /// Inserts the template or replaces the stored one with the same Id.
        /// </summary>
        public void StoreTemplate(Template dsTemplate)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<Template>("Templates");
                dbCollection.Upsert(dsTemplate);
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while storing Template.", ex);
            }
        }

        /// <summary>
        /// Renames a template file in every order that uses it, first as the template and then as
        /// the master template. The comparison ignores case, and each changed order is upserted, so
        /// an order that matches both ways is written twice.
        /// </summary>
        public void UpdateTemplateInOrders(string orgTemplateFileName, string newTemplateFileName)
        {
            try
            {
                var dbColOrders = _liteDatabase.GetCollection<Order>("Orders");

                foreach (var order in dbColOrders.Find(x => x.Template.ToLowerInvariant() == orgTemplateFileName.ToLowerInvariant()))
                {
                    order.Template = newTemplateFileName;
                    dbColOrders.Upsert(order);
                }

                foreach (var order in dbColOrders.Find(x => x.MasterTemplate != null && x.MasterTemplate.ToLowerInvariant() == orgTemplateFileName.ToLowerInvariant()))
                {
                    order.MasterTemplate = newTemplateFileName;
                    dbColOrders.Upsert(order);
                }


            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw new DataStoreException("Unknown exception within DataStoreImpl while renaming Templates in existing Orders.", ex);
            }
        }

        /// <summary>
        /// Removes every template whose FileName matches the given name, ignoring case, so more
        /// than one entry can be deleted.
        /// </summary>
        public void DeleteTemplate(string fileName)
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<Template>("Templates");
                var result = dbCollection.Find(x => x.FileName.ToLowerInvariant() == fileName.ToLowerInvariant());

                foreach (var template in result)
                {
                    dbCollection.Delete(template.Id);
                }
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Applies schema migrations to the main database one step per pass, and repeats until a
        /// pass finds nothing to do. New steps would follow the same pattern as the version 0 step.
        /// </summary>
        public void Migrate()
        {
            bool anyWorkDone = true;

            try
            {
                while (anyWorkDone)
                {

                    anyWorkDone = false;

                    // The Schema collection is read again on each pass, so a record written by the
                    // previous step is seen by the next check.
                    var schemaDatabase = _liteDatabase.GetCollection<SchemaVersion>("Schema");

                    var allVersions = schemaDatabase.FindAll().ToList();
                    // An empty Schema collection means the database has never been migrated; the
                    // initial migration runs and the loop goes round again.
                    if (allVersions.Count() == 0)
                    {
                        anyWorkDone = true;

                        var migration = new Migrate_0001_Initialize(this, _liteDatabase);
                        migration.Up();

                        this._logging.Log(LogSeverity.Information, $"Database Schema Migration: migrated to version 0000 (initialized schema migrations).");


                    }
                    else
                    {


                        // Only the first Schema document is consulted. Version 0 leads to the
                        // send-config migration, after which the version is raised to 1.
                        var versionEntity = allVersions.First();

                        if (versionEntity.VersionNo == 0)
                        {
                            anyWorkDone = true;

                            var migration = new Migrate_0002_Migrate_to_Sendconfigs(this, _liteDatabase);
                            migration.Up();

                            versionEntity.VersionNo = 1;

                            this._logging.Log(LogSeverity.Information, $"Database Schema Migration: migrated to version 0001 (initialized send configs).");


                        }

                        // The version is written back only after a step has run, so a pass that
                        // finds nothing to do leaves the document unchanged and ends the loop.
                        if (anyWorkDone)
                        {
                            schemaDatabase.Upsert(versionEntity);
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }




        /// <summary>
        /// Returns every stored send configuration sorted by Name; no entries are filtered out.
        /// </summary>
        public List<SendConfig> GetActiveSendConfigs()
        {
            try
            {
                var dbCollection = _liteDatabase.GetCollection<SendConfig>("SendConfig");
                var result = dbCollection.FindAll().OrderBy(x => x.Name).ToList();

                return result;
            }
            catch (Exception ex)
            {
                _logging.Log(LogSeverity.Error, "Unknown exception within DataStoreImpl", ex);
                throw;
            }
        }
    }
}
