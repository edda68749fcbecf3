/*
 * Writes activities, absences and contacts from the shared DTOs into one Exchange mailbox through
 * EWS, and reads back the items it wrote earlier. A single ExchangeService is built lazily and
 * shared by every call; each fetch method points its impersonation at the target mailbox, and the
 * create, update and delete calls run through that same object, so a fetch for the mailbox must
 * run first. Every synced item carries named integer properties for VertecId and VertecHash, and
 * absences also carry VertecSyncType. Fetches filter on a VertecId above zero, the Prepare methods
 * index the results by that id, and the map methods compare the stored hash to skip unchanged
 * items before they load, rewrite and save the rest. Appointment times are converted from a source
 * zone to a target zone, and both default to the machine's local zone.
 */
using talriVel.MailConnector.SharedDTOs;
using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using talriVel.VertecOfficeConnector.ExchangeSync.SecureCredentials;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using TimeZoneConverter;
using Contact = Microsoft.Exchange.WebServices.Data.Contact;

namespace talriVel.VertecOfficeConnector.ExchangeSync.Sync
{
    /// <summary>
    /// Per instance, the force flag and both configurations are fixed at construction. The EWS
    /// service is built on first use, and each fetch call changes the mailbox it impersonates.
    /// </summary>
    internal class ExchangeOnPremConnector
    {
        LoggingService _loggingService;
        /// <summary>
        /// Supplies the EWS endpoint and credential settings read by GetService; the per-mailbox
        /// SyncConfig passed into the public methods is a separate object.
        /// </summary>
        Configuration _syncConfig;

        /// <summary>
        /// When true, the three map methods ignore the stored VertecHash, so every matched item is
        /// loaded, rewritten and saved even if its source data is unchanged.
        /// </summary>
        private Boolean _forceMode;

        public ExchangeOnPremConnector(LoggingService loggingService, Configuration syncConfig, Boolean forceMode)
        {
            this._loggingService = loggingService;
            this._syncConfig = syncConfig;
            _forceMode = forceMode;
        }

        /// <summary>
        /// KalenderVon values before this date count as not supplied in the activity mapping, which
        /// then falls back to Termin for the start day.
        /// </summary>
        private static DateTime MinimumDate = new DateTime(1900, 01, 01);

        /// <summary>
        /// Built by GetService and kept for the lifetime of the connector; the create methods read
        /// this field directly instead of calling GetService.
        /// </summary>
        private ExchangeService _exchangeService;

        /// <summary>
        /// The first call builds and caches the service: endpoint URL from configuration, optional
        /// full tracing, then one of three credential kinds. These are an OAuth app token, the
        /// Windows identity of the process, or an explicit user name and password. Later calls
        /// return the cached object without rereading the configuration, so changed credential
        /// settings only take effect in a new connector.
        /// </summary>
        private ExchangeService GetService()
        {
            if (this._exchangeService == null)
            {
                // Exchange 2013 because otherwoise the TZ won't be exported correctly.
                ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2013_SP1, TimeZoneInfo.Utc);
                // new Uri throws when the configured EWS URL is null or not an absolute URI, so a
                // bad setting fails on the first fetch.
                service.Url = new Uri(_syncConfig.ExchangeCredentials.ExchangeEwsApiUrl);
                // With debug logging on, every EWS trace flag is enabled and written through
                // TraceListener to the logging service, so request and response XML end up in the
                // debug log.
                if (_loggingService.IsDebugEnabled())
                {
                    service.TraceEnabled = true;
                    service.TraceFlags = TraceFlags.All;

                    service.TraceListener = new TraceListener(this._loggingService);
                }

                // The method name is compared after ToUpperInvariant, so "oauth" and "OAuth" both
                // select the app-token path; null or any other value falls through to Windows or
                // user-name credentials.
                if (_syncConfig.ExchangeCredentials.AuthenticationMethod != null && _syncConfig.ExchangeCredentials.AuthenticationMethod.ToUpperInvariant() == "OAUTH")
                {
                    string appId;
                    string password;

                    // On this path Username and Password hold the app (client) id and the client
                    // secret passed to the MSAL builder, not a mailbox login.
                    if (!_syncConfig.ExchangeCredentials.RetrieveCredentialsFromCredentialManager)
                    {
                        appId = _syncConfig.ExchangeCredentials.Username;
                        password = _syncConfig.ExchangeCredentials.Password;
                    }
                    else
                    {
                        // The credential stored under this fixed target name feeds both the OAuth
                        // and the basic branch, so what it must contain depends on
                        // AuthenticationMethod.
                        CredentialManager credentialManager = new CredentialManager();
                        SecureCredential appCredential = credentialManager.RetrieveCredential("talriVel VertecOfficeConnector Exchange Credentials");
                        System.Net.NetworkCredential provider = new System.Net.NetworkCredential(appCredential.username, appCredential.password);
                        appId = provider.UserName;
                        password = provider.Password;
                    }

                    // The .default scope requests the application permissions already granted to
                    // the app registration, which is what the client-credentials flow expects.
                    string[] scopes = new string[]
                    {
        "https://outlook.office365.com/.default"
                    };

                    // Client-credentials flow for a confidential app in the configured tenant; no
                    // user signs in, so each EWS call acts on a mailbox only through the
                    // impersonation set by the fetch methods.
                    IConfidentialClientApplication app = ConfidentialClientApplicationBuilder
                                              .Create(appId)
                                              .WithClientSecret(password)
                                              .WithTenantId(_syncConfig.ExchangeCredentials.TenantId)
                                              .Build();

                    // Get Access Token
                    var authToken = app.AcquireTokenForClient(scopes).ExecuteAsync().Result;

                    // The token is fetched once, synchronously through Result, when the service is
                    // first built, and is attached as a bearer credential; a failed acquisition
                    // surfaces as an AggregateException from Result.
                    service.Credentials = new OAuthCredentials(authToken.AccessToken);
                }
                else
                {
                    if (_syncConfig.ExchangeCredentials.UseServiceAccount)
                    {
                        // Uses the Windows identity the process runs under; no user name or
                        // password from configuration is read.
                        service.UseDefaultCredentials = true;
                    }
                    else
                    {
                        if (!_syncConfig.ExchangeCredentials.RetrieveCredentialsFromCredentialManager)
                        {
                            service.Credentials = new WebCredentials(_syncConfig.ExchangeCredentials.Username, _syncConfig.ExchangeCredentials.Password);
                        }
                        else
                        {
                            CredentialManager credentialManager = new CredentialManager();
                            SecureCredential appCredential = credentialManager.RetrieveCredential("talriVel VertecOfficeConnector Exchange Credentials");
                            System.Net.NetworkCredential provider = new System.Net.NetworkCredential(appCredential.username, appCredential.password);
                            // The stored pair is wrapped in a NetworkCredential only to hand it to
                            // WebCredentials; user name and password are passed on unchanged.
                            service.Credentials = new WebCredentials(provider);
                        }
                    }
                }

                // Assigned only after all credential setup succeeded, so an exception above leaves
                // the field null and the next call repeats the whole setup.
                this._exchangeService = service;
            }

            return this._exchangeService;
        }

        /// <summary>
        /// Named integer property in the PublicStrings set. Each call builds a new definition, but
        /// EWS identifies named properties by set, name and type, so all of them refer to the same
        /// stored value; lookups in ExtendedProperties compare only the Name.
        /// </summary>
        private static ExtendedPropertyDefinition GetVertecIdUserProperty()
        {
            return new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "VertecBoldId", MapiPropertyType.Integer);
        }

        /// <summary>
        /// Holds GetHashCode of the DTO last written to the item; the map methods compare it with
        /// the incoming DTO to skip unchanged items.
        /// </summary>
        private static ExtendedPropertyDefinition GetVertecHashUserProperty()
        {
            return new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "VertecHash", MapiPropertyType.Integer);
        }

        /// <summary>
        /// Holds the SyncType an item was created for; in this class only
        /// CreateAppointmentAbsenceInExchange sets it.
        /// </summary>
        private static ExtendedPropertyDefinition GetVertecSyncTypeProperty()
        {
            return new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "VertecSyncType", MapiPropertyType.Integer);
        }

        /// <summary>
        /// Used for the paging views: item id plus VertecId and VertecHash are enough to index the
        /// items and run the hash check, so the full field set is loaded later, only for items that
        /// reach the mapping.
        /// </summary>
        private PropertySet GetMinimumPropertySet()
        {
            var vertecIdProp = GetVertecIdUserProperty();
            var vertecHashProp = GetVertecHashUserProperty();

            PropertySet propset = new PropertySet(BasePropertySet.IdOnly)
            {
                vertecIdProp
                , vertecHashProp
            };

            return propset;
        }
        /// <summary>
        /// Loaded by the activity and absence mappings before comparing an existing appointment; it
        /// names each field they read, including both time zones and the free/busy status.
        /// </summary>
        public PropertySet GetExtendedAppointmentPropertySet()
        {
            var vertecIdProp = GetVertecIdUserProperty();
            var vertecHashProp = GetVertecHashUserProperty();

            PropertySet propset = new PropertySet(BasePropertySet.FirstClassProperties)
            {
                vertecIdProp
                , vertecHashProp
                , ItemSchema.Subject
                , ItemSchema.Body
                , AppointmentSchema.Start
                , AppointmentSchema.StartTimeZone
                , AppointmentSchema.End
                , AppointmentSchema.EndTimeZone
                , AppointmentSchema.LegacyFreeBusyStatus
                , ItemSchema.Categories
                , AppointmentSchema.IsAllDayEvent
                , AppointmentSchema.Location
            };

            return propset;
        }

        /// <summary>
        /// Loaded before comparing an existing contact; birthday, anniversary and body are listed
        /// explicitly next to the two named properties.
        /// </summary>
        private PropertySet GetExtendedContactPropertySet()
        {
            var vertecIdProp = GetVertecIdUserProperty();
            var vertecHashProp = GetVertecHashUserProperty();

            PropertySet propset = new PropertySet(BasePropertySet.FirstClassProperties)
            {
                vertecIdProp
                , vertecHashProp
                , ContactSchema.Birthday
                , ContactSchema.WeddingAnniversary
                , ItemSchema.Body
            };

            return propset;
        }

        /// <summary>
        /// HardDelete removes the item permanently instead of moving it to Deleted Items; the call
        /// goes through the shared service, so it acts on the mailbox impersonated by the latest
        /// fetch.
        /// </summary>
        public void DeleteAppointment(Appointment item)
        {
            item.Delete(DeleteMode.HardDelete);
        }

        public void DeleteContact(Contact item)
        {
            item.Delete(DeleteMode.HardDelete);
        }

        /// <summary>
        /// Pages through the calendar of the impersonated mailbox for items with a positive
        /// VertecId, optionally limited to one sync type and to items starting today or later. It
        /// returns them together with the calendar folder. Items carry only the minimum property
        /// set, and a calendar that changes between pages ends the fetch with an exception.
        /// </summary>
        public ExchangeInfoBlock<Appointment> FetchAppointmentsFromExchange(SyncConfig syncConfig, SyncType? syncType = null, bool doNotSyncPast = false)
        {
            ExchangeInfoBlock<Appointment> exchangeInfoBlock = new ExchangeInfoBlock<Appointment>();
            var _exchangeItemsList = new List<Appointment>();

            _loggingService.Log(LogSeverity.Information, "Fetching Appointments from Exchange.");

            var service = GetService();

            // Impersonation is stored on the shared service, so every later call through it,
            // including create, update and delete, acts on this mailbox until another fetch
            // changes it.
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, syncConfig.SmtpMailTargetExchangePostbox);
            var psetIdOnly = new PropertySet(BasePropertySet.IdOnly);
            // Binding with IdOnly only resolves the calendar folder id used by FindItems; no
            // folder fields are read.
            var calendar = Folder.Bind(service, WellKnownFolderName.Calendar, psetIdOnly);

            exchangeInfoBlock.Folder = calendar;

            var vertecIdProp = GetVertecIdUserProperty();
            var vertecSyncTypeProp = GetVertecSyncTypeProperty();

            SearchFilter syncTypeFilter;
            // Example: syncType null matches items whose VertecSyncType is not Absences; syncType
            // Absences matches only items stamped by CreateAppointmentAbsenceInExchange.
            if (syncType == null)
            {
                // With no sync type given, items marked with sync type 2 are left out. Absences
                // are saved with SyncType.Absences in this property, so this fetch excludes them.
                syncTypeFilter = new SearchFilter.IsNotEqualTo(vertecSyncTypeProp, (int)SyncType.Absences);
            }
            else
            {
                syncTypeFilter = new SearchFilter.IsEqualTo(vertecSyncTypeProp, (int)syncType);
            }

            SearchFilter[] searchFilterCollection = new SearchFilter[]
            {
                    // isNotNull vertecId-Field.
                    new SearchFilter.IsGreaterThan(vertecIdProp, 0),
                    syncTypeFilter
            };

            // Keeps only appointments whose start is at or after today's local midnight, expressed
            // in UTC by GetDateTimeOfThePast; an appointment that began earlier and is still
            // running is left out.
            if (doNotSyncPast)
            {
                var searchDate = GetDateTimeOfThePast();
                var searchDateFilter = new SearchFilter.IsGreaterThanOrEqualTo(AppointmentSchema.Start, searchDate);

                // add searchDateFilter to SearchFilter Array.
                searchFilterCollection = searchFilterCollection.ToList().Append(searchDateFilter).ToArray();
            }

            // All conditions are joined with And, so an item must have a positive VertecId, the
            // requested sync type and, if set, a start from today on.
            var logicalSearchFilter = new SearchFilter.SearchFilterCollection(
                LogicalOperator.And,
                searchFilterCollection);


            int pageSize = 100;
            int offset = 0;

            // Each page asks for one item more than it keeps (101 for a page size of 100); the
            // extra item is the first item of the next page and is used to detect that the
            // calendar changed between calls. Only the last page keeps it, as there is no next page.
            var view = new ItemView(pageSize + 1, offset);
            view.PropertySet = GetMinimumPropertySet();
            // Sorting by item id gives the same order on every call, which the overlap check below
            // needs: only a stable order makes the extra item of one page reappear first on the
            // next.
            view.OrderBy.Add(ItemSchema.Id, SortDirection.Ascending);
            // Shallow traversal searches only the folder itself, without soft-deleted items.
            view.Traversal = ItemTraversal.Shallow;
            var moreItemsAvailable = true;
            // UniqueId of the extra item returned by the previous page; it stays null until a page
            // comes back full.
            string last = null;

            while (moreItemsAvailable)
            {
                //Loop through each appointment of the users calender

                var folderItems = service.FindItems(calendar.Id, logicalSearchFilter, view);

                // Trace for 250 matches: page one at offset 0 returns 101 items with
                // MoreAvailable, keeps 100 and remembers item 100. Page two at offset 100 must
                // begin with that item, keeps 100 more and remembers item 200. Page three at
                // offset 200 returns the last 50 with MoreAvailable false and keeps all of them,
                // giving 250 in total.
                moreItemsAvailable = folderItems.MoreAvailable;

                // The overlap is compared only while more pages follow; the final page is accepted
                // without this check.
                if (moreItemsAvailable)
                {
                    //if there are more items than our paging view, then check that the last matches the initial last.
                    if (last != null && folderItems.Items.First().Id.UniqueId != last)
                    {
                        //if not, then throw exception.
                        throw new Exception(
                            "Warning: calender entries changed while getting entries. This must not be a problem.");
                    }
                }

                // The offset advances by pageSize rather than by the view size, so the next page
                // starts exactly at the extra item just read.
                if (moreItemsAvailable)
                {
                    //prepare next call to get more items.
                    //this is needed because MoreItemsAvaliable could only take effect the next page/view
                    view.Offset += pageSize; 
                }

                // Only a full page holds the extra item; a shorter page leaves last unchanged.
                if (folderItems.Items.Count > pageSize)
                {
                    last = folderItems.Items.Last().Id.UniqueId;
                }

                //Get the number of items to iterate through; the last page keeps its extra item.
                var itemCount = folderItems.Items.Count <= pageSize || !moreItemsAvailable
                    ? folderItems.Items.Count
                    : pageSize;

                // With exactly 101 matches the first page already reports MoreAvailable false, so
                // all 101 items are kept and the loop ends after one call.
                for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
                {
                    Item item = folderItems.Items[itemIndex];

                    // The cast throws InvalidCastException if the search returns an item that is
                    // not an Appointment.
                    _exchangeItemsList.Add((Appointment)item);
                }
            }

            _loggingService.Log(LogSeverity.Information, $"Fetched {_exchangeItemsList.Count} appointments.");
            exchangeInfoBlock.ExchangeItems = _exchangeItemsList;

            return exchangeInfoBlock;
        }

        /// <summary>
        /// Returns today's midnight in the machine's local zone as a UTC DateTime for the
        /// doNotSyncPast filter. The target zone is fixed to UTC and is looked up only for the
        /// warning log. Example: with the local zone at UTC+1, today 00:00 local becomes 23:00 UTC
        /// on the previous day.
        /// </summary>
        private DateTime GetDateTimeOfThePast()
        {
            DateTime searchDate = DateTime.Today;
            DateTime searchDateUtc;

            //Get timezone info
            TimeZoneInfo targetTimeZone = null;
            string vertecTimeZoneIana = null;
            string targetTimeZoneIana = "UTC";

            vertecTimeZoneIana = TimeZoneInfo.Local.Id;
            // TimeZoneInfo.Local.Id is a Windows id on Windows and an IANA id elsewhere;
            // TryWindowsToIana turns the Windows form into IANA and leaves an id it cannot convert
            // as it is, so IanaToWindows below receives the IANA form on both platforms.
            vertecTimeZoneIana = TZConvert.TryWindowsToIana(vertecTimeZoneIana, out var localTimeZoneIana) ? localTimeZoneIana : vertecTimeZoneIana;

            if (targetTimeZoneIana != null && vertecTimeZoneIana != null)
            {
                string vertecTimeZoneIdWindows = TimeZoneConverter.TZConvert.IanaToWindows(vertecTimeZoneIana);
                string targetTimeZoneIdWindows = TimeZoneConverter.TZConvert.IanaToWindows(targetTimeZoneIana);

                ReadOnlyCollection<TimeZoneInfo> tziCollection = TimeZoneInfo.GetSystemTimeZones();

                TimeZoneInfo vertecTimeZoneInfo = TZConvert.TryGetTimeZoneInfo(vertecTimeZoneIdWindows, out var vertecTimeZoneFound) ? vertecTimeZoneFound : null;

                targetTimeZone = TZConvert.TryGetTimeZoneInfo(targetTimeZoneIdWindows, out var targetTimeZoneFound) ? targetTimeZoneFound : null;


                if (vertecTimeZoneInfo == null)
                {
                    _loggingService.Log(LogSeverity.Warning, "Unknown supplied timezone for Vertec found: '" + vertecTimeZoneIana + "'");
                }

                if (targetTimeZone == null)
                {
                    _loggingService.Log(LogSeverity.Warning,
                        $"Unknown supplied target timezone found: '{targetTimeZone}'");
                }

                // DateTime.Today has Local kind; setting Unspecified makes ConvertTimeToUtc read
                // the value purely as wall-clock time in vertecTimeZoneInfo.
                searchDate = DateTime.SpecifyKind(searchDate, DateTimeKind.Unspecified);
                searchDateUtc = TimeZoneInfo.ConvertTimeToUtc(searchDate, vertecTimeZoneInfo);
            }
            else
            {
                //No timezone provided or target timezone wrong
                searchDateUtc = searchDate;
            }

            return searchDateUtc;
        }

        /// <summary>
        /// Uses the same paging and overlap scheme as the appointment fetch, on the contacts folder
        /// and with only the VertecId filter, so no sync type or date limit applies.
        /// </summary>
        public ExchangeInfoBlock<Contact> FetchContactsFromExchange(SyncConfig syncConfig)
        {
            ExchangeInfoBlock<Contact> exchangeInfoBlock = new ExchangeInfoBlock<Contact>();

            var _exchangeItemsList = new List<Contact>();

            _loggingService.Log(LogSeverity.Information, "Fetching Contacts from Exchange.");

            var service = GetService();

            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, syncConfig.SmtpMailTargetExchangePostbox);
            var psetIdOnly = new PropertySet(BasePropertySet.IdOnly);
            //Bind the contacts folder to the service object
            var contactsFolder = Folder.Bind(service, WellKnownFolderName.Contacts, psetIdOnly);

            exchangeInfoBlock.Folder = contactsFolder;

            var vertecIdProp = GetVertecIdUserProperty();

            SearchFilter[] sfCol = new SearchFilter[]
            {
                // isNotNull vertecId-Field.
                new SearchFilter.IsGreaterThan(vertecIdProp, 0)
            };

            SearchFilter sf = new SearchFilter.SearchFilterCollection(LogicalOperator.And, sfCol);

            int pageSize = 100;
            int offset = 0;

            var view = new ItemView(pageSize + 1, offset);

            // Sorts by VertecId first and by item id second; the id tie-break keeps the order
            // stable when several contacts share a VertecId, which the overlap check between pages
            // depends on.
            view.OrderBy.Add(vertecIdProp, SortDirection.Ascending);
            view.PropertySet = GetMinimumPropertySet();
            view.OrderBy.Add(ItemSchema.Id, SortDirection.Ascending);
            view.Traversal = ItemTraversal.Shallow;
            var moreItemsAvailable = true;
            string last = null;

            while (moreItemsAvailable)
            {
                //Loop through each contact of the users contacts folder

                var folderItems = service.FindItems(contactsFolder.Id, sf, view);

                moreItemsAvailable = folderItems.MoreAvailable;

                if (moreItemsAvailable)
                {
                    //if there are more items than our paging view, then check that the last matches the initial last.
                    if (last != null && folderItems.Items.First().Id.UniqueId != last)
                    {
                        //if not, then throw exception.
                        throw new Exception(
                            "Warning: contact entries changed while getting entries. This must not be a problem.");
                    }
                }

                if (moreItemsAvailable)
                {
                    //prepare next call to get more items.
                    //this is needed because MoreItemsAvaliable could only take effect the next page/view
                    view.Offset += pageSize;
                }

                if (folderItems.Items.Count > pageSize)
                {
                    last = folderItems.Items.Last().Id.UniqueId;
                }

                //Get the number of items to iterate through; the last page keeps its extra item.
                var itemCount = folderItems.Items.Count <= pageSize || !moreItemsAvailable
                    ? folderItems.Items.Count
                    : pageSize;

                for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
                {
                    Item item = folderItems.Items[itemIndex];

                    // The cast throws InvalidCastException for an item in the contacts folder that
                    // is not a Contact, such as a contact group.
                    _exchangeItemsList.Add((Contact)item);
                }
            }

            _loggingService.Log(LogSeverity.Information, $"Fetched {_exchangeItemsList.Count} contacts.");
            exchangeInfoBlock.ExchangeItems = _exchangeItemsList;

            return exchangeInfoBlock;
        }

        /// <summary>
        /// Hands an existing, fetched appointment to the activity mapping in update mode; the
        /// result is false when the stored hash matches and nothing is written, and true when the
        /// item was rewritten.
        /// </summary>
        public bool ModifyAppointmentInExchange(Item alreadyExistingItem, Activity vtcActivity, ExchangeInfoBlock<Appointment> exchangeInfoBlock, SyncConfig syncConfig, Configuration configuration)
        {
            bool isAppointmentInExchangeChanged = MapActivityFromVertecToExchangeAppointment(vtcActivity, (Appointment)alreadyExistingItem, false, syncConfig, configuration);

            return isAppointmentInExchangeChanged;
        }

        /// <summary>
        /// Hands an existing appointment to the absence mapping in update mode; the result is false
        /// when the hash matches. Otherwise it is true only if a compared field differed, although
        /// the item is updated with the new hash either way.
        /// </summary>
        public bool ModifyAppointmentAbsenceInExchange(Microsoft.Exchange.WebServices.Data.Item alreadyExistingItem, talriVel.MailConnector.SharedDTOs.Absence vtcAbsence, ExchangeInfoBlock<Appointment> exchangeInfoBlock, SyncConfig syncConfig, Configuration configuration)
        {
            bool isAppointmentInExchangeChanged = MapAbsenceFromVertecToExchangeAppointment(vtcAbsence, (Appointment)alreadyExistingItem, false, syncConfig, configuration);

            return isAppointmentInExchangeChanged;
        }

        /// <summary>
        /// Builds a new appointment on the cached service, stamps its VertecId and passes it to the
        /// mapping in create mode, which saves it. A fetch must have run first, so that
        /// _exchangeService exists and impersonates the intended mailbox.
        /// </summary>
        public void CreateAppointmentInExchange(Activity vtcActivity, SyncConfig syncConfig, Configuration configuration)
        {
            Appointment app = new Appointment(_exchangeService);
            var extendedPropertyDefinition = GetVertecIdUserProperty();

            app.SetExtendedProperty(extendedPropertyDefinition, vtcActivity.Id);

            MapActivityFromVertecToExchangeAppointment(vtcActivity, app, true, syncConfig, configuration);
        }

        /// <summary>
        /// Same pattern as the appointment create: the contact gets its VertecId before mapping,
        /// and the mapping saves it in the mailbox of the latest fetch, which must have run first.
        /// </summary>
        public void CreateContactInExchange(talriVel.MailConnector.SharedDTOs.Contact vtcContact, SyncConfig syncConfig)
        {
            Contact contact = new Contact(_exchangeService);
            var extendedPropertyDefinition = GetVertecIdUserProperty();

            contact.SetExtendedProperty(extendedPropertyDefinition, vtcContact.Id);

            MapContactFromVertecToExchangeContact(vtcContact, contact, true, syncConfig);
        }

        public bool ModifyContactInExchange(Item alreadyExistingItem, talriVel.MailConnector.SharedDTOs.Contact vtcContact, ExchangeInfoBlock<Contact> exchangeInfoBlock, SyncConfig syncConfig)
        {
            bool isContactInExchangeChanged = MapContactFromVertecToExchangeContact(vtcContact, (Contact)alreadyExistingItem, false, syncConfig);

            return isContactInExchangeChanged;
        }

        /// <summary>
        /// Also stamps VertecSyncType with SyncType.Absences. That stamp lets the appointment fetch
        /// with no sync type leave absences out, and lets a fetch with SyncType.Absences select
        /// only them.
        /// </summary>
        public void CreateAppointmentAbsenceInExchange(MailConnector.SharedDTOs.Absence vtcAbsence, SyncConfig syncConfig, Configuration configuration)
        {
            Appointment app = new Appointment(_exchangeService);
            var extendedPropertyDefinition = GetVertecIdUserProperty();
            var vertecSyncTypeProp = GetVertecSyncTypeProperty();
            app.SetExtendedProperty(extendedPropertyDefinition, vtcAbsence.Id);
            app.SetExtendedProperty(vertecSyncTypeProp, SyncType.Absences);

            MapAbsenceFromVertecToExchangeAppointment(vtcAbsence, app, true, syncConfig, configuration);
        }

        /// <summary>
        /// Writes a source activity onto an appointment and saves or updates it. Steps run in
        /// order: hash check with early return, full load for existing items, subject and body,
        /// start and end in source time, zone conversion, times and all-day flag, additional
        /// expressions, then the new hash and the save. Once past the hash check it returns true,
        /// because the start is rewritten on every run.
        /// </summary>
        private bool MapActivityFromVertecToExchangeAppointment(talriVel.MailConnector.SharedDTOs.Activity vertecActivity, Appointment appointment, bool isNewAppointment, SyncConfig syncConfig, Configuration configuration)
        {
            var isAppointmentInExchangeChanged = false;

            // The title is normalised before the hash is taken below, so the hash and later
            // comparisons both see an empty title; the caller's DTO is changed in place.
            if (vertecActivity.Titel == null)
            {
                vertecActivity.Titel = String.Empty;
            }

            //check hash.
            var vertecHashProp = GetVertecHashUserProperty();

            // The hash is read from the properties fetched with the minimum set; newly created
            // items carry no VertecHash yet, so they always go on. Example: an activity whose
            // GetHashCode equals the stored VertecHash returns false without loading or writing
            // anything.
            if (_forceMode == false && appointment.ExtendedProperties.Any(x =>
                    x.PropertyDefinition.Name == vertecHashProp.Name))
            {
                int existingExchangeItemHash =
                    (int)appointment.ExtendedProperties.First(x => x.PropertyDefinition.Name == vertecHashProp.Name)
                        .Value;
                int vertecItemHash = vertecActivity.GetHashCode();

                if (existingExchangeItemHash == vertecItemHash)
                {
                    return false;
                }
            }

            _loggingService.LogObject(LogSeverity.Debug, "Incoming Vertec-Activity", vertecActivity);

            // Load replaces the minimum property set with every field compared below; reading
            // Subject or Body of a fetched item without it would throw, because those properties
            // were never loaded.
            if (!isNewAppointment)
                appointment.Load(GetExtendedAppointmentPropertySet());

            if (isNewAppointment || appointment.Subject != vertecActivity.Titel)
            {
                // On an update, Titel overwrites the subject only when no additional expression
                // targets the subject. A new appointment always gets Titel first, and a subject
                // expression further down can still replace it.
                if (syncConfig.AdditionalExpressions.Any(x => x.ExchangeFieldTypeId == (int)OutlookField.Subject) == false || isNewAppointment)
                {
                    appointment.Subject = vertecActivity.Titel;
                    isAppointmentInExchangeChanged = true;
                }
            }

            // A body expression handled further down is applied after this, so with both
            // configured the expression's text is what gets saved.
            if ((isNewAppointment || (String)appointment.Body != vertecActivity.Text))
            {
                appointment.Body = vertecActivity.Text;
                isAppointmentInExchangeChanged = true;
            }

            // Example: KalenderVon earlier than MinimumDate is ignored in favour of Termin; if
            // that is null too, or SyncAppointmentsToDateInsteadDeadline is set, Datum is used
            // instead.
            Nullable<DateTime> resultDateVon = null;
            // Get the KalendarVon if supplied else.
            if (vertecActivity.KalenderVon != null && vertecActivity.KalenderVon >= MinimumDate)
                resultDateVon = vertecActivity.KalenderVon;
            else
                resultDateVon = vertecActivity.Termin;
            // SyncAppointmentsToDateInsteadDeadline

            if (resultDateVon == null || configuration.SyncOptions.SyncAppointmentsToDateInsteadDeadline == true)
            {
                resultDateVon = vertecActivity.Datum;
            }

            // When KalenderVon is set, only the day of the chosen start is kept; the time comes
            // from KalenderVon, or is midnight with no duration. Without KalenderVon the chosen
            // value keeps its own time. Example: Datum chosen, KalenderVon at 14:30, KalenderDauer
            // 90 give a start at 14:30 on the Datum day and an end at 16:00.
            if (resultDateVon != null && vertecActivity.KalenderVon != null)
            {
                DateTime resultDateVonSure = (DateTime)resultDateVon;
                DateTime kalenderVonSure = (DateTime)vertecActivity.KalenderVon;

                if (vertecActivity.KalenderDauer == null || vertecActivity.KalenderDauer == 0)
                {
                    resultDateVon = new DateTime(resultDateVonSure.Year,
                        resultDateVonSure.Month, resultDateVonSure.Day,
                        0, 0, 0);
                }
                else
                {
                    resultDateVon = new DateTime(resultDateVonSure.Year,
                        resultDateVonSure.Month, resultDateVonSure.Day,
                        kalenderVonSure.Hour, kalenderVonSure.Minute, kalenderVonSure.Second);
                }
            }

            Nullable<DateTime> resultDateBis = null;
            // An end exists only for a non-zero duration. A negative KalenderDauer would place the
            // end before the start, so the end is raised to the start, giving a zero-length
            // appointment.
            if (resultDateVon != null && vertecActivity.KalenderDauer != null && vertecActivity.KalenderDauer != 0)
            {
                //Add the duration to the von datetime.
                resultDateBis = ((DateTime)resultDateVon)
                .AddMinutes((Double)vertecActivity.KalenderDauer);

                if (resultDateBis < resultDateVon)
                    resultDateBis = resultDateVon;
            }

            // No end means an all-day appointment: a null or zero KalenderDauer gives an all-day
            // item, starting at midnight when KalenderVon is set.
            Boolean isAllDayEvent = resultDateBis == null;

            // Replacing the timezones.

            TimeZoneInfo targetTimeZone = null;

            //Determine if additional Expressions for time zones exist.
            string targetTimeZoneIana = null;
            string vertecTimeZoneIana = null;

            // Each zone can come from an additional expression at the configured position and is
            // read as an IANA id; a missing position or a null value there falls back to the
            // machine's local zone.
            Nullable<int> positionOfTargetTimeZone = syncConfig.GetAdditionalExpressionNumberByOutlookFieldId(OutlookField.TimeZoneTarget);

            if (positionOfTargetTimeZone != null)
            {
                targetTimeZoneIana = vertecActivity.AdditionalExpressions[(int)positionOfTargetTimeZone];
            }

            Nullable<int> positionOfVertecTimeZone = syncConfig.GetAdditionalExpressionNumberByOutlookFieldId(OutlookField.TimeZoneVertec);

            if (positionOfVertecTimeZone != null)
            {
                vertecTimeZoneIana = vertecActivity.AdditionalExpressions[(int)positionOfVertecTimeZone];
            }

            // TryWindowsToIana converts a Windows local id to IANA and keeps an id it cannot
            // convert as it is.
            if (targetTimeZoneIana == null)
            {
                targetTimeZoneIana = TimeZoneInfo.Local.Id;
                targetTimeZoneIana = TimeZoneConverter.TZConvert.TryWindowsToIana(targetTimeZoneIana, out var localTimeZoneIana) ? localTimeZoneIana : targetTimeZoneIana;
            }

            if (vertecTimeZoneIana == null)
            {
                vertecTimeZoneIana = TimeZoneInfo.Local.Id;
                vertecTimeZoneIana = TimeZoneConverter.TZConvert.TryWindowsToIana(vertecTimeZoneIana, out var localTimeZoneIana) ? localTimeZoneIana : vertecTimeZoneIana;
            }

            if (targetTimeZoneIana != null && vertecTimeZoneIana != null)
            {
                // IanaToWindows throws for an id it does not know; the warnings below handle ids
                // that convert but for which TryGetTimeZoneInfo finds no zone on this system.
                string vertecTimeZoneIdWindows = TimeZoneConverter.TZConvert.IanaToWindows(vertecTimeZoneIana);
                string targetTimeZoneIdWindows = TimeZoneConverter.TZConvert.IanaToWindows(targetTimeZoneIana);

                ReadOnlyCollection<TimeZoneInfo> tziCollection = TimeZoneInfo.GetSystemTimeZones();

                TimeZoneInfo vertecTimeZoneInfo = TZConvert.TryGetTimeZoneInfo(vertecTimeZoneIdWindows, out var vertecTimeZoneFound) ? vertecTimeZoneFound : null;

                targetTimeZone = TZConvert.TryGetTimeZoneInfo(targetTimeZoneIdWindows, out var targetTimeZoneFound) ? targetTimeZoneFound : null;

                var isValidTimeZone = true;

                if (vertecTimeZoneInfo == null)
                {
                    _loggingService.Log(LogSeverity.Warning, "Unknown supplied timezone for Vertec found: '" + vertecTimeZoneIana + "'");

                    isValidTimeZone = false;
                }

                if (targetTimeZone == null)
                {
                    _loggingService.Log(LogSeverity.Warning, $"Unknown supplied target timezone found: '{targetTimeZone}'");

                    isValidTimeZone = false;
                }

                // With either zone unknown, the times stay in source wall-clock time, and the id
                // of every zone on this system is logged, so the log lists the accepted ids.
                if (!isValidTimeZone)
                {
                    _loggingService.Log(LogSeverity.Warning, "Known time zones on this system:");

                    foreach (System.TimeZoneInfo z in tziCollection.OrderBy(x => x.Id))
                    {
                        _loggingService.Log(LogSeverity.Warning, "'" + z.Id + "'");
                    }
                }
                else
                {
                    // Example: source Europe/Zurich and target America/New_York in winter: 09:00
                    // source time becomes 08:00 UTC and then 03:00 target time. The end is
                    // converted the same way.
                    resultDateVon = DateTime.SpecifyKind((DateTime)resultDateVon, DateTimeKind.Unspecified);
                    DateTime resultDateVonUtc = TimeZoneInfo.ConvertTimeToUtc((DateTime)resultDateVon, vertecTimeZoneInfo);
                    resultDateVon = TimeZoneInfo.ConvertTimeFromUtc(resultDateVonUtc, targetTimeZone);

                    if (resultDateBis != null)
                    {
                        resultDateBis = DateTime.SpecifyKind((DateTime)resultDateBis, DateTimeKind.Unspecified);
                        DateTime resultDateBisUtc = TimeZoneInfo.ConvertTimeToUtc((DateTime)resultDateBis, vertecTimeZoneInfo);
                        resultDateBis = TimeZoneInfo.ConvertTimeFromUtc(resultDateBisUtc, targetTimeZone);
                    }
                }
            }

            // end timezone replacement

            if (isNewAppointment == false && appointment.IsAllDayEvent == true && isAllDayEvent == false)
            {
                // An existing all-day item is switched to timed before its times change when the
                // activity now has an end; for the other cases the flag is set after the times.
                appointment.IsAllDayEvent = false;
                isAppointmentInExchangeChanged = true;
            }

            // set whole day flag later, as we need to set the
            // start timezone first as we need a day wouldn't
            // be implicitely shifted into the past if it previously
            // had a wrong timezone.

            try
            {
                if (targetTimeZone != null)
                {
                    appointment.StartTimeZone = targetTimeZone;
                }
            }
            catch
            {
            }

            // Start is assigned between two StartTimeZone assignments, and each catch discards any
            // exception, so a zone the item rejects leaves its previous zone and the update goes
            // on. With an unknown zone, targetTimeZone is null and both assignments are skipped.
            appointment.Start = (DateTime)resultDateVon;
            try
            {
                if (targetTimeZone != null)
                {
                    appointment.StartTimeZone = targetTimeZone;
                }
            }
            catch
            {
            }

            // From here on every activity that passed the hash check is reported as changed,
            // because the start has just been written.
            isAppointmentInExchangeChanged = true;

            // Timed end: the zone assignment again sits in a catch that discards any exception.
            if (resultDateBis != null)
            {
                appointment.End = (DateTime)resultDateBis;

                try
                {
                    if (targetTimeZone != null)
                    {
                        appointment.EndTimeZone = targetTimeZone;
                    }
                }
                catch
                {
                }

                isAppointmentInExchangeChanged = true;
            }
            else if (isAllDayEvent == true)
            {
                //if there is more than one day selected, then set the end date
                //to the day on which it appears in Vertec => start date +1.

                if (targetTimeZone != null)
                {
                    // Unlike the timed branch, these zone assignments are not inside a try, so an
                    // exception from them ends the mapping before the save.
                    appointment.EndTimeZone = targetTimeZone;
                }

                // Example: a start at 00:00 gives an end at 00:00 on the following day, so the
                // all-day item covers exactly the one source day.
                appointment.End = ((DateTime)resultDateVon).AddDays(1);

                if (targetTimeZone != null)
                {
                    appointment.EndTimeZone = targetTimeZone;
                }

                isAppointmentInExchangeChanged = true;
            }

            // A new item always gets the flag; an existing one only when it differs, which covers
            // turning a timed item into an all-day one after the earlier reset handled the
            // opposite direction.
            if (isNewAppointment || appointment.IsAllDayEvent != isAllDayEvent)
            {
                appointment.IsAllDayEvent = isAllDayEvent;
                isAppointmentInExchangeChanged = true;
            }

            if (vertecActivity.AdditionalExpressions != null)
            {
                // Values pair by position with syncConfig.AdditionalExpressions: the field type of
                // the i-th configured expression decides what value i sets. Null values are
                // skipped but still advance the index, and a non-null value past the configured
                // list throws.
                int currentIndex = 0;

                // iterate through additional Expressions.
                foreach (string exp in vertecActivity.AdditionalExpressions)
                {
                    if (exp != null)
                    {
                        if (currentIndex > syncConfig.AdditionalExpressions.Count - 1)
                        {
                            throw new Exception("More Expressions supplied the configured.");
                        }

                        AdditionalExpression additionalExpression = syncConfig.AdditionalExpressions[currentIndex];

                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.FreeBusyVertec)
                        {
                            LegacyFreeBusyStatus? legacyFreeBusyStatus = null;

                            // ToLower makes matching case-insensitive, so "OOF", "Oof" and "oof"
                            // all give OOF.
                            switch (exp.ToLower())
                            {
                                case "free":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.Free;
                                    break;

                                case "tentative":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.Tentative;
                                    break;

                                case "busy":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.Busy;
                                    break;

                                case "oof":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.OOF;
                                    break;

                                case "workingelsewhere":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.WorkingElsewhere;
                                    break;

                                default:
                                    // An unknown status is logged and leaves the item's status as
                                    // it is.
                                    _loggingService.Log(LogSeverity.Warning, $"Unknown configured freebusy status of '{exp}'.");
                                    break;
                            }

                            // On an existing item a recognised status is written only when it
                            // differs. An unrecognised value leaves legacyFreeBusyStatus null,
                            // which compares unequal to any stored status, so the null check below
                            // is what stops the write.
                            var isToSet = false;

                            if (isNewAppointment)
                            {
                                isToSet = true;
                            }
                            else if (appointment.LegacyFreeBusyStatus != legacyFreeBusyStatus)
                            {
                                isToSet = true;
                            }

                            if (isToSet == true && legacyFreeBusyStatus != null)
                            {
                                appointment.LegacyFreeBusyStatus = (LegacyFreeBusyStatus)legacyFreeBusyStatus;
                                isAppointmentInExchangeChanged = true;
                            }
                        }

                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Categories)
                        {
                            var keywords = exp.Split(new char[] { ',' });

                            // Categories are compared as their sorted values joined without a
                            // separator, so reordering is not a change. Example: expression "B,A"
                            // and stored {A, B} both give "AB". Split always returns at least one
                            // element, so an item without categories counts as changed even for an
                            // empty expression.
                            var sortedKeywordString = string.Join("", keywords.OrderBy(c => c));

                            var changedCategories = false;
                            if (appointment.Categories == null)
                            {
                                if (keywords.Count() > 0)
                                {
                                    changedCategories = true;
                                }
                            }
                            else
                            {
                                var existingAppointmentSortedKeywordString = string.Join("", appointment.Categories.OrderBy(c => c));

                                if (sortedKeywordString != existingAppointmentSortedKeywordString)
                                {
                                    changedCategories = true;
                                }
                            }

                            if (changedCategories == true)
                            {
                                var exchangeKeywords = new StringList();

                                exchangeKeywords.AddRange(keywords);

                                appointment.Categories = exchangeKeywords;
                                isAppointmentInExchangeChanged = true;
                            }
                        }

                        // Runs after the Text body above, so a body expression replaces Text; an
                        // unchanged value leaves the item as it is.
                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Body)
                        {
                            if (isNewAppointment || (String)appointment.Body != exp)
                            {
                                appointment.Body = exp;
                                isAppointmentInExchangeChanged = true;
                            }
                        }

                        // A subject expression replaces Titel here; it is the only source of the
                        // subject on updates, as the Titel step above skips while such an
                        // expression is configured.
                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Subject)
                        {
                            if (isNewAppointment || appointment.Subject != exp)
                            {
                                appointment.Subject = exp;
                                isAppointmentInExchangeChanged = true;
                            }
                        }

                        // Location is set only through an expression; the activity has no fixed
                        // field for it in this mapping.
                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.EventLocation)
                        {
                            if (isNewAppointment || appointment.Location != exp)
                            {
                                appointment.Location = exp;
                                isAppointmentInExchangeChanged = true;
                            }
                        }
                    }

                    currentIndex++;
                }
            }

            // The new hash is stored even when no field differed, so the next run can skip the
            // item by hash alone.
            appointment.SetExtendedProperty(vertecHashProp, vertecActivity.GetHashCode()); 

            // New items are saved to the default calendar of the impersonated mailbox without
            // sending invitations. Existing ones are updated with AlwaysOverwrite, which replaces
            // the server copy even if it changed after it was loaded.
            if (isNewAppointment)
                appointment.Save(SendInvitationsMode.SendToNone);
            else
                appointment.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);

            return isAppointmentInExchangeChanged;
        }

        /// <summary>
        /// Uses the activity mapping's sequence of hash check, load for existing items,
        /// compare-and-set and save, here for a contact. The fixed fields come first, then the
        /// additional expressions for picture, categories, body, extra phone slots and assistant
        /// name. It returns false when the hash matches; otherwise it returns true when a compared
        /// field differed, a birthday or picture was written, or the contact is new.
        /// </summary>
        private bool MapContactFromVertecToExchangeContact(talriVel.MailConnector.SharedDTOs.Contact vertecContact, Contact exchangeContact, bool isNew, SyncConfig syncConfig)
        {
            var isContactInExchangeChanged = false;

            // Normalised before the hash is taken, so comparisons see an empty job title instead
            // of null; the caller's DTO is changed in place.
            if (vertecContact.Position == null)
            {
                vertecContact.Position = String.Empty;
            }

            //check hash.
            var vertecHashProp = GetVertecHashUserProperty();

            // Newly created contacts carry only VertecId, so the hash lookup finds nothing and the
            // mapping always proceeds for them.
            if (_forceMode == false && exchangeContact.ExtendedProperties.Any(x => x.PropertyDefinition.Name == vertecHashProp.Name))
            {
                int existingExchangeItemHash =
                    (int)exchangeContact.ExtendedProperties.First(x => x.PropertyDefinition.Name == vertecHashProp.Name).Value;
                int vertecItemHash = vertecContact.GetHashCode();

                if (existingExchangeItemHash == vertecItemHash)
                {
                    return false;
                }
            }

            _loggingService.LogObject(LogSeverity.Debug, "Incoming Vertec-Contact", vertecContact);

            // Existing contacts are loaded with the extended contact set; a new one is filled from
            // scratch and saved below.
            if (!isNew)
                exchangeContact.Load(GetExtendedContactPropertySet());

            //FileAs format: Surname, Firstname

            string fileAs;

            // Example: Name "X" and FirstName "Y" give "X, Y"; with a null or empty FirstName,
            // FileAs is just "X".
            if (String.IsNullOrEmpty(vertecContact.FirstName) == false)
                fileAs = vertecContact.Name + ", " + vertecContact.FirstName;
            else
                fileAs = vertecContact.Name;

            if (isNew || exchangeContact.FileAs != fileAs)
            {
                exchangeContact.FileAs = fileAs;
                isContactInExchangeChanged = true;
            }

            if (isNew || exchangeContact.Surname != vertecContact.Name)
            {
                exchangeContact.Surname = vertecContact.Name;
                isContactInExchangeChanged = true;
            }

            if (isNew || exchangeContact.GivenName != vertecContact.FirstName)
            {
                exchangeContact.GivenName = vertecContact.FirstName;
                isContactInExchangeChanged = true;
            }

            if (isNew || exchangeContact.CompanyName != vertecContact.CompanyName)
            {
                exchangeContact.CompanyName = vertecContact.CompanyName;
                isContactInExchangeChanged = true;
            }

            string oldEmailAddress = null;
            // Contains guards the indexer, which only holds keys the contact already has; for new
            // contacts nothing is read and oldEmailAddress stays null.
            if (isNew == false && exchangeContact.EmailAddresses.Contains(EmailAddressKey.EmailAddress1))
            {
                oldEmailAddress = exchangeContact.EmailAddresses[EmailAddressKey.EmailAddress1].Address;
            }

            if (isNew || oldEmailAddress != vertecContact.EmailAddress)
            {
                // A null or empty source address never overwrites the existing one; the slot is
                // written only when the source has a value.
                if (String.IsNullOrEmpty(vertecContact.EmailAddress) == false)
                {
                    exchangeContact.EmailAddresses[EmailAddressKey.EmailAddress1] = vertecContact.EmailAddress;
                    isContactInExchangeChanged = true;
                }
            }

            string oldPhoneNo = null;
            if (isNew == false && exchangeContact.PhoneNumbers.Contains(PhoneNumberKey.BusinessPhone))
            {
                oldPhoneNo = exchangeContact.PhoneNumbers[PhoneNumberKey.BusinessPhone];
            }

            // Unlike the e-mail address, phone slots are written with the source value whenever it
            // differs, even when that value is null.
            if (isNew || oldPhoneNo != vertecContact.PhoneNo)
            {
                exchangeContact.PhoneNumbers[PhoneNumberKey.BusinessPhone] = vertecContact.PhoneNo;
                isContactInExchangeChanged = true;
            }

            oldPhoneNo = null;
            if (isNew == false && exchangeContact.PhoneNumbers.Contains(PhoneNumberKey.BusinessFax))
            {
                oldPhoneNo = exchangeContact.PhoneNumbers[PhoneNumberKey.BusinessFax];
            }

            if (isNew || oldPhoneNo != vertecContact.FaxNo)
            {
                exchangeContact.PhoneNumbers[PhoneNumberKey.BusinessFax] = vertecContact.FaxNo;
                isContactInExchangeChanged = true;
            }

            // The homepage is compared directly, as it is a plain string property rather than a
            // keyed slot.
            if (isNew || exchangeContact.BusinessHomePage != vertecContact.Homepage)
            {
                exchangeContact.BusinessHomePage = vertecContact.Homepage;
                isContactInExchangeChanged = true;
            }

            oldPhoneNo = null;
            if (isNew == false && exchangeContact.PhoneNumbers.Contains(PhoneNumberKey.MobilePhone))
            {
                oldPhoneNo = exchangeContact.PhoneNumbers[PhoneNumberKey.MobilePhone];
            }

            if (isNew || oldPhoneNo != vertecContact.MobileNo)
            {
                exchangeContact.PhoneNumbers[PhoneNumberKey.MobilePhone] = vertecContact.MobileNo;
                isContactInExchangeChanged = true;
            }

            String oldAddress = null;
            if (isNew == false && exchangeContact.PhysicalAddresses.Contains(PhysicalAddressKey.Business))
            {
                oldAddress = exchangeContact.PhysicalAddresses[PhysicalAddressKey.Business].Street;
            }

            // Only Street of the business address is compared and written. A business entry is
            // created first when the contact has none, because the indexer below modifies an
            // existing entry.
            if (isNew || oldAddress != vertecContact.Address)
            {
                if (!exchangeContact.PhysicalAddresses.Contains(PhysicalAddressKey.Business))
                {
                    exchangeContact.PhysicalAddresses[PhysicalAddressKey.Business] = new PhysicalAddressEntry();
                }

                exchangeContact.PhysicalAddresses[PhysicalAddressKey.Business].Street = vertecContact.Address;
            }

            if (isNew || exchangeContact.JobTitle != vertecContact.Position)
            {
                exchangeContact.JobTitle = vertecContact.Position;
                isContactInExchangeChanged = true;
            }

            // The birthday is moved to 12:00 on the source date, so a time-zone shift of less than
            // twelve hours keeps the same calendar day. A present birthday is always counted as a
            // change, and a null one clears the field.
            if (vertecContact.Birthday != null)
            {
                exchangeContact.Birthday = ((DateTime)vertecContact.Birthday).AddHours(12);
                isContactInExchangeChanged = true;
            }
            else
            {
                exchangeContact.Birthday = null;
            }

            // Values pair by position with the configured expressions, as in the activity mapping:
            // nulls advance the index, and a non-null value beyond the configured list throws.
            if (vertecContact.AdditionalExpressions != null)
            {
                int currentIndex = 0;

                // iterate through additional Expressions.
                foreach (string exp in vertecContact.AdditionalExpressions)
                {
                    if (exp != null)
                    {
                        if (currentIndex > syncConfig.AdditionalExpressions.Count - 1)
                        {
                            throw new Exception("More Expressions supplied the configured.");
                        }

                        AdditionalExpression additionalExpression = syncConfig.AdditionalExpressions[currentIndex];

                        // Every run with a picture expression sets the picture again and reports a
                        // change, as no comparison with the stored picture is made.
                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Picture)
                        {
                            // The photo bytes replace the contact's picture.
                            var photoBytes = GetBytes(exp);

                            exchangeContact.SetContactPicture(photoBytes);
                            isContactInExchangeChanged = true;
                        }

                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Categories)
                        {
                            var keywords = exp.Split(new char[] { ',' });

                            var sortedKeywordString = string.Join("", keywords.OrderBy(c => c));

                            var isCategoriesChanged = false;
                            if (exchangeContact.Categories == null)
                            {
                                if (keywords.Count() > 0)
                                {
                                    isCategoriesChanged = true;
                                }
                            }
                            else
                            {
                                var existingContactSortedKeywordString = string.Join("", exchangeContact.Categories.OrderBy(c => c));

                                if (sortedKeywordString != existingContactSortedKeywordString)
                                {
                                    isCategoriesChanged = true;
                                }
                            }

                            if (isCategoriesChanged == true)
                            {
                                var exchangeKeywords = new StringList();

                                exchangeKeywords.AddRange(keywords);

                                exchangeContact.Categories = exchangeKeywords;
                                isContactInExchangeChanged = true;
                            }
                        }

                        // For a new contact the body is set without raising the change flag, since
                        // isNew already raised it through FileAs.
                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Body)
                        {
                            var newExp = exp.Replace("\n", "<br />");
                            newExp = exp.Replace("\r", "<br />");

                            if (isNew)
                            {
                                exchangeContact.Body = newExp;
                            }
                            else
                            {
                                if (exp != (string)exchangeContact.Body)
                                {
                                    exchangeContact.Body = newExp;
                                    isContactInExchangeChanged = true;
                                }
                            }
                        }

                        // The OutlookField values are field type ids matched against the
                        // expression's field id. Each call changes a phone slot only when the id
                        // matches.
                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.Business2TelephoneNumber, PhoneNumberKey.BusinessPhone2, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.CallbackTelephoneNumber, PhoneNumberKey.Callback, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.OtherTelephoneNumber, PhoneNumberKey.OtherTelephone, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.CarTelephoneNumber, PhoneNumberKey.CarPhone, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.HomeFaxNumber, PhoneNumberKey.HomeFax, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.HomeTelephoneNumber, PhoneNumberKey.HomePhone, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.Home2TelephoneNumber, PhoneNumberKey.HomePhone2, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.ISDNNumber, PhoneNumberKey.Isdn, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.OtherFaxNumber, PhoneNumberKey.OtherFax, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.PagerNumber, PhoneNumberKey.Pager, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.RadioTelephoneNumber, PhoneNumberKey.RadioPhone, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.RadioTelephoneNumber, PhoneNumberKey.RadioPhone, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.PrimaryTelephoneNumber, PhoneNumberKey.PrimaryPhone, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.PrimaryTelephoneNumber, PhoneNumberKey.PrimaryPhone, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.TelexNumber, PhoneNumberKey.Telex, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        if (UpsertConfiguredPhoneNumber(additionalExpression.ExchangeFieldTypeId, (int)OutlookField.CompanyMainPhone, PhoneNumberKey.CompanyMainPhone, isNew, exchangeContact, exp))
                        {
                            isContactInExchangeChanged = true;
                        }

                        // The assistant name is compared against the loaded value; for a new
                        // contact it is always written.
                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.AssistentName)
                        {
                            if (isNew || exchangeContact.AssistantName != exp)
                            {
                                exchangeContact.AssistantName = exp;
                                isContactInExchangeChanged = true;
                            }
                        }
                    }

                    currentIndex++;
                }
            }

            // The hash is stored even when no field differed, so the next run can skip the
            // contact.
            exchangeContact.SetExtendedProperty(vertecHashProp, vertecContact.GetHashCode());

            // Save without a folder puts a new contact into the default contacts folder of the
            // impersonated mailbox; updates overwrite the server copy.
            if (isNew)
                exchangeContact.Save();
            else
                exchangeContact.Update(ConflictResolutionMode.AlwaysOverwrite);

            return isContactInExchangeChanged;
        }

        // Helper function for MapContactFromVertecToExchangeContact
        private bool UpsertConfiguredPhoneNumber(int configuredExchangeFieldTypeId, int configuredFieldNo, PhoneNumberKey phoneNumberKey, bool isNew, Contact exchangeContact, string exp)
        {
            var isContactInExchangeChanged = false;

            // Returns whether it wrote a value: only when the expression's field type equals this
            // slot's field id, and then when the contact is new or the stored number differs.
            // Example: for the pager slot and a stored pager number equal to exp, nothing is
            // written and false is returned.
            if (configuredExchangeFieldTypeId == configuredFieldNo)
            {
                String oldPhoneNo = null;
                if (isNew == false && exchangeContact.PhoneNumbers.Contains(phoneNumberKey))
                {
                    oldPhoneNo = exchangeContact.PhoneNumbers[phoneNumberKey];
                }

                if (isNew || oldPhoneNo != exp)
                {
                    exchangeContact.PhoneNumbers[phoneNumberKey] = exp;
                    isContactInExchangeChanged = true;
                }
            }

            return isContactInExchangeChanged;
        }

        /// <summary>
        /// Returns null for null; otherwise it encodes the string as UTF-16 and converts those
        /// bytes to code page 1252, giving one byte per character.
        /// </summary>
        private static byte[] GetBytes(string sourceString)
        {
            if (sourceString == null)
                return null;

            byte[] utf16 = System.Text.Encoding.Unicode.GetBytes(sourceString);

            return System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(1252), utf16);
        }

        /// <summary>
        /// Writes a source absence onto an appointment, marks it OOF, and saves or updates it. The
        /// start is Datum at 08:00 or at a start time from an expression. The end follows from
        /// MinutenAbwesend, BisDatum and ForceWholeDay, and both are converted between zones as for
        /// activities. Returns false when the hash matches; otherwise true only when a compared
        /// field differed.
        /// </summary>
        private bool MapAbsenceFromVertecToExchangeAppointment(talriVel.MailConnector.SharedDTOs.Absence vertecAbsence, Appointment appointment, bool isNewAppointment, SyncConfig syncConfig, Configuration configuration)
        {
            var isAppointmentInExchangeChanged = false;

            //check hash.
            var vertecHashProp = GetVertecHashUserProperty();

            if (_forceMode == false && appointment.ExtendedProperties.Any(x =>
                    x.PropertyDefinition.Name == vertecHashProp.Name))
            {
                int existingExchangeItemHash =
                    (int)appointment.ExtendedProperties.First(x => x.PropertyDefinition.Name == vertecHashProp.Name)
                        .Value;
                int vertecItemHash = vertecAbsence.GetHashCode();

                if (existingExchangeItemHash == vertecItemHash)
                {
                    return false;
                }
            }

            if (!isNewAppointment)
                appointment.Load(GetExtendedAppointmentPropertySet());

            string subject;

            // Example: Typ "Holiday" with Beschreibung "Trip" gives "Holiday: Trip"; a null or
            // empty description gives just "Holiday".
            if (String.IsNullOrEmpty(vertecAbsence.Beschreibung))
                subject = vertecAbsence.Typ;
            else
                subject = vertecAbsence.Typ + ": " + vertecAbsence.Beschreibung;

            if (isNewAppointment || appointment.Subject != subject)
            {
                appointment.Subject = subject;
                isAppointmentInExchangeChanged = true;
            }

            // OOF is set on every run and is not counted as a change; a free/busy expression
            // further down can still replace it.
            appointment.LegacyFreeBusyStatus = LegacyFreeBusyStatus.OOF;

            if (isNewAppointment || (String)appointment.Body != vertecAbsence.Beschreibung)
            {
                appointment.Body = vertecAbsence.Beschreibung;
                isAppointmentInExchangeChanged = true;
            }

            // An expression at the configured position gives the start as minutes since midnight:
            // "510" becomes 08:30. A null or non-numeric value keeps the 08:00 default.
            Nullable<int> positionOfStartTimeInVertec = syncConfig.GetAdditionalExpressionNumberByOutlookFieldId(OutlookField.StartTimeInVertecMinutes);

            HourMinute startTimeInVertec = new HourMinute()
            {
                Hour = 8,
                Minute = 0
            };
            int startTimeInVertecMinutesInt;                    

            if (positionOfStartTimeInVertec != null)
           {
                String startTimeInVertecMinutes = vertecAbsence.AdditionalExpressions[(int)positionOfStartTimeInVertec];

                if (startTimeInVertecMinutes != null)
                {
                    if (Int32.TryParse(startTimeInVertecMinutes, out startTimeInVertecMinutesInt))
                    {
                        startTimeInVertec = GetHourMinuteFromVertecMinutes(startTimeInVertecMinutesInt);
                    }
                }
            }

            // Only the day of Datum is used; its time of day is replaced by the start time.
            var absenceStartTimeVertec = new DateTime(vertecAbsence.Datum.Year, vertecAbsence.Datum.Month, vertecAbsence.Datum.Day, startTimeInVertec.Hour, startTimeInVertec.Minute, 0);
            // The duration defaults to 9 hours. A positive MinutenAbwesend replaces it by whole
            // hours through integer division: 450 minutes give 7 hours, dropping the remaining 30
            // minutes.
            Int32 durationInHours = 9;
            
            if (vertecAbsence.MinutenAbwesend != null && vertecAbsence.MinutenAbwesend > 0)
            {
                durationInHours = (Int32)vertecAbsence.MinutenAbwesend / 60;
            }

            DateTime absenceEndTimeVertec;

            // Single-day absence: end = start + duration, e.g. 08:00 + 7 h = 15:00.
            if (vertecAbsence.BisDatum == null || (vertecAbsence.Datum == vertecAbsence.BisDatum))
            {
                absenceEndTimeVertec = absenceStartTimeVertec.AddHours(durationInHours);
            }
            else
            {
                if (vertecAbsence.MinutenAbwesend != null)
                {
                    // These are the hours of the last day, 8 h per day; e.g. 20 hours give 4, so the
                    // end is BisDatum 08:00 + 4 h = 12:00, and 24 hours a full last day until 16:00.
                    int hoursOfLastDay = (durationInHours - 1) % 8 + 1; // 8 h per day are a day
                    // MinutenAbwesend of 0 keeps the 9-hour default, which gives one hour on the
                    // last day, ending at BisDatum 09:00.
                    absenceEndTimeVertec = ((DateTime)vertecAbsence.BisDatum).AddHours(8).AddHours(hoursOfLastDay);
                }
                else
                {
                    // Adds 17 hours to BisDatum, which gives 17:00 when BisDatum holds midnight.
                    absenceEndTimeVertec = ((DateTime)vertecAbsence.BisDatum).AddHours(17);
                }
            }

            // An end before the start, such as a BisDatum earlier than Datum, becomes start + 8 h.
            if (absenceEndTimeVertec < absenceStartTimeVertec)
            {
                absenceEndTimeVertec = absenceStartTimeVertec.AddHours(8);
            }

            // Example: a start at 08:00 on the first day and an end at 12:00 on the third become
            // 00:00 on the first and 00:00 on the fourth day.
            if (syncConfig.ForceWholeDay == true)
            {
                absenceStartTimeVertec = absenceStartTimeVertec.Date;
                absenceEndTimeVertec = absenceEndTimeVertec.Date.AddDays(1);
            }

            // The source-time values are left as they are; only these copies are converted below
            // and written to the item.
            DateTime absenceStartTimeExchange = absenceStartTimeVertec;
            DateTime absenceEndTimeExchange = absenceEndTimeVertec;

            // Replacing the timezones.

            TimeZoneInfo targetTimeZone = null;

            //Determine if additional Expressions for time zones exist.
            string targetTimeZoneIana = null;
            string vertecTimeZoneIana = null;

            // Zone selection, fallback to the local zone and conversion follow the same steps as
            // in the activity mapping, here applied to both start and end.
            Nullable<int> positionOfTargetTimeZone = syncConfig.GetAdditionalExpressionNumberByOutlookFieldId(OutlookField.TimeZoneTarget);

            if (positionOfTargetTimeZone != null)
            {
                targetTimeZoneIana = vertecAbsence.AdditionalExpressions[(int)positionOfTargetTimeZone];
            }

            Nullable<int> positionOfVertecTimeZone = syncConfig.GetAdditionalExpressionNumberByOutlookFieldId(OutlookField.TimeZoneVertec);

            if (positionOfVertecTimeZone != null)
            {
                vertecTimeZoneIana = vertecAbsence.AdditionalExpressions[(int)positionOfVertecTimeZone];
            }

            if (targetTimeZoneIana == null)
            {
                targetTimeZoneIana = TimeZoneInfo.Local.Id;
                targetTimeZoneIana = TimeZoneConverter.TZConvert.TryWindowsToIana(targetTimeZoneIana, out var localTimeZoneIana) ? localTimeZoneIana : targetTimeZoneIana;
            }

            if (vertecTimeZoneIana == null)
            {
                vertecTimeZoneIana = TimeZoneInfo.Local.Id;
                vertecTimeZoneIana = TimeZoneConverter.TZConvert.TryWindowsToIana(vertecTimeZoneIana, out var localTimeZoneIana) ? localTimeZoneIana : vertecTimeZoneIana;
            }

            if (targetTimeZoneIana != null && vertecTimeZoneIana != null)
            {
                string vertecTimeZoneIdWindows = TimeZoneConverter.TZConvert.IanaToWindows(vertecTimeZoneIana);
                string targetTimeZoneIdWindows = TimeZoneConverter.TZConvert.IanaToWindows(targetTimeZoneIana);

                ReadOnlyCollection<TimeZoneInfo> tziCollection = TimeZoneInfo.GetSystemTimeZones();

                TimeZoneInfo vertecTimeZoneInfo = TZConvert.TryGetTimeZoneInfo(vertecTimeZoneIdWindows, out var vertecTimeZoneFound) ? vertecTimeZoneFound : null;

                targetTimeZone = TZConvert.TryGetTimeZoneInfo(targetTimeZoneIdWindows, out var targetTimeZoneFound) ? targetTimeZoneFound : null;

                var isValidTimeZone = true;

                if (vertecTimeZoneInfo == null)
                {
                    _loggingService.Log(LogSeverity.Warning, "Unknown supplied timezone for Vertec found: '" + vertecTimeZoneIana + "'");

                    isValidTimeZone = false;
                }

                if (targetTimeZone == null)
                {
                    _loggingService.Log(LogSeverity.Warning, $"Unknown supplied target timezone found: '{targetTimeZone}'");

                    isValidTimeZone = false;
                }

                if (!isValidTimeZone)
                {
                    _loggingService.Log(LogSeverity.Warning, "Known time zones on this system:");

                    foreach (System.TimeZoneInfo z in tziCollection.OrderBy(x => x.Id))
                    {
                        _loggingService.Log(LogSeverity.Warning, "'" + z.Id + "'");
                    }
                }
                else
                {
                    // Each time is read as wall-clock time in the source zone, converted to UTC
                    // and then to the target zone's wall-clock time.
                    absenceStartTimeExchange = DateTime.SpecifyKind(absenceStartTimeExchange, DateTimeKind.Unspecified);
                    absenceStartTimeExchange = TimeZoneInfo.ConvertTimeToUtc(absenceStartTimeExchange, vertecTimeZoneInfo);
                    absenceStartTimeExchange = TimeZoneInfo.ConvertTimeFromUtc(absenceStartTimeExchange, targetTimeZone);

                    absenceEndTimeExchange = DateTime.SpecifyKind(absenceEndTimeExchange, DateTimeKind.Unspecified);
                    absenceEndTimeExchange = TimeZoneInfo.ConvertTimeToUtc(absenceEndTimeExchange, vertecTimeZoneInfo);
                    absenceEndTimeExchange = TimeZoneInfo.ConvertTimeFromUtc(absenceEndTimeExchange, targetTimeZone);
                }
            }

            // end timezone replacement            

            var isAppointmentNewer = false;

            // Only the stored end of an existing item is compared; new items use the start-first
            // order.
            if (isNewAppointment == false)
            {
                isAppointmentNewer = absenceStartTimeExchange > appointment.End;
            }

            // When the new start is not after the stored end, writing the start first keeps it at
            // or before the old end. When it is after, the other branch writes the end first.
            // Either way the item never holds a start later than its end in between.
            if (isAppointmentNewer == false)
            {
                if (isNewAppointment || appointment.Start != absenceStartTimeExchange)
                {
                    appointment.StartTimeZone = targetTimeZone;
                    appointment.Start = absenceStartTimeExchange;
                    isAppointmentInExchangeChanged = true;
                }

                if (isNewAppointment || appointment.End != absenceEndTimeExchange)
                {
                    appointment.EndTimeZone = targetTimeZone;
                    appointment.End = absenceEndTimeExchange;
                    isAppointmentInExchangeChanged = true;
                }
            }
            else
            {
                if (isNewAppointment || appointment.End != absenceEndTimeExchange)
                {
                    appointment.EndTimeZone = targetTimeZone;
                    appointment.End = absenceEndTimeExchange;
                    isAppointmentInExchangeChanged = true;
                }

                if (isNewAppointment || appointment.Start != absenceStartTimeExchange)
                {
                    appointment.StartTimeZone = targetTimeZone;
                    appointment.Start = absenceStartTimeExchange;
                    isAppointmentInExchangeChanged = true;
                }
            }

            // ForceWholeDay makes the item all-day; without it an existing all-day item is
            // switched back to timed.
            if (syncConfig.ForceWholeDay)
            {
                if (isNewAppointment || appointment.IsAllDayEvent != true)
                {
                    appointment.IsAllDayEvent = true;
                    isAppointmentInExchangeChanged = true;
                }
            }
            else if (isNewAppointment == false && appointment.IsAllDayEvent == true)
            {
                appointment.IsAllDayEvent = false;
                isAppointmentInExchangeChanged = true;
            }



            // Only body, subject, free/busy and categories expressions are applied to absences;
            // other configured field types are passed over.
            if (vertecAbsence.AdditionalExpressions != null)
            {
                int currentIndex = 0;

                // iterate through additional Expressions.
                foreach (string exp in vertecAbsence.AdditionalExpressions)
                {
                    if (exp != null)
                    {
                        if (currentIndex > syncConfig.AdditionalExpressions.Count - 1)
                        {
                            throw new Exception("More Expressions supplied the configured.");
                        }

                        AdditionalExpression additionalExpression = syncConfig.AdditionalExpressions[currentIndex];

                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Body)
                        {
                            // No isNew check is needed here: Body and Subject were already
                            // assigned above, so the comparison works for new items too.
                            if ((String)appointment.Body != exp)
                            {
                                appointment.Body = exp;
                                isAppointmentInExchangeChanged = true;
                            }
                        }

                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Subject)
                        {
                            if (appointment.Subject != exp)
                            {
                                appointment.Subject = exp;
                                isAppointmentInExchangeChanged = true;
                            }
                        }

                        // A free/busy expression overrides the OOF status set above, using the
                        // same matching as the activity mapping.
                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.FreeBusyVertec)
                        {
                            LegacyFreeBusyStatus? legacyFreeBusyStatus = null;

                            switch (exp.ToLower())
                            {
                                case "free":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.Free;
                                    break;

                                case "tentative":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.Tentative;
                                    break;

                                case "busy":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.Busy;
                                    break;

                                case "oof":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.OOF;
                                    break;

                                case "workingelsewhere":
                                    legacyFreeBusyStatus = LegacyFreeBusyStatus.WorkingElsewhere;
                                    break;

                                default:
                                    _loggingService.Log(LogSeverity.Warning, $"Unknown configured freebusy status of '{exp}'.");
                                    break;
                            }

                            var isToSet = false;

                            if (isNewAppointment)
                            {
                                isToSet = true;
                            }
                            else if (appointment.LegacyFreeBusyStatus != legacyFreeBusyStatus)
                            {
                                isToSet = true;
                            }

                            if (isToSet == true && legacyFreeBusyStatus != null)
                            {
                                appointment.LegacyFreeBusyStatus = (LegacyFreeBusyStatus)legacyFreeBusyStatus;
                                isAppointmentInExchangeChanged = true;
                            }
                        }

                        if (additionalExpression.ExchangeFieldTypeId == (int)OutlookField.Categories)
                        {
                            var keywords = exp.Split(new char[] { ',' });

                            var sortedKeywordString = string.Join("", keywords.OrderBy(c => c));

                            var changedCategories = false;
                            if (appointment.Categories == null)
                            {
                                if (keywords.Count() > 0)
                                {
                                    changedCategories = true;
                                }
                            }
                            else
                            {
                                var existingAppointmentSortedKeywordString = string.Join("", appointment.Categories.OrderBy(c => c));

                                if (sortedKeywordString != existingAppointmentSortedKeywordString)
                                {
                                    changedCategories = true;
                                }
                            }

                            if (changedCategories == true)
                            {
                                var exchangeKeywords = new StringList();

                                exchangeKeywords.AddRange(keywords);

                                appointment.Categories = exchangeKeywords;
                                isAppointmentInExchangeChanged = true;
                            }
                        }
                    }

                    currentIndex++;
                }
            }

            // The hash is stored even when no field differed, so an unchanged absence is skipped
            // on the next run.
            appointment.SetExtendedProperty(vertecHashProp, vertecAbsence.GetHashCode());

            // Saved or updated without sending invitations or cancellations; updates overwrite the
            // server copy.
            if (isNewAppointment)
                appointment.Save(SendInvitationsMode.SendToNone);
            else
                appointment.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);

            return isAppointmentInExchangeChanged;

        }

        /// <summary>
        /// Splits minutes since midnight by integer division: 510 gives 8 hours and 30 minutes. A
        /// value of 1440 or more gives 24 hours or more, which the DateTime constructor in the
        /// absence mapping rejects with ArgumentOutOfRangeException.
        /// </summary>
        private HourMinute GetHourMinuteFromVertecMinutes(Int32 startTimeInVertecMinutesInt)
        {
            HourMinute startTimeInVertec = new HourMinute()
            {
                Hour = startTimeInVertecMinutesInt / 60,
                Minute = startTimeInVertecMinutesInt % 60
            };

            return startTimeInVertec;
        }

        /// <summary>
        /// Indexes fetched appointments by VertecId so that source records can be matched with one
        /// lookup each. The first item with a given id is kept, and later duplicates are only
        /// logged and left out of the result. An item without VertecId ends the whole preparation
        /// with an exception.
        /// </summary>
        public Dictionary<Int64, Appointment> PrepareExchangeAppointmentItems(List<Appointment> exchangeAppointments)
        {
            Dictionary<Int64, Appointment> result = new Dictionary<Int64, Appointment>();
            var vertecIdProp = GetVertecIdUserProperty();

            foreach (Appointment app in exchangeAppointments)
            {
                //load extended properties = VertecId.

                //Read in the extended property value from the item.
                if (app.ExtendedProperties.Any(x =>
                        x.PropertyDefinition.Name == vertecIdProp.Name))
                {
                    // The stored property is an integer, so the value is cast to int and widened
                    // to the Int64 key.
                    int vertecId =
                        (int)app.ExtendedProperties.First(x => x.PropertyDefinition.Name == vertecIdProp.Name).Value;

                    if (result.ContainsKey(vertecId) == false)
                    {
                        result.Add(vertecId, app);
                    }
                    else
                    {
                        _loggingService.Log(LogSeverity.Warning, $"Duplicate Appointment in Exchange with VertecId {vertecId}.");
                    }
                }
                else
                {
                    // Fetched items are filtered on a VertecId above zero and request that
                    // property, so they come with it.
                    throw new Exception("Exchange Appointment has no VertecBoldId.");
                }
            }

            return result;
        }


        /// <summary>
        /// Same indexing as for appointments: the first contact per VertecId wins, and duplicates
        /// are logged and dropped.
        /// </summary>
        public Dictionary<Int64, Contact> PrepareExchangeContactItems(List<Contact> exchangeContacts)
        {
            Dictionary<Int64, Contact> result = new Dictionary<Int64, Contact>();
            var vertecIdProp = GetVertecIdUserProperty();

            foreach (Contact contact in exchangeContacts)
            {
                //load extended properties = VertecId.

                //Read in the extended property value from the item.
                if (contact.ExtendedProperties.Any(x =>
                        x.PropertyDefinition.Name == vertecIdProp.Name))
                {
                    int vertecId =
                        (int)contact.ExtendedProperties.First(x => x.PropertyDefinition.Name == vertecIdProp.Name).Value;

                    if (result.ContainsKey(vertecId) == false)
                    {
                        result.Add(vertecId, contact);
                    }
                    else
                    {
                        _loggingService.Log(LogSeverity.Warning, $"Duplicate Contact in Exchange with VertecId {vertecId}.");
                    }
                }
                else
                {
                    throw new Exception("Exchange contact has no VertecBoldId.");
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up calendar items with one given VertecId, without a sync type or date filter,
        /// using the same paging and overlap check as the full fetch. Duplicates yield several
        /// items and no match yields an empty list; unlike the other fetches it writes no log line.
        /// </summary>
        public ExchangeInfoBlock<Appointment> FetchAppointmentFromExchange(Int64 vertecId, SyncConfig syncConfig)
        {
            ExchangeInfoBlock<Appointment> exchangeInfoBlock = new ExchangeInfoBlock<Appointment>();

            var _exchangeItemsList = new List<Appointment>();

            var service = GetService();

            // Changes the impersonation of the shared service as well, so later create and update
            // calls act on this mailbox.
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, syncConfig.SmtpMailTargetExchangePostbox);

            var psetIdOnly = new PropertySet(BasePropertySet.IdOnly);
            var calendar = Folder.Bind(service, WellKnownFolderName.Calendar, psetIdOnly);

            exchangeInfoBlock.Folder = calendar;

            var vertecIdProp = GetVertecIdUserProperty();

            SearchFilter[] sfCol = new SearchFilter[]
            {
                    // isEqualTo Vertec ID.
                    new SearchFilter.IsEqualTo(vertecIdProp, vertecId)
            };

            SearchFilter sf = new SearchFilter.SearchFilterCollection(LogicalOperator.And,
                sfCol);

            int pageSize = 100;
            int offset = 0;

            var view = new ItemView(pageSize + 1, offset);
            view.PropertySet = GetMinimumPropertySet();
            view.OrderBy.Add(ItemSchema.Id, SortDirection.Ascending);
            view.Traversal = ItemTraversal.Shallow;
            var moreItemsAvailable = true;
            // Here the whole ItemId of the extra item is kept, and the overlap check compares its
            // UniqueId.
            ItemId last = null;

            while (moreItemsAvailable)
            {
                //Loop through each appointment of the users calender

                var folderItems = service.FindItems(calendar.Id, sf, view);

                moreItemsAvailable = folderItems.MoreAvailable;

                if (moreItemsAvailable)
                {
                    //if there are more items than our paging view, then check that the last matches the initial last.
                    if (last != null && folderItems.Items.First().Id.UniqueId != last.UniqueId)
                    {
                        //if not, then throw exception.
                        throw new Exception(
                            "Warning: calender entries changed while getting entries. This must not be a problem.");
                    }
                }

                if (moreItemsAvailable)
                {
                    //prepare next call to get more items.
                    //this is needed because MoreItemsAvaliable could only take effect the next page/view
                    view.Offset += pageSize;
                }

                if (folderItems.Items.Count > pageSize)
                {
                    last = folderItems.Items.Last().Id;
                }

                //Get the number of items to iterate through; the last page keeps its extra item.
                var itemCount = folderItems.Items.Count <= pageSize || !moreItemsAvailable
                    ? folderItems.Items.Count
                    : pageSize;

                for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
                {
                    //Get the item at the current index
                    Item item = folderItems.Items[itemIndex];

                    _exchangeItemsList.Add((Appointment)item);
                }
            }

            // Items carry only the minimum property set; the map methods load the rest before
            // comparing.
            exchangeInfoBlock.ExchangeItems = _exchangeItemsList;

            return exchangeInfoBlock;
        }
    }
}
