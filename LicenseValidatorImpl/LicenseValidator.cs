/*
 * Checks the stored license key and returns a LicenseInfoMessage with the outcome, logging every
 * rejection reason as an error. The key is read from the data store and validated. It is then
 * checked in a fixed order: product, expiry, licensed version, and finally the active user count
 * fetched through the postman. The first failed check returns at once with a single message. An
 * exception from any step other than the user-count call is caught and reported as an invalid key.
 */
using System;
using talriVel.ImapDropBox.Shared;
using talriVel.License.LicenseValidator;
using talriVel.License.LicenseShared;

namespace LicenseValidatorImpl
{
    public class LicenseValidator : ILicenseValidator
    {
        private IDataStore _dataStore;
        private ILoggingService _loggingService;
        private IImapPostman _postman;

        public LicenseValidator(IDataStore dataStore, ILoggingService loggingService, IImapPostman postman)
        {
            _dataStore = dataStore;
            _loggingService = loggingService;
            _postman = postman;
        }
        /// <summary>
        /// Builds a new message on each call. LicenseIsValid becomes true only on the path where
        /// every check passes, and each failing path adds exactly one text.
        /// </summary>
        public LicenseInfoMessage LicenseIsValid()
        {
            LicenseInfoMessage lim = new LicenseInfoMessage();
            // Set to false up front so that every early return below reports an invalid license
            // without setting the flag again.
            lim.LicenseIsValid = false;
            string licenseString;
            LicenseValidationResult licenseValidationResult;
            ApplicationBasedData abd;
            long currentVertecUserCount;
            try
            {
                licenseString = _dataStore.RetrieveSetting("License");
                licenseValidationResult = Validator.Validate(licenseString, true);
                if (licenseValidationResult.IsValid)
                {
                    if (licenseValidationResult.LicenseInfo.ProductId != Product.Imap_2_Dropbox)
                    {
                        string msg = "Lizenzschlüssel ist für ein anderes Produkt.";
                        lim.Messages.Add(msg);
                        _loggingService.Log(LogSeverity.Error, msg);
                        lim.LicenseIsValid = false;
                        return lim;
                    }
                    else if (licenseValidationResult.LicenseInfo.ValidUntil < DateTime.UtcNow)
                    {
                        string msg = "Lizenzschlüssel ist abgelaufen.";
                        lim.Messages.Add(msg);
                        _loggingService.Log(LogSeverity.Error, msg);
                        return lim;
                    }
                    else
                    {
                        abd = ApplicationBasedData.GetApplicationBasedData(licenseValidationResult.LicenseInfo.ApplicationBasedData);
                        // This is an ordinal string comparison, so the constant must sort after
                        // the licensed version to reject it. For example, "2025-3" differs from
                        // the constant first at '5' versus '6' and is rejected, while "2026-1"
                        // compares equal and passes.
                        if (string.CompareOrdinal("2026-1", abd.LicensedVersion) > 0)
                        {
                            string msg = "Lizenzschlüssel ist für eine ältere Produktversion.";
                            lim.Messages.Add(msg);
                            _loggingService.Log(LogSeverity.Error, "Lizenzschlüssel ist für eine ältere Produktversion.");
                            return lim;
                        }
                        // This call has its own catch so that a failed user lookup returns a hint
                        // about the credentials rather than the generic invalid-key text.
                        try
                        {
                            currentVertecUserCount = _postman.GetActiveVertecUsers();
                        }
                        catch (Exception)
                        {
                            string msg = "Anzahl der lizenzierten User kann nicht von Vertec abgerufen werden: stimmen die Vertec-Zugangsdaten?";
                            lim.Messages.Add(msg);
                            _loggingService.Log(LogSeverity.Error, msg);
                            return lim;
                        }
                        // The licensed number of users is an inclusive limit. With 10 licensed
                        // users, 10 active users pass and 11 are rejected.
                        if (currentVertecUserCount > abd.LicensedUsers)
                        {
                            string msg = "In Vertec sind mehr aktive Benutzer vorhanden, als lizenziert wurden.";
                            lim.Messages.Add(msg);
                            _loggingService.Log(LogSeverity.Error, msg);
                            return lim;
                        }
                        else
                        {
                            lim.LicenseIsValid = true;
                            return lim;
                        }
                    }
                }
                else
                {
                    string msg = "Lizenzschlüssel ist ungültig.";
                    lim.Messages.Add(msg);
                    _loggingService.Log(LogSeverity.Error, msg);
                    return lim;
                }
            }
            catch
            {
                string msg = "Lizenzschlüssel ist ungültig.";
                lim.Messages.Add(msg);
                _loggingService.Log(LogSeverity.Error, msg);
                return lim;
            }
        }
    }
}
