/*
 * Runs one synchronisation pass over every SyncConfig entry, pushing Vertec contacts, activities
 * or absences into an Exchange Online postbox. For each entry, the items read through
 * OfficeConnectorConnector are matched by Vertec Id against a dictionary fetched through
 * ExchangeOnlineConnector. An item is updated when its stored hash differs from the Vertec item's
 * SHA1 hash or force mode is on, and created when it has no match. Exchange items whose key no
 * longer appears in the Vertec list are deleted. Sync sets _forceMode before calling any helper,
 * and the helpers read it from there. A missing SyncType stops the whole run, while other errors
 * are logged per entry or per item.
 */
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace talriVel.VertecOfficeConnector.ExchangeSync.ExchangeOnlineSync
{
    /// <summary>
    /// Implements the single Sync entry point of ISyncManager; the three helpers below are private
    /// and run only from Sync.
    /// </summary>
    class SyncManager : ISyncManager
    {
        #region private variables
        private LoggingService _loggingService;
        /// <summary>
        /// Holds the whole Configuration, credentials included; the entry being processed is the
        /// loop variable in Sync, not this field.
        /// </summary>
        private Configuration _syncConfig;
        /// <summary>
        /// Set anew on every Sync call and read by all three helpers, which makes them update items
        /// whose hashes match.
        /// </summary>
        private bool _forceMode = false;
        #endregion private variables

        #region constructor
        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="loggingService">instance of logging service</param>
        /// <param name="syncConfig">configuration for connecting to Vertec and MS Exchange</param>
        public SyncManager(LoggingService loggingService, Configuration syncConfig)
        {
            _loggingService = loggingService;
            _syncConfig = syncConfig;
        }
        #endregion constructor

        #region public methods
        /// <summary>
        /// sync Vertec with Exchange
        /// </summary>
        /// <param name="forceMode"></param>
        public void Sync(bool forceMode = false)
        {
            _forceMode = forceMode;
            // Both connectors are built once per Sync call and shared by every entry, so all
            // postboxes use the same connections and settings.
            var exchangeOnlineConnector = new ExchangeOnlineConnector(_loggingService, _syncConfig, _forceMode);
            var officeConnectorConnector = new OfficeConnectorConnector(_loggingService, _syncConfig);

            foreach (var syncConfig in _syncConfig.SyncConfigs)
            {
                // This check sits outside the try, so the exception leaves Sync and skips all
                // remaining entries, while entries before it have already been synced.
                if (!syncConfig.SyncType.HasValue)
                {
                    throw new Exception(String.Format("No SyncType specified for Vertec-Folder-Id '{0}' and postbox '{1}", syncConfig.SourceVertecFolderBoldId, syncConfig.SmtpMailTargetExchangePostbox));
                }

                // Each entry gets its own try, so a failure in one postbox is logged and the loop
                // moves on to the next.
                try
                {
                    switch (syncConfig.SyncType)
                    {
                        case Config.SyncType.Contacts:
                            _loggingService.Log(LogSeverity.Information, String.Format("SYNC START: Syncing Vertec-Folder-Id '{0}' (Contacts) into the contacts from user '{1}'.", syncConfig.SourceVertecFolderBoldId, syncConfig.SmtpMailTargetExchangePostbox));
                            // Wait blocks until the async helper finishes, and any exception it
                            // throws arrives wrapped in an AggregateException, which the catch
                            // below logs in full.
                            SyncContactsFromVertecToExchangeAsync(exchangeOnlineConnector, officeConnectorConnector, syncConfig, true, true, true).Wait();
                            _loggingService.Log(LogSeverity.Information, String.Format("SYNC END  : Syncing Vertec-Folder-Id '{0}' (Contacts) into the contacts from user '{1}'.", syncConfig.SourceVertecFolderBoldId, syncConfig.SmtpMailTargetExchangePostbox));
                            break;
                        case Config.SyncType.Calendar:
                            _loggingService.Log(LogSeverity.Information, String.Format("SYNC START: Syncing Vertec-Folder-Id '{0}' (Activities) into the calendar from user '{1}'.", syncConfig.SourceVertecFolderBoldId, syncConfig.SmtpMailTargetExchangePostbox));
                            // Only the calendar path receives the whole Configuration, which is
                            // passed on to the modify and create calls.
                            SyncCalendarFromVertecToExchangeAsync(exchangeOnlineConnector, officeConnectorConnector, syncConfig, true, true, true, _syncConfig).Wait();
                            _loggingService.Log(LogSeverity.Information, String.Format("SYNC END  : Syncing Vertec-Folder-Id '{0}' (Activities) into the calendar from user '{1}'.", syncConfig.SourceVertecFolderBoldId, syncConfig.SmtpMailTargetExchangePostbox));
                            break;
                        case Config.SyncType.Absences:
                            _loggingService.Log(LogSeverity.Information, String.Format("SYNC START: Syncing Vertec-Folder-Id '{0}' (Absences) into the calendar from user '{1}'.", syncConfig.SourceVertecFolderBoldId, syncConfig.SmtpMailTargetExchangePostbox));
                            SyncAbsencesFromVertecToExchangeAsync(exchangeOnlineConnector, officeConnectorConnector, syncConfig, true, true, true).Wait();
                            _loggingService.Log(LogSeverity.Information, String.Format("SYNC END  : Syncing Vertec-Folder-Id '{0}' (Absences) into the calendar from user '{1}'.", syncConfig.SourceVertecFolderBoldId, syncConfig.SmtpMailTargetExchangePostbox));
                            break;
                        default:
                            // This catches values outside the three named members, for example a
                            // SyncType of 5 in the JSON; it is thrown inside the try, so it is
                            // logged as a warning and the loop continues.
                            throw new Exception(String.Format("Not supported SyncType specified for Vertec-Folder-Id '{0}' and postbox '{1}", syncConfig.SourceVertecFolderBoldId, syncConfig.SmtpMailTargetExchangePostbox));
                    }
                }
                catch (Exception outerException)
                {
                    // The message includes the full exception text, with inner exceptions and
                    // stack trace.
                    _loggingService.Log(LogSeverity.Warning, String.Format("Unknown exception while synchronising postbox '{0}': {1}", syncConfig.SmtpMailTargetExchangePostbox, outerException));
                }
            }
        }

        /// <summary>
        /// Sync always passes true for createItems, modifyItems and deleteItems, so all three
        /// phases run.
        /// </summary>
        private async Task<SyncResult> SyncCalendarFromVertecToExchangeAsync(ExchangeOnlineConnector exchangeOnlineConnector, OfficeConnectorConnector officeConnectorConnector, SyncConfig syncConfig, bool createItems, bool modifyItems, bool deleteItems, Configuration configuration)
        {
            var syncResult = new SyncResult();

            // load vertec activities
            var vertecActivities = officeConnectorConnector.FetchActivitiesFromVertec(syncConfig, syncConfig.DoNotSyncPast);
            // The result is keyed by Vertec activity Id; the null last argument fetches the whole
            // folder, while the lookup further down passes one Id. DoNotSyncPast filters both the
            // Vertec list and this fetch.
            var exchangeAppointments = await exchangeOnlineConnector.FetchAppointmentsFromExchangeAsync(syncConfig, syncConfig.SyncType, syncConfig.DoNotSyncPast, null);

            foreach (var vtcActivity in vertecActivities)
            {
                try
                {
                    // Content is loaded per activity here, not in the list fetch, and the finally
                    // block clears it after each item, so only one item's content is held at a
                    // time.
                    officeConnectorConnector.FetchActivityContentFromVertec(vtcActivity, syncConfig);

                    if (exchangeAppointments.ContainsKey(vtcActivity.Id))
                    {
                        // An appointment whose stored hash equals the activity's SHA1 hash is
                        // skipped unless force mode is on; ItemsChanged only rises when the modify
                        // call returns true.
                        if (modifyItems && ((exchangeAppointments[vtcActivity.Id].Hash != vtcActivity.GetSHA1Hash()) | _forceMode))
                        {
                            // update item
                            if (await exchangeOnlineConnector.ModifyAppointmentInExchangeAsync(exchangeAppointments[vtcActivity.Id], vtcActivity, syncConfig, configuration))
                                syncResult.ItemsChanged++;
                        }
                    }
                    else if (createItems)
                    {
                        // With DoNotSyncPast, the first fetch can omit an appointment that this
                        // activity already has, so it is looked up again by Id with the past
                        // filter off before anything is created.
                        if ((syncConfig.DoNotSyncPast))
                        {
                            // fetch all appointments for this activity without past appointments
                            // normally only one appointment should get fetched
                            var existingAppointments = await exchangeOnlineConnector.FetchAppointmentsFromExchangeAsync(syncConfig, syncConfig.SyncType, false, vtcActivity.Id);
                            // If a match is found, the first one is modified without a hash
                            // comparison, and the activity is never created here, even when
                            // modifyItems is false.
                            if (existingAppointments.Count() > 0) {
                                // there's already one ore more appointments for the activity and the date is in the future
                                // so we'd modify it instead of creating a new one
                                if (modifyItems)
                                {                                    
                                    if (await exchangeOnlineConnector.ModifyAppointmentInExchangeAsync(existingAppointments.Values.First(), vtcActivity, syncConfig, _syncConfig)) {
                                        syncResult.ItemsChanged += 1; 
                                    };
                                }
                                // continue skips creation for this activity; the finally block
                                // still clears its content.
                                continue;
                            }
                        }
                        await exchangeOnlineConnector.CreateAppointmentInExchange(vtcActivity, syncConfig, _syncConfig);
                        // The create call returns no flag, so every call that does not throw
                        // counts as created.
                        syncResult.ItemsCreated++;
                    }
                }
                catch (Exception exchangeException)
                {
                    // Clearing content before LogObject keeps the binary data out of the log
                    // entry.
                    vtcActivity.Content = null; // don't log binary content
                    _loggingService.LogObject(LogSeverity.Error, String.Format("Exception while creating/updating appointment in Exchange Online. Exception: {0}", exchangeException), vtcActivity);
                }
                finally
                {
                    // free memory
                    vtcActivity.Content = null;
                }
            }

            // delete all exchange appointments, which are not in the list of vertec activities anymore
            if (deleteItems)
            {
                // Deletion only looks at the first fetch, so with DoNotSyncPast, appointments left
                // out by that filter are never deleted. An exception here is not caught per item
                // and ends the whole method.
                foreach (var exchangeAppointment in exchangeAppointments)
                {
                    // The Id list is rebuilt for every appointment; 100 activities and 200
                    // appointments mean up to 20,000 comparisons.
                    if (!vertecActivities.Select(x => x.Id).Contains(exchangeAppointment.Key))
                    {
                        await exchangeOnlineConnector.DeleteAppointmentAsync(syncConfig, exchangeAppointment);
                        syncResult.ItemsDeleted++;
                    }
                }
            }

            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: processed {0} vertec activities.", vertecActivities.Count));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: processed {0} exchange appointments.", exchangeAppointments.Count));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: created   {0} exchange appointments.", syncResult.ItemsCreated));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: updated   {0} exchange appointments.", syncResult.ItemsChanged));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: deleted   {0} exchange appointments.", syncResult.ItemsDeleted));
            _loggingService.Log(LogSeverity.Information, "Syncing finished.");

            return syncResult;
        }

        /// <summary>
        /// Same match, update and delete flow as the calendar sync, but it needs no separate
        /// content fetch.
        /// </summary>
        private async Task<SyncResult> SyncAbsencesFromVertecToExchangeAsync(ExchangeOnlineConnector exchangeOnlineConnector, OfficeConnectorConnector officeConnectorConnector, SyncConfig syncConfig, bool createItems, bool modifyItems, bool deleteItems)
        {
            var syncResult = new SyncResult();

            // load vertec absences
            var vertecAbsences = officeConnectorConnector.FetchAbsencesFromVertec(syncConfig);
            // Same Id-keyed fetch as for the calendar, filtered by DoNotSyncPast and covering the
            // whole folder.
            var exchangeAppointments = await exchangeOnlineConnector.FetchAppointmentsFromExchangeAsync(syncConfig, syncConfig.SyncType, syncConfig.DoNotSyncPast, null);

            foreach (var vtcAbsence in vertecAbsences)
            {
                try
                {
                    if (exchangeAppointments.ContainsKey(vtcAbsence.Id))
                    {
                        // The absence modify call also receives _forceMode, in addition to its use
                        // in this condition.
                        if (modifyItems && ((exchangeAppointments[vtcAbsence.Id].Hash != vtcAbsence.GetSHA1Hash()) || _forceMode))
                        {
                            // update item
                            if (await exchangeOnlineConnector.ModifyAbsenceAppointmentInExchangeAsync(exchangeAppointments[vtcAbsence.Id], vtcAbsence, syncConfig, _forceMode))
                                syncResult.ItemsChanged++;
                        }
                    }
                    else if (createItems)
                    {
                        // With DoNotSyncPast Vertec still returns an absence that began before today,
                        // which the first fetch left out, so it is looked up again on its own with the
                        // past filter off before a new one is created.
                        if (syncConfig.DoNotSyncPast)
                        {
                            var existingAppointments = await exchangeOnlineConnector.FetchAppointmentsFromExchangeAsync(syncConfig, syncConfig.SyncType, false, vtcAbsence.Id);
                            if (existingAppointments.Count() > 0)
                            {
                                var existingAppointment = existingAppointments.Values.First();
                                // Unlike the calendar path, the found appointment is compared by
                                // hash first, so an unchanged absence is left alone but still not
                                // created.
                                if (modifyItems && ((existingAppointment.Hash != vtcAbsence.GetSHA1Hash()) || _forceMode)
                                    && await exchangeOnlineConnector.ModifyAbsenceAppointmentInExchangeAsync(existingAppointment, vtcAbsence, syncConfig, _forceMode))
                                    syncResult.ItemsChanged++;
                                continue;
                            }
                        }
                        // create new item
                        await exchangeOnlineConnector.CreateAbsenceInExchangeAsync(vtcAbsence, syncConfig);
                        // Counted as created whenever the create call does not throw.
                        syncResult.ItemsCreated++;
                    }
                }
                catch (Exception exchangeException)
                {
                    // Absences have no separately loaded content, so nothing is cleared before
                    // logging.
                    _loggingService.LogObject(LogSeverity.Error, String.Format("Exception while creating/updating appointment in Exchange Online. Exception: {0}", exchangeException), vtcAbsence);
                }
            }

            // delete all exchange appointments, which are not in the list of vertec absences anymore
            if (deleteItems)
            {
                foreach (var exchangeAppointment in exchangeAppointments)
                {
                    if (!vertecAbsences.Select(x => x.Id).Contains(exchangeAppointment.Key))
                    {
                        // As with the calendar, a failed delete is not caught here and leaves the
                        // method, skipping the remaining deletions and the result log.
                        await exchangeOnlineConnector.DeleteAppointmentAsync(syncConfig, exchangeAppointment);
                        syncResult.ItemsDeleted++;
                    }
                }
            }

            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: processed {0} vertec activities.", vertecAbsences.Count));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: processed {0} exchange appointments.", exchangeAppointments.Count));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: created   {0} exchange appointments.", syncResult.ItemsCreated));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: updated   {0} exchange appointments.", syncResult.ItemsChanged));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: deleted   {0} exchange appointments.", syncResult.ItemsDeleted));
            _loggingService.Log(LogSeverity.Information, "Syncing finished.");

            return syncResult;
        }

        private async Task<SyncResult> SyncContactsFromVertecToExchangeAsync(ExchangeOnlineConnector exchangeOnlineConnector, OfficeConnectorConnector officeConnectorConnector, SyncConfig syncConfig, bool createItems, bool modifyItems, bool deleteItems)
        {
            var syncResult = new SyncResult();

            // load vertec contacts
            var vertecContacts = officeConnectorConnector.FetchContactsFromVertec(syncConfig, syncConfig.DoNotSyncPast);
            // The Exchange contacts are fetched without a past filter; DoNotSyncPast is only
            // passed to the Vertec fetch.
            var exchangeContacts = await exchangeOnlineConnector.FetchContactsFromExchangeAsync(syncConfig);

            foreach (var vtcContact in vertecContacts)
            {
                try
                {
                    if (exchangeContacts.ContainsKey(vtcContact.Id))
                    {
                        // Same rule as the other types: a differing hash or force mode triggers
                        // the update, and force mode is also passed on to the modify call.
                        if (modifyItems && ((exchangeContacts[vtcContact.Id].Hash != vtcContact.GetSHA1Hash()) || _forceMode))
                        {
                            // update item
                            if (await exchangeOnlineConnector.ModifyContactInExchangeAsync(exchangeContacts[vtcContact.Id], vtcContact, syncConfig, _forceMode))
                                syncResult.ItemsChanged++;
                        }
                    }
                    else if (createItems)
                    {
                        // create new item
                        await exchangeOnlineConnector.CreateContactInExchangeAsync(vtcContact, syncConfig);
                        // Contacts get no second lookup: an Id missing from the dictionary is
                        // always created.
                        syncResult.ItemsCreated++;
                    }
                }
                catch (Exception exchangeException)
                {
                    _loggingService.LogObject(LogSeverity.Error, String.Format("Exception while creating/updating contact in Exchange Online. Exception: {0}", exchangeException), vtcContact);
                }
            }

            // delete all exchange contacts, which are not in the list of vertec contacts anymore
            if (deleteItems)
            {
                foreach (var exchangeContact in exchangeContacts)
                {
                    // Unlike calendar and absence deletion, each contact deletion has its own try,
                    // so one failed delete does not stop the others.
                    try
                    {
                        if (!vertecContacts.Select(x => x.Id).Contains(exchangeContact.Key))
                        {
                            await exchangeOnlineConnector.DeleteContactAsync(syncConfig, exchangeContact);
                            syncResult.ItemsDeleted++;
                        }
                    }
                    catch (Exception exchangeException)
                    {
                        _loggingService.LogObject(LogSeverity.Error, String.Format("Exception while deleting contact in Exchange Online. Exception: {0}", exchangeException), exchangeContact);
                    }
                }
            }

            // These totals are logged per entry, and the returned SyncResult is not read by Sync.
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: processed {0} vertec contacts.", vertecContacts.Count));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: processed {0} exchange contacts.", exchangeContacts.Count));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: created   {0} exchange contacts.", syncResult.ItemsCreated));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: updated   {0} exchange contacts.", syncResult.ItemsChanged));
            _loggingService.Log(LogSeverity.Information, String.Format("Sync result: deleted   {0} exchange contacts.", syncResult.ItemsDeleted));
            _loggingService.Log(LogSeverity.Information, "Syncing finished.");

            return syncResult;
        }
        #endregion public methods
    }
}
