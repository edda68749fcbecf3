/*
 * Limits licence refreshes with the in-memory _lastUpdate stamp, sends the stored licence text (or
 * an empty body when none is stored) to the licence server, and writes the reply back through the
 * data store only when the reply is non-empty and differs from the stored licence.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Net.Http;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    /// <summary>
    /// Fetches the current licence for the stored one from the licence server, at most every
    /// UpdateLicenseIntervalInHours, and stores it when it differs.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private IDataStore _dataStore;
        private ILoggingService _loggingService;
        /// <summary>
        /// MinValue lets the first call after construction pass the interval check, and because the
        /// stamp lives only in this instance, every new instance checks at once.
        /// </summary>
        private DateTime _lastUpdate = DateTime.MinValue;

        public LicenseService(IDataStore dataStore, ILoggingService loggingService)
        {
            _dataStore = dataStore;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Returns true only when a new licence was fetched and stored.
        /// </summary>
        public bool CheckAndUpdateLicense()
        {
            if (DateTime.UtcNow < _lastUpdate.AddHours(Constants.UpdateLicenseIntervalInHours))
            {
                return false;
            }
            // The stamp is set before the request, so a refused or failing request still waits a
            // full interval: with an interval of 24 hours, a failure at 10:00 allows the next try
            // at 10:00 the next day.
            _lastUpdate = DateTime.UtcNow;

            // With no stored config, a new one is used, so a fetched licence is stored in a fresh
            // config object.
            var licenseConfig = _dataStore.GetLicenseConfig() ?? new LicenseConfig();
            using (var httpClient = new HttpClient())
            {
                // .Result blocks until the server answers, and a failed request reaches the caller
                // as an AggregateException.
                var response = httpClient.PostAsync(Constants.CloudPanelLicenseUpdateUrl, new StringContent(licenseConfig.License ?? string.Empty)).Result;
                if (!response.IsSuccessStatusCode)
                {
                    _loggingService.Log(LogSeverity.Warning, $"License: the licence server refused the update ({(int)response.StatusCode}).");
                    return false;
                }

                var license = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrEmpty(license) || license == licenseConfig.License)
                {
                    return false;
                }

                licenseConfig.License = license;
                _dataStore.StoreLicenseConfig(licenseConfig);
                _loggingService.Log(LogSeverity.Information, "License: a new licence was stored.");
                return true;
            }
        }
    }
}
