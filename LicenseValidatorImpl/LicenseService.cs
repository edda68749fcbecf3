/*
 * Refreshes the locally stored licence key with one blocking request to the licence server. The
 * stored key is posted as the request body; if the data store throws DataStoreException, an empty
 * string is posted instead. A successful, non-empty answer that differs from that key replaces it
 * in the data store. A rejected status, a failed request or a failed store is logged and reported
 * as false, so true means only that a new key was written.
 */
using System;
using System.Configuration;
using System.Net.Http;
using talriVel.ImapDropBox.Shared;

namespace LicenseValidatorImpl
{
    /// <summary>
    /// Asks the licence server (AppSettings LicenseUpdateUrl) for the current key of the stored
    /// licence and stores it as the setting "License" when it differs from the stored one.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private IDataStore _dataStore;
        private ILoggingService _loggingService;
        private HttpClient _httpClient;

        public LicenseService(IDataStore dataStore, ILoggingService loggingService, HttpClient httpClient)
        {
            _dataStore = dataStore;
            _loggingService = loggingService;
            _httpClient = httpClient;
        }

        public bool CheckAndUpdateLicense()
        {
            string license;
            try
            {
                license = _dataStore.RetrieveSetting(GlobalConstants.LicenseSettingKey);
            }
            catch (DataStoreException)
            {
                // An unreadable stored key does not stop the request, and since an empty string
                // equals no non-empty answer, any key the server returns then counts as new.
                license = string.Empty;
            }

            try
            {
                // .Result blocks the calling thread until the POST completes; a failure surfaces
                // as an AggregateException, which the general catch below logs.
                var response = _httpClient.PostAsync(ConfigurationManager.AppSettings["LicenseUpdateUrl"], new StringContent(license)).Result;
                // The body is read before the status check so that a rejection's text can go into
                // the warning.
                var newLicense = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                {
                    _loggingService.Log(LogSeverity.Warning, $"Lizenzserver hat die Aktualisierung abgelehnt: {(int)response.StatusCode} {newLicense}");
                    return false;
                }
                // An empty answer or the unchanged key writes nothing, so the caller only gets
                // true after a real change.
                if (string.IsNullOrEmpty(newLicense) || newLicense == license)
                {
                    return false;
                }
                _dataStore.StoreSetting(GlobalConstants.LicenseSettingKey, newLicense);
                _loggingService.Log(LogSeverity.Information, "Neuer Lizenzschlüssel vom Lizenzserver gespeichert.");
                return true;
            }
            catch (Exception e)
            {
                // A failing StoreSetting also ends here and is logged with this same message.
                _loggingService.Log(LogSeverity.Error, "Lizenzserver nicht erreichbar.", e);
                return false;
            }
        }
    }
}
