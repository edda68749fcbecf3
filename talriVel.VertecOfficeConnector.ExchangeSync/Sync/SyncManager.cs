using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.EWS;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using talriVel.VertecOfficeConnector.ExchangeSync.Vertec;
using System;
using System.Collections.Generic;
using System.Linq;

namespace talriVel.VertecOfficeConnector.ExchangeSync.Sync
{
    /// <summary>
    /// This class synchronizes Vertec contacts, activities or absences with MS Exchange items.
    /// </summary>
    class SyncManager : ISyncManager
    {
        /// <summary>
        /// Set per Sync call and handed only to the Exchange connector built in that call; the sync
        /// methods read the parameters passed to them, not these fields.
        /// </summary>
        LoggingService _loggingService;
        Configuration _syncConfig;
        bool _forceMode;

        public SyncManager(LoggingService loggingService, Configuration syncConfig)
        {
            this._loggingService = loggingService;
            this._syncConfig = syncConfig;
        }

        /// <summary>
        /// Sync contacts, activities or absences with Exchange server.
        /// </summary>
        public void Sync(bool forceMode = false)
        {
            // Stored before the connector is built at the next line, because the connector
            // receives the flag by value in its constructor.
            this._forceMode = forceMode;

            // One connector pair serves every configured folder and postbox in this run.
            ExchangeOnPremConnector exchangeConnector = new ExchangeOnPremConnector(this._loggingService, this._syncConfig, this._forceMode);
            OfficeConnectorConnector officeConnectorConnector = new OfficeConnectorConnector(this._loggingService, this._syncConfig);

            foreach (SyncConfig item in this._syncConfig.SyncConfigs)
            {
                // A missing SyncType stops the whole run, because this throw sits outside the try
                // below; an unsupported value is thrown inside it and only logged as a warning.
                if (item.SyncType == null)
                {
                    throw new Exception(string.Format("No SyncType specified for Vertec-Folder-Id '{0}' and postbox '{1}",
                        item.SourceVertecFolderBoldId, item.SmtpMailTargetExchangePostbox));
                }

                // A failure for one postbox is logged and the loop moves on to the next configured
                // postbox.
                try
                {
                    switch (item.SyncType)
                    {
                        case SyncType.Contacts:
                            _loggingService.Log(LogSeverity.Information, string.Format("SYNC START: Syncing Vertec-Folder-Id '{0}' (Contacts) into the contacts from user '{1}'.",
                                item.SourceVertecFolderBoldId, item.SmtpMailTargetExchangePostbox));
                            // Create, modify and delete are always all enabled from here; the
                            // flags exist so a caller can run a partial sync.
                            this.SyncContactsFromVertecToExchange(exchangeConnector, officeConnectorConnector, item, true, true, true);
                            _loggingService.Log(LogSeverity.Information, string.Format("SYNC END  : Syncing Vertec-Folder-Id '{0}' (Contacts) into the contacts from user '{1}'.",
                                item.SourceVertecFolderBoldId, item.SmtpMailTargetExchangePostbox));
                            break;
                        case SyncType.Calendar:
                            _loggingService.Log(LogSeverity.Information, string.Format("SYNC START: Syncing Vertec-Folder-Id '{0}' (Activities) into the calendar from user '{1}'.",
                                item.SourceVertecFolderBoldId, item.SmtpMailTargetExchangePostbox));
                            this.SyncCalendarFromVertecToExchange(exchangeConnector, officeConnectorConnector, item, true, true, true, this._syncConfig);
                            _loggingService.Log(LogSeverity.Information, string.Format("SYNC END  : Syncing Vertec-Folder-Id '{0}' (Activities) into the calendar from user '{1}'.",
                                item.SourceVertecFolderBoldId, item.SmtpMailTargetExchangePostbox));
                            break;
                        case SyncType.Absences:
                            _loggingService.Log(LogSeverity.Information, string.Format("SYNC START: Syncing Vertec-Folder-Id '{0}' (Absences) into the calendar from user '{1}'.",
                                item.SourceVertecFolderBoldId, item.SmtpMailTargetExchangePostbox));
                            this.SyncAbsencesFromVertecToExchange(exchangeConnector, officeConnectorConnector, item, true, true, true, this._syncConfig);
                            _loggingService.Log(LogSeverity.Information, string.Format("SYNC END  : Syncing Vertec-Folder-Id '{0}' (Absences) into the calendar from user '{1}'.",
                                item.SourceVertecFolderBoldId, item.SmtpMailTargetExchangePostbox));
                            break;
                        default:
                            throw new Exception(string.Format("Not supported SyncType specified for Vertec-Folder-Id '{0}' and postbox '{1}",
                                item.SourceVertecFolderBoldId, item.SmtpMailTargetExchangePostbox));
                    }
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Warning, String.Format("Unknown exception while synchronising postbox '{0}': {1}",
                        item.SmtpMailTargetExchangePostbox, ex));
                }
            }

        }

        /// <summary>
        /// Makes one Exchange contact folder match one Vertec folder: create what is missing,
        /// update what changed, delete what Vertec no longer returns. Items are matched by Vertec
        /// Id.
        /// </summary>
        SyncResult SyncContactsFromVertecToExchange(ExchangeOnPremConnector exchangeConnector, OfficeConnectorConnector officeConnectorConnector,
            SyncConfig syncConfig, bool createItems, bool modifyItems, bool deleteItems)
        {
            SyncResult syncResult = new SyncResult();

            // 1. Retrieve all items from Vertec.
            // hint: Contacts are stored in Vertec as projects. The projects are stored in a folder.
            List<MailConnector.SharedDTOs.Contact> vertecContacts = officeConnectorConnector.FetchContactsFromVertec(syncConfig, syncConfig.DoNotSyncPast);

            // 2. Retrieve all Ids in Exchange which are configured for the given Vertec-Folder-Id.
            ExchangeInfoBlock<Microsoft.Exchange.WebServices.Data.Contact> contactLists = exchangeConnector.FetchContactsFromExchange(syncConfig);
            List<Microsoft.Exchange.WebServices.Data.Contact> exchangeContacts = contactLists.ExchangeItems;
            
            _loggingService.Log(LogSeverity.Information, "Syncing started.");

            // Keyed by Vertec Id, so each Vertec record maps to at most one Exchange contact, and
            // lookups and deletions use this key.
            Dictionary<long, Microsoft.Exchange.WebServices.Data.Contact> exchangeContactItems = exchangeConnector.PrepareExchangeContactItems(exchangeContacts);

            // PART 1 
            // Contacts from Vertec are created in Exchange or, if they already exist there, updated.
            foreach (MailConnector.SharedDTOs.Contact p in vertecContacts)
            {
                // An error on one contact is logged with the contact and does not stop the other
                // contacts or the delete pass.
                try
                {
                    Microsoft.Exchange.WebServices.Data.Item contactItem = null;

                    // Hint: We are searching for the Vertec-Id in the ItemId-List
                    if (exchangeContactItems.ContainsKey(p.Id))
                    {
                        contactItem = exchangeContactItems[p.Id];
                    }

                    if (contactItem != null)
                    {
                        // Contact was found
                        if (modifyItems == true)
                        {
                            // Only a true result counts as a change, so unchanged contacts do not
                            // raise ItemsChanged.
                            if (exchangeConnector.ModifyContactInExchange(contactItem, p, contactLists, syncConfig) == true)
                            {
                                // --> Changes applied.
                                syncResult.ItemsChanged++;
                            }
                        }
                    }
                    else
                    {
                        if (createItems == true)
                        {
                            exchangeConnector.CreateContactInExchange(p, syncConfig);
                            syncResult.ItemsCreated++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this._loggingService.LogObject(LogSeverity.Error, string.Format("Exception while creating/updating contact in Exchange. Exception: {0}", ex), p);
                }
            }

            // PART 2
            // Think it through:
            // 1) All contacts that are deleted in Vertec have to be deleted in exchange. The Vertec-Business-Objects are deleted!
            //    There is no "deleted"-flag set on the object. The HTTP-Endpoint does not return ANY object. We have to
            //    search for Ids in Vertec (the not longer existing Ids in Vertec) in the exchange-objecs and delete them.
            //    If it is deleted twice --> fine. The delete operation is idempotent.
            if (deleteItems == true)
            {
                // Anything not in the Vertec list is deleted. If the Vertec fetch comes back
                // empty, every mapped contact is removed.
                foreach (KeyValuePair<long, Microsoft.Exchange.WebServices.Data.Contact> exchangeItemKeyValue in exchangeContactItems)
                {
                    // Hint: We are searching for the Vertec-Id in the Vertec-List
                    if (vertecContacts.Select(x => x.Id).Contains(exchangeItemKeyValue.Key) == false)
                    {
                        // The exchange item is no longer in Vertec and has to be removed from Exchange.
                        exchangeConnector.DeleteContact(exchangeItemKeyValue.Value);
                        // Delete calls are not wrapped in a try, so an exception here ends this
                        // method and is caught by the per-postbox handler in Sync.
                        syncResult.ItemsDeleted++;
                    }
                }
            }

            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: processed {0} vertec contacts.", vertecContacts.Count));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: processed {0} exchange contacts.", exchangeContacts.Count));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: created   {0} exchange contacts.", syncResult.ItemsCreated));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: updated   {0} exchange contacts.", syncResult.ItemsChanged));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: deleted   {0} exchange contacts.", syncResult.ItemsDeleted));
            _loggingService.Log(LogSeverity.Information, "Syncing finished.");

            return syncResult;
        }

        /// <summary>
        /// Same create, update and delete scheme as contacts, applied to activities and calendar
        /// appointments. DoNotSyncPast narrows both the Vertec fetch and the Exchange fetch.
        /// </summary>
        SyncResult SyncCalendarFromVertecToExchange(ExchangeOnPremConnector exchangeConnector, OfficeConnectorConnector officeConnectorConnector,
            SyncConfig syncConfig, bool createItems, bool modifyItems, bool deleteItems, Configuration configuration)
        {
            SyncResult syncResult = new SyncResult();

            // 1. Retrieve all items from Vertec.
            // hint: The DoNotSyncPast-Parameter can be used to sync less activities to Exchange
            List<MailConnector.SharedDTOs.Activity> activityList = officeConnectorConnector.FetchActivitiesFromVertec(syncConfig, syncConfig.DoNotSyncPast);

            //2. Retrieve all Ids in Exchange which are configured for the given Vertec-Folder-Id.
            ExchangeInfoBlock<Microsoft.Exchange.WebServices.Data.Appointment> exchangeCalendarItems = exchangeConnector.FetchAppointmentsFromExchange(syncConfig, null, syncConfig.DoNotSyncPast);
            List<Microsoft.Exchange.WebServices.Data.Appointment> appointmentList = exchangeCalendarItems.ExchangeItems;

            _loggingService.Log(LogSeverity.Information, "Syncing started.");

            Dictionary<long, Microsoft.Exchange.WebServices.Data.Appointment> exchangeAppointmentItems = exchangeConnector.PrepareExchangeAppointmentItems(appointmentList);

            // PART 1 
            // Activities from Vertec are created in Exchange or, if they already exist there, updated.
            foreach (MailConnector.SharedDTOs.Activity p in activityList)
            {
                try
                {
                    Microsoft.Exchange.WebServices.Data.Item appointmentItem = null;

                    // Hint: We are searching for the Vertec-Id in the ItemId-List
                    if (exchangeAppointmentItems.ContainsKey(p.Id))
                    {
                        appointmentItem = exchangeAppointmentItems[p.Id];
                    }

                    if (appointmentItem != null)
                    {
                        // Appointment was found
                        if (modifyItems == true)
                        {
                            if (exchangeConnector.ModifyAppointmentInExchange(appointmentItem, p, exchangeCalendarItems, syncConfig, configuration) == true)
                            {
                                // --> Changes applied.
                                syncResult.ItemsChanged++;
                            }
                        }
                    }
                    else
                    {
                        if (createItems == true)
                        {
                            // With DoNotSyncPast, the Exchange fetch can leave out an older
                            // appointment that carries the same Vertec Id. A search by Id before
                            // creating stops a duplicate from being made.
                            if (syncConfig.DoNotSyncPast == true)
                            {
                                // It is possible that the same VertecId was imported earlier into the calendar. It might be erased, but there might be a single exchange-object still existing.
                                ExchangeInfoBlock<Microsoft.Exchange.WebServices.Data.Appointment> appointmentListSearch = exchangeConnector.FetchAppointmentFromExchange(p.Id, syncConfig);

                                if (appointmentListSearch.ExchangeItems.Count > 0)
                                {
                                    // Modify the item that already exists.
                                    appointmentItem = appointmentListSearch.ExchangeItems[0];
                                    if (modifyItems == true)
                                    {
                                        if (exchangeConnector.ModifyAppointmentInExchange(appointmentItem, p, exchangeCalendarItems, syncConfig, configuration) == true)
                                        {
                                            // --> Changes applied.
                                            syncResult.ItemsChanged++;
                                        }
                                    }

                                    // Skips creation even when modifyItems is false, so an
                                    // existing match is never duplicated.
                                    continue;
                                }
                            }

                            // Passes the whole configuration from the field here, where the modify
                            // calls use the configuration parameter.
                            exchangeConnector.CreateAppointmentInExchange(p, syncConfig, this._syncConfig);
                            syncResult.ItemsCreated++;
                        }
                    }

                }
                catch (Exception ex)
                {
                    this._loggingService.LogObject(LogSeverity.Error, string.Format("Exception while creating/updating appointment in Exchange. Exception: {0}", ex), p);
                }
            }

            // PART 2 
            // Think it through:
            // 1) All appointments that are deleted in Vertec have to be deleted in exchange. The Vertec-Business-Objects are deleted!
            //    There is no "deleted"-flag set on the object. The HTTP-Endpoint does not return ANY object. We have to
            //    search for Ids in Vertec (the not longer existing Ids in Vertec) in the exchange-objecs and delete them.
            //    If it is deleted twice --> fine. The delete operation is idempotent.
            if (deleteItems == true)
            {
                // Covers only the appointments in the filtered fetch, so items left out by
                // DoNotSyncPast are never deleted here.
                foreach (KeyValuePair<long, Microsoft.Exchange.WebServices.Data.Appointment> appointmentItem in exchangeAppointmentItems)
                {
                    // Hint: We are searching for the Vertec-Id in the Vertec-List
                    if (activityList.Select(x => x.Id).Contains(appointmentItem.Key) == false)
                    {
                        // The activity is no longer in Vertec and has to be removed from Exchange.
                        exchangeConnector.DeleteAppointment(appointmentItem.Value);
                        syncResult.ItemsDeleted++;
                    }
                }
            }

            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: processed {0} vertec activities.", activityList.Count));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: processed {0} exchange appointments.", appointmentList.Count));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: created   {0} exchange appointments.", syncResult.ItemsCreated));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: updated   {0} exchange appointments.", syncResult.ItemsChanged));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: deleted   {0} exchange appointments.", syncResult.ItemsDeleted));
            _loggingService.Log(LogSeverity.Information, "Syncing finished.");

            return syncResult;
        }

        /// <summary>
        /// Same scheme for absences. DoNotSyncPast keeps the Vertec absences that end today or
        /// later, while the Exchange fetch keeps the appointments that start today or later.
        /// </summary>
        SyncResult SyncAbsencesFromVertecToExchange(ExchangeOnPremConnector exchangeConnector, OfficeConnectorConnector officeConnectorConnector,
            SyncConfig syncConfig, bool createItems, bool modifyItems, bool deleteItems, Configuration configuration)
        {
            SyncResult syncResult = new SyncResult();

            // 1. Retrieve all items from Vertec.
            // hint: An absence is saved for the user and can have multiple status.
            List<MailConnector.SharedDTOs.Absence> absenceList = officeConnectorConnector.FetchAbsencesFromVertec(syncConfig);

            //2. Retrieve all Ids in Exchange which are configured for the given Vertec-Folder-Id.
            ExchangeInfoBlock<Microsoft.Exchange.WebServices.Data.Appointment> exchangeCalendarItems = exchangeConnector.FetchAppointmentsFromExchange(syncConfig, Config.SyncType.Absences, syncConfig.DoNotSyncPast);
            List<Microsoft.Exchange.WebServices.Data.Appointment> appointmentList = exchangeCalendarItems.ExchangeItems;

            _loggingService.Log(LogSeverity.Information, "Syncing started.");

            Dictionary<long, Microsoft.Exchange.WebServices.Data.Appointment> exchangeAppointmentItems = exchangeConnector.PrepareExchangeAppointmentItems(appointmentList);

            // PART 1 
            // Absences from Vertec are created in Exchange or, if they already exist there, updated.
            foreach (MailConnector.SharedDTOs.Absence p in absenceList)
            {
                try
                {
                    Microsoft.Exchange.WebServices.Data.Item appointmentItem = null;

                    // Hint: We are searching for the Vertec-Id in the ItemId-List
                    if (exchangeAppointmentItems.ContainsKey(p.Id))
                    {
                        appointmentItem = exchangeAppointmentItems[p.Id];
                    }

                    if (appointmentItem != null)
                    {
                        // Appointment was found
                        if (modifyItems == true)
                        {
                            if (exchangeConnector.ModifyAppointmentAbsenceInExchange(appointmentItem, p, exchangeCalendarItems, syncConfig, configuration) == true)
                            {
                                // --> Changes applied.
                                syncResult.ItemsChanged++;
                            }
                        }
                    }
                    else
                    {
                        if (createItems == true)
                        {
                            // With DoNotSyncPast, Vertec still returns an absence that began before
                            // today, but the Exchange fetch leaves out its appointment. A search by Id
                            // before creating stops a duplicate from being made.
                            if (syncConfig.DoNotSyncPast == true)
                            {
                                ExchangeInfoBlock<Microsoft.Exchange.WebServices.Data.Appointment> appointmentListSearch = exchangeConnector.FetchAppointmentFromExchange(p.Id, syncConfig);

                                if (appointmentListSearch.ExchangeItems.Count > 0)
                                {
                                    if (modifyItems == true)
                                    {
                                        if (exchangeConnector.ModifyAppointmentAbsenceInExchange(appointmentListSearch.ExchangeItems[0], p, exchangeCalendarItems, syncConfig, configuration) == true)
                                        {
                                            // --> Changes applied.
                                            syncResult.ItemsChanged++;
                                        }
                                    }

                                    continue;
                                }
                            }

                            exchangeConnector.CreateAppointmentAbsenceInExchange(p, syncConfig, configuration);
                            syncResult.ItemsCreated++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this._loggingService.LogObject(LogSeverity.Error, string.Format("Exception while creating/updating absence in Exchange. Exception: {0}", ex), p);
                }
            }

            // PART 2 
            // Think it through:
            // 1) All appointments that are deleted in Vertec have to be deleted in exchange. The Vertec-Business-Objects are deleted!
            //    There is no "deleted"-flag set on the object. The HTTP-Endpoint does not return ANY object. We have to
            //    search for Ids in Vertec (the not longer existing Ids in Vertec) in the exchange-objecs and delete them.
            //    If it is deleted twice --> fine. The delete operation is idempotent.
            if (deleteItems == true)
            {
                // An absence deleted in Vertec that falls outside the DoNotSyncPast Exchange
                // window stays in Exchange.
                foreach (KeyValuePair<long, Microsoft.Exchange.WebServices.Data.Appointment> appointmentItem in exchangeAppointmentItems)
                {
                    // Hint: We are searching for the Vertec-Id in the Vertec-List
                    if (absenceList.Select(x => x.Id).Contains(appointmentItem.Key) == false)
                    {
                        // The absence is no longer in Vertec and has to be removed from Exchange.
                        exchangeConnector.DeleteAppointment(appointmentItem.Value);
                        syncResult.ItemsDeleted++;
                    }
                }
            }

            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: processed {0} vertec absences.", absenceList.Count));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: processed {0} exchange appointments.", appointmentList.Count));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: created   {0} exchange appointments.", syncResult.ItemsCreated));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: updated   {0} exchange appointments.", syncResult.ItemsChanged));
            _loggingService.Log(LogSeverity.Information, string.Format("Sync result: deleted   {0} exchange appointments.", syncResult.ItemsDeleted));
            _loggingService.Log(LogSeverity.Information, "Syncing finished.");

            return syncResult;
        }
    }
}
