/*
 * Stores the configuration as indented JSON in config.json, in a folder under the per-user local
 * application data folder. It also reads that file back, writes a sample configuration, and can
 * replace the file's sync entries with ones served by a web service. Every read and write gets its
 * path from GetConfigPath, which creates the folder first, so a missing directory never causes a
 * failure. LoadConfig throws when the file is absent, so WriteConfig or CreateSampleConfig has to
 * run before it. FetchVertecSyncConfig loads the file, swaps in only SyncConfigs and writes it
 * back, and logs any failure instead of throwing.
 */
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
namespace talriVel.VertecOfficeConnector.ExchangeSync.Config
{
    /// <summary>
    /// Manager to store and load the configuration
    /// </summary>
    class ConfigManager
    {
        #region member variables
        /// <summary>
        /// configuration file name
        /// </summary>
        const string ConfigurationFileName = "config.json";
        #endregion member variables

        #region public methods
        /// <summary>
        /// saves the configuration
        /// </summary>
        /// <param name="configuration">Configuration instance</param>
        /// <returns>configuration file path</returns>
        internal string WriteConfig(Configuration configuration)
        {
            var configPath = GetConfigPath();

            // File.CreateText creates the file or truncates an existing one, so the previous
            // configuration is fully replaced by this instance, not merged with it.
            using (StreamWriter file = File.CreateText(configPath))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Formatting = Newtonsoft.Json.Formatting.Indented;
                serializer.Serialize(file, configuration);
            }

            return configPath;
        }
        
        /// <summary>
        /// loads the configuration
        /// </summary>
        /// <returns>Configuration instance</returns>
        /// <exception cref="Exception">if config file does not exist</exception>
        internal Configuration LoadConfig()
        {
            var configPath = GetConfigPath();

            if (File.Exists(configPath))
            {
                using (StreamReader file = File.OpenText(configPath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Formatting = Newtonsoft.Json.Formatting.Indented;
                    JsonTextReader reader = new JsonTextReader(file);
                    // Newtonsoft keeps the initialised defaults for fields the JSON omits, so
                    // SyncFromVertec and SyncConfigs get fresh instances. SyncOptions has no
                    // initialiser and stays null, which the check below handles.
                    var configuration = serializer.Deserialize<Configuration>(reader);

                    // Ensure SyncOptions is initialized if it's null (for backward compatibility)
                    if (configuration.SyncOptions == null)
                    {
                        configuration.SyncOptions = new SyncOptions();
                    }

                    return configuration;
                }

            }
            else
            {
                // Only a missing file raises this; FetchVertecSyncConfig calls LoadConfig inside
                // its try, so there this ends as a logged error.
                throw new Exception(String.Format("Configuration file does not exist at '{0}'.", configPath));
            }

        }

        /// <summary>
        /// creates a sample configuration
        /// </summary>
        /// <returns>configuration file path</returns>
        internal string CreateSampleConfig()
        {
            // A new Configuration starts with an empty SyncConfigs list and an inactive
            // SyncFromVertec with empty URLs. SyncOptions is not set here, so it is written as
            // null and filled in by LoadConfig on read.
            var sampleConfig = new Configuration();

            var sampleVertecSettings = new VertecCredentials
            {
                Username = "jdoe",
                RetrieveCredentialsFromCredentialManager = true,
                VertecOfficeConnectorUrl = "http://localhost:9001"
            };

            var sampleExchangeSettings = new ExchangeCredentials
            {
                Username = "jdo",
                RetrieveCredentialsFromCredentialManager = true,
                ExchangeEwsApiUrl = "https://exchange.meinefirma.intern/ews/Exchange.asmx"
            };

            var sampleConfigEntries = new List<SyncConfig>();

            var sampleConfigEntry = new SyncConfig
            {
                SyncType = SyncType.Calendar,
                SmtpMailTargetExchangePostbox = "jdoe@company.example",
                SourceVertecFolderBoldId = 5654373
            };
            sampleConfigEntries.Add(sampleConfigEntry);

            // ExchangeFieldTypeId holds the enum's integer value;
            // GetAdditionalExpressionNumberByOutlookFieldId compares against that integer and
            // returns the index of the last match, here 0.
            var sampleAdditionalExpression = new AdditionalExpression()
            {
                OclExpression = "'Sync-Date: ' + date.asString",
                ExchangeFieldTypeId = ((int)OutlookField.Body),
                Remarks = "Sync-Date in den Body"
            };
            // SyncConfig initialises AdditionalExpressions to an empty list, so Add works
            // directly, and the entry is already in sampleConfigEntries, so this expression is
            // written too.
            sampleConfigEntry.AdditionalExpressions.Add(sampleAdditionalExpression);

            sampleConfig.ExchangeCredentials = sampleExchangeSettings;
            sampleConfig.VertecCredentials = sampleVertecSettings;
            sampleConfig.SyncConfigs = sampleConfigEntries;

            // The sample goes to the same config.json as WriteConfig, so running this overwrites
            // any existing configuration.
            return WriteConfig(sampleConfig);
        }

        /// <summary>
        /// gets the configuration file path
        /// </summary>
        /// <returns>configuration file path (Environment.SpecialFolder.LocalApplicationData, \talriVel\VertecOfficeConnector-ExchangeSync)</returns>
        private string GetConfigPath()
        {
            // Each Windows user gets their own folder under local application data; the subfolder
            // path uses backslash separators.
            var programDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"talriVel\VertecOfficeConnector-ExchangeSync\");

            // create directories if not existing
            if (!Directory.Exists(programDirectory))
            {
                Directory.CreateDirectory(programDirectory);
            }

            // From here the variable holds the full file path, not the folder.
            programDirectory = Path.Combine(programDirectory, ConfigurationFileName);
            return programDirectory;
        }

        /// <summary>
        /// Fetches sync configuration from Vertec if configured
        /// </summary>
        public void FetchVertecSyncConfig()
        {
            try
            {
                var config = LoadConfig();
                
                // Nothing is fetched or written unless the feature is active and WebServiceUrl is
                // set; RestApiUrl is not read here.
                if (!config.SyncFromVertec.Active || String.IsNullOrEmpty(config.SyncFromVertec.WebServiceUrl))
                {
                    return;
                }

                var request = new HttpRequestMessage(HttpMethod.Get, config.SyncFromVertec.WebServiceUrl);
                // The password from VertecCredentials is sent as the bearer token.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", config.VertecCredentials.Password);
                
                var jsonResponse = String.Empty;
                // Blocking on the async calls keeps this method synchronous; the request goes
                // through the shared static client.
                using (var response = httpClient.SendAsync(request).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var loggingService = new Logging.LoggingService();
                        loggingService.Log(Logging.LogSeverity.Error, $"Failed to fetch Vertec sync configuration. Response Code: {response.StatusCode}");
                        return;
                    }
                    
                    jsonResponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                
                if (String.IsNullOrEmpty(jsonResponse))
                {
                    var loggingService = new Logging.LoggingService();
                    loggingService.Log(Logging.LogSeverity.Warning, "Received empty response while fetching Vertec sync configuration.");
                    return;
                }
                
                var serializer = new JsonSerializer();
                // Only SyncConfigs is taken from the parsed response. If the body has no
                // SyncConfigs field, the initialiser yields an empty list, and that empty list
                // replaces the local entries.
                var vertecConfig = serializer.Deserialize<Configuration>(new JsonTextReader(new StringReader(jsonResponse)));
                
                // Update the local config with the vertec configuration
                config.SyncConfigs = vertecConfig.SyncConfigs;
                // The whole file is rewritten, but credentials and other settings keep their
                // loaded values.
                WriteConfig(config);
            }
            catch (Exception ex)
            {
                // Any failure, including a parse error, ends here and the method returns normally,
                // so callers cannot tell whether the update took place.
                var loggingService = new Logging.LoggingService();
                loggingService.Log(Logging.LogSeverity.Error, $"Exception occurred while fetching Vertec sync configuration: {ex.Message}");
            }
        }
        #endregion
        /// <summary>
        /// One HttpClient is shared by all instances and reused across calls.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

    }
}
