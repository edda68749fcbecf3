/*
 * Pulls records from a remote connector service into Outlook folders on a timer, and reports
 * progress to the ribbon and to an in-memory session protocol. At startup a login dialog supplies
 * credentials, the service URL and timer settings. On OK, a one-shot timer fires after five
 * minutes and then rearms itself with the configured interval. Each run starts an STA thread that,
 * under one lock, loads the stored sync configurations, checks each target Outlook folder, posts a
 * JSON request for contacts, activities or absences, and passes the returned list to a
 * synchronizer for that folder. Each configuration's outcome is written back through
 * ConfigPersister.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using talriVel.MailConnector.SharedDTOs;
using mineTia.Synchronizers;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Newtonsoft.Json;
using Exception = System.Exception;

namespace mineTia
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Returns the text output produced during this session
        /// </summary>
        /// <returns>a string with output produced during this session</returns>
        internal string GetSessionProtocol()
        {
            // Returns everything appended since startup, one timestamped entry per line; nothing
            // in this class ever clears the builder.
            return this._sessionProtocol.ToString();
        }
        
        /// <summary>
        /// Held for the whole of ExecuteAllSyncTasks, so a timer run and any other call to
        /// ExecuteAllSyncTasksInBackground queue up instead of overlapping.
        /// </summary>
        private object syncLock = new object();
        /// <summary>
        /// Accumulates the text returned by GetSessionProtocol; AddToSessionProtocol is the only
        /// writer in this class.
        /// </summary>
        private StringBuilder _sessionProtocol = new StringBuilder();
        private object missing = System.Type.Missing;

        /// <summary>
        /// Filled in ThisAddIn_Startup from the login form, and empty if the dialog was cancelled.
        /// Username and Password are sent in the JSON body of every request, and MailConnectorUrl
        /// is the base for every request URI.
        /// </summary>
        internal string Username { get; set; }
        internal string Password { get; set; }
        internal string MailConnectorUrl { get; set; }
        /// <summary>
        /// Minutes between runs after the first one; _timer2_Elapsed multiplies it into
        /// milliseconds for the timer interval.
        /// </summary>
        internal int SyncIntervallInMins { get; set; }
        /// <summary>
        /// SyncActive only decides whether a timer is created at all. SyncEnabled is checked at the
        /// start of every run, so a false value turns the run into a protocol note.
        /// </summary>
        internal bool SyncActive { get; set; }
        internal bool AcceptSelfSignedCerts { get; set; }
        internal bool AddInEnabled { get; set; }
        internal bool SyncEnabled { get; set; }

        /// <summary>
        /// Static because SetRibbon is called from the ribbon's load event, before this instance's
        /// startup code runs; SetSyncStatus and SetSyncButtonEnabled read it.
        /// </summary>
        private static OfficeConnectorRibbon _ourRibbon;
        /// <summary>
        /// One-shot timer (AutoReset off) that _timer2_Elapsed restarts after each firing, so at
        /// most one pending tick exists at a time.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Reentrancy guards, one per target kind. The calendar flag is shared by the activity and
        /// the absence calendar paths, so while either is running the other returns without
        /// syncing.
        /// </summary>
        private bool _contactSyncIsRunning;
        private bool _tasksSyncIsRunning;
        private bool _calendarSyncIsRunning;

        /// <summary>
        /// Runs when Outlook loads the add-in; the ribbon link is set first so later status updates
        /// can reach it.
        /// </summary>
        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            //Setting up a references in the ribbon
            OfficeConnectorRibbon.SetOurAddin(this);

            // The form is shown modally with the Outlook session. Any result other than OK leaves
            // the add-in and sync disabled, and no timer is ever created.
            LoginForm form = new LoginForm(Globals.ThisAddIn.Application.Session);
            if (form == null ||
                form.IsDisposed ||
                (form.ShowDialog() != DialogResult.OK))
            {
                AddInEnabled = false;
                SyncEnabled = false;
                return;
            }

            // Settings are copied from the form only after it returned OK, so the properties keep
            // their defaults on cancel.
            Username = form.GetUsername();
            Password = form.GetPassword();
            MailConnectorUrl = form.GetOfficeConnectorUrl();
            SyncIntervallInMins = form.GetSyncIntervallInMins();
            SyncActive = form.GetSyncActive();
            AcceptSelfSignedCerts = form.GetAcceptSelfSignedCerts();

            // Enabling sync and creating the timer happen on a thread-pool task, so startup
            // returns to Outlook without waiting. SyncEnabled is set before the timer exists, so
            // the first run always sees it true.
            Task.Factory.StartNew(() =>
            {
                SyncEnabled = true;
                InitializeSyncTimer();
                AddInEnabled = true;
            });
        }

        #region Getters & Setters

        /// <summary>
        /// Sets references in ThisAddIn to our ribbon. This has to be called in the Office RibbonLoad-Event first, that is why it must be static
        /// </summary>
        /// <param name="ribbon">our customized RibbonController</param>
        internal static void SetRibbon(OfficeConnectorRibbon ribbon)
        {
            // Overwrites any ribbon stored before; the reference is shared by every instance, as
            // the field is static.
            ThisAddIn._ourRibbon = ribbon;
        }

        #endregion

        /// <summary>
        /// Updates the image to display busy or waiting state in the status bar
        /// </summary>
        /// <param name="state"></param>
        internal void SetSyncStatus(SyncState state)
        {
            // With no ribbon registered, a message box is shown on the calling thread instead of
            // updating the status image, and that thread blocks until it is dismissed.
            if (_ourRibbon != null)
            {
                _ourRibbon.SetSyncState(state);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("OurRibbon == null!");
            }
        }

        /// <summary>
        /// Adds text to the session protocol that gets displayed in the sync status box
        /// </summary>
        /// <param name="text">text to add</param>
        internal void AddToSessionProtocol(string text)
        {
            // Each entry is the current local time in the default DateTime format, a colon, the
            // text, and a newline, so a multi-line text still gets only one timestamp.
            _sessionProtocol.Append(string.Format("{0}: {1}", DateTime.Now, text)).Append(Environment.NewLine);
        }

        /// <summary>
        /// Resolves the target folder again from the stored ids, runs the contact synchronizer on
        /// the already fetched list, and writes its counts to the protocol. The running flag is
        /// reset in finally, so an exception from the synchronizer does not block later runs, while
        /// the exception itself still reaches the caller.
        /// </summary>
        private void SynchronizeContacts(List<Contact> contacts, ConfigObjectHumanReadable config)
        {
            // A second call while one is in progress returns at once, without syncing or writing
            // to the protocol.
            if (_contactSyncIsRunning)
                return;

            try
            {
                _contactSyncIsRunning = true;
                MAPIFolder syncDestinationFolder =
                    Globals.ThisAddIn.Application.Session.GetFolderFromID(
                        config.OutlookFolderId, config.OutlookFolderStoreId);
                ContactSynchronizer syncronizer = new ContactSynchronizer(contacts, syncDestinationFolder, config);
                SyncResult syncResult = syncronizer.Synchronize();
                this.StoreSyncResultInSessionProtocol(syncResult);
            }
            finally
            {
                _contactSyncIsRunning = false;
            }
        }

        /// <summary>
        /// Writes four count lines, for items created, changed, deleted and received-and-processed.
        /// It then adds the synchronizer's detailed protocol under a heading line, but only when
        /// that text is not exactly empty.
        /// </summary>
        private void StoreSyncResultInSessionProtocol(SyncResult syncResult)
        {
            this.AddToSessionProtocol(string.Format("{0} Datensätze wurden erstellt.", syncResult.ItemsCreated));
            this.AddToSessionProtocol(string.Format("{0} Datensätze wurden geändert.", syncResult.ItemsChanged));
            this.AddToSessionProtocol(string.Format("{0} Datensätze wurden gelöscht.", syncResult.ItemsDeleted));
            this.AddToSessionProtocol(string.Format("{0} gelieferte Datensätze wurden insgesamt verarbeitet.", syncResult.RecordsProcessed));

            string protocol = syncResult.GetProtocol();
            if (!(protocol == String.Empty))
            {
                this.AddToSessionProtocol("Detailliertes Sync-Protokoll:");
                this.AddToSessionProtocol(protocol);
            }
        }

        /// <summary>
        /// Same pattern as SynchronizeContacts, using the task synchronizer and the task flag.
        /// </summary>
        private void SynchronizeActivitiesToOlTask(List<Activity> activities, ConfigObjectHumanReadable config)
        {
            if (_tasksSyncIsRunning)
                return;

            try
            {
                _tasksSyncIsRunning = true;
                MAPIFolder syncDestinationFolder =
                    Globals.ThisAddIn.Application.Session.GetFolderFromID(
                        config.OutlookFolderId, config.OutlookFolderStoreId);
                ActivityToTasksSynchronizer syncronizer = new ActivityToTasksSynchronizer(activities, syncDestinationFolder, config);
                SyncResult syncResult = syncronizer.Synchronize();
                this.StoreSyncResultInSessionProtocol(syncResult);
            }
            finally
            {
                _tasksSyncIsRunning = false;
            }
        }

        /// <summary>
        /// Same pattern, using the activity calendar synchronizer. It shares _calendarSyncIsRunning
        /// with the absence path.
        /// </summary>
        private void SynchronizeActivitiesToOlCalendar(List<Activity> activities, ConfigObjectHumanReadable config)
        {
            if (_calendarSyncIsRunning)
                return;

            try
            {
                _calendarSyncIsRunning = true;
                MAPIFolder syncDestinationFolder =
                    Globals.ThisAddIn.Application.Session.GetFolderFromID(
                        config.OutlookFolderId, config.OutlookFolderStoreId);
                ActivityToCalendarSynchronizer syncronizer = new ActivityToCalendarSynchronizer(activities, syncDestinationFolder, config);
                SyncResult syncResult = syncronizer.Synchronize();
                this.StoreSyncResultInSessionProtocol(syncResult);
            }
            finally
            {
                _calendarSyncIsRunning = false;
            }
        }

        /// <summary>
        /// Same pattern for absences. Because the calendar flag is shared, this returns at once if
        /// an activity calendar sync holds it.
        /// </summary>
        private void SynchronizeAbsencesToOlCalendar(List<Absence> absences, ConfigObjectHumanReadable config)
        {
            if (_calendarSyncIsRunning)
                return;

            try
            {
                _calendarSyncIsRunning = true;
                MAPIFolder syncDestinationFolder =
                    Globals.ThisAddIn.Application.Session.GetFolderFromID(
                        config.OutlookFolderId, config.OutlookFolderStoreId);
                AbsencesToCalendarSynchronizer syncronizer = new AbsencesToCalendarSynchronizer(absences, syncDestinationFolder, config);
                SyncResult syncResult = syncronizer.Synchronize();
                this.StoreSyncResultInSessionProtocol(syncResult);
            }
            finally
            {
                _calendarSyncIsRunning = false;
            }
        }

        /// <summary>
        /// Does nothing when periodic sync is switched off, so then only explicit calls to
        /// ExecuteAllSyncTasksInBackground sync. The first tick always comes 300000 ms (5 × 60 ×
        /// 1000) after startup, whatever the configured interval.
        /// </summary>
        private void InitializeSyncTimer()
        {
            if (SyncActive)
            {
                _timer = new System.Timers.Timer(300000); //5 Mins
                // Non-repeating, so the next tick exists only once the handler has called Start
                // again.
                _timer.AutoReset = false;
                _timer.Elapsed += _timer2_Elapsed;
                _timer.Start();
            }

             
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. It only launches the background sync thread, and
        /// any exception from launching it is swallowed, so the timer is always rearmed.
        /// </summary>
        private void _timer2_Elapsed(object sender, ElapsedEventArgs e)
        {
            //Now synching all applicable sections
            try
            {
                ExecuteAllSyncTasksInBackground();
            }
            catch
            {
                // ignored
            }

             //Restarting the whole thing again
             _timer.Interval = SyncIntervallInMins*60*1000;
             // The interval is recomputed from SyncIntervallInMins on every tick, e.g. 15 minutes
             // gives 15 × 60 × 1000 = 900000 ms. The launch returns before the sync finishes, so
             // the next tick is counted from the launch, and a long run makes the next run wait on
             // syncLock.
             _timer.Start();
        }

        /// <summary>
        /// Returns as soon as the thread starts. Callers get no result and no exceptions, since the
        /// thread reports through the protocol, the ribbon and message boxes.
        /// </summary>
        internal void ExecuteAllSyncTasksInBackground()
        {
            Thread threadDelegate = new Thread(ExecuteAllSyncTasks);
            // The apartment state has to be set before Start, because the runtime rejects changing
            // it on a running thread. The sync thread works with Outlook objects and shows message
            // boxes.
            threadDelegate.SetApartmentState(ApartmentState.STA);
            threadDelegate.Start();
        }

        /// <summary>
        /// Runs every stored configuration in list order under syncLock. The ribbon is set to
        /// running at the start, and the finally block always restores the waiting state and
        /// re-enables the button. This includes the early return when sync is disabled, which
        /// happens before the running state is set.
        /// </summary>
        private void ExecuteAllSyncTasks()
        {
            lock (syncLock)
            {
                try
                {
                    //If the addin is disabled do not even do anything

                    if (!SyncEnabled)
                    {
                        AddToSessionProtocol("Synchronisation nicht ausgeführt, da AddIn disabled wurde.");
                        return;
                    }

                    // The button is disabled before any work, and the finally block re-enables it
                    // whether the run succeeds, returns early or throws.
                    SetSyncButtonEnabled(false);
                    SetSyncStatus(SyncState.Running);

                    // synching elements
                    Logger.Log(LogLevel.Info, "Scheduled synchronisation started.");
                    AddToSessionProtocol("Synchronisationsblock gestartet.");


                    // Configurations are reloaded on every run, so changes saved between runs take
                    // effect without restarting Outlook.
                    List<ConfigObjectHumanReadable> sectionConfigs = ConfigPersister.LoadConfig(false);
                    foreach (var config in sectionConfigs)
                    {
                        //Catch all exceptions of any contact syncing
                        try
                        {
                            //Check wether a folder exists
                            MAPIFolder folder = null;
                            // A folder counts as missing when lookup throws, returns null, or has
                            // an empty name. Such a configuration is marked Error, saved, reported
                            // in the protocol and in a modal box, and then skipped, and the
                            // remaining configurations still run.
                            bool targetFolderFound = true;
                            try
                            {
                                folder = Globals.ThisAddIn.Application.Session.GetFolderFromID(config.OutlookFolderId, config.OutlookFolderStoreId);

                                if (folder == null || folder.Name.Length == 0)
                                {
                                    targetFolderFound = false;
                                }
                            }
                            catch (Exception)
                            {
                                targetFolderFound = false;
                            }

                            if (!targetFolderFound)
                            {
                                config.ErrorState = ErrorState.Error;
                                ConfigPersister.UpdateSpecifiedConfigEntryWithErrorFields(config);
                                Logger.Log(LogLevel.Error, "Target Outlook-Folder '" + config.OutlookFolderName + "' is not accessable.");
                                string message = "Eine ihrer konfigurierten Synchronisationen kann nicht ausgeführt werden, da der zugehörige Outlook-Ordner '" +
                                                 config.OutlookFolderName + "' nicht existiert.";
                                AddToSessionProtocol(message);
                                // Modal on the sync thread, so the loop and the held lock wait
                                // until the user closes the box.
                                System.Windows.Forms.MessageBox.Show(message, "talriVel VertecOfficeConnector");
                                continue;
                            }

                            //update config to log that sync has started
                            config.SyncState = SyncState.Running;

                            // Used only to tag the log and protocol lines with the configured
                            // remote folder id.
                            string folderId = String.Format("(Vertec-Folder Id: {0})", config.VertecFolderId);

                            // Each object type is run only for the one-way direction handled here.
                            // A configuration whose object type and direction match no branch
                            // still reaches the success update below.
                            if (config.SyncObjectType == SyncObjectType.VertecAddress_OutlookContact)
                            {
                                if (config.SyncType == SyncType.VertecToOutlook)
                                {
                                    Logger.Log(LogLevel.Info, "Synching Vertec Contacts to Outlook Contacts started " + folderId + ".");
                                    AddToSessionProtocol("Synchronisiere Kontakte von Vertec nach Outlook: gestartet " + folderId + ".");
                                    SynchronizeContactsToOutlook(config);
                                    Logger.Log(LogLevel.Info, "Synching Vertec Contacts to Outlook Contacts ended " + folderId + ".");
                                    AddToSessionProtocol("Synchronisiere Kontakte von Vertec nach Outlook: beendet " + folderId + ".");
                                }
                            }

                            if (config.SyncObjectType == SyncObjectType.VertecActivity_OutlookTasks)
                            {
                                if (config.SyncType == SyncType.VertecToOutlook)
                                {
                                    Logger.Log(LogLevel.Info, "Synching Vertec Activities to Outlook Tasks started " + folderId + ".");
                                    AddToSessionProtocol("Synchronisiere Aktivitäten von Vertec in die Outlook-Aufgaben: gestartet " + folderId + ".");
                                    SynchronizeActivitiesToOutlookTasks(config);
                                    Logger.Log(LogLevel.Info, "Synching Vertec Activities to Outlook Tasks ended " + folderId + ".");
                                    AddToSessionProtocol("Synchronisiere Aktivitäten von Vertec in die Outlook-Aufgaben: beendet " + folderId + ".");
                                }
                            }

                            if (config.SyncObjectType == SyncObjectType.VertecActivity_OutlookCalendar)
                            {
                                if (config.SyncType == SyncType.VertecToOutlook)
                                {
                                    Logger.Log(LogLevel.Info, "Synching Vertec Activities to Outlook Calendar started " + folderId + ".");
                                    AddToSessionProtocol("Synchronisiere Aktivitäten von Vertec in den Outlook-Kalender: gestartet " + folderId + ".");
                                    SynchronizeActivitiesToOutlookCalendar(config);
                                    Logger.Log(LogLevel.Info, "Synching Vertec Activities to Outlook Calendar ended " + folderId + ".");
                                    AddToSessionProtocol("Synchronisiere Aktivitäten von Vertec in den Outlook-Kalender: beendet " + folderId + ".");
                                }
                            }

                            if (config.SyncObjectType == SyncObjectType.VertecAbsence_OutlookCalendar)
                            {
                                if (config.SyncType == SyncType.VertecToOutlook)
                                {
                                    Logger.Log(LogLevel.Info, "Synching Vertec Absences to Outlook Calendar started " + folderId + ".");
                                    AddToSessionProtocol("Synchronisiere Abwesenheiten von Vertec in den Outlook-Kalender: gestartet " + folderId + ".");
                                    SynchronizeAbsencesToOutlookCalendar(config);
                                    Logger.Log(LogLevel.Info, "Synching Vertec Absences to Outlook Calendar ended " + folderId + ".");
                                    AddToSessionProtocol("Synchronisiere Abwesenheiten von Vertec in den Outlook-Kalender: beendet " + folderId + ".");
                                }
                            }

                            //update config to log that sync has ende
                            config.LogMessage = String.Format("Last succesful sync: {0}, {1}", DateTime.Now, config.SyncObjectType.ToString());
                            // The successful outcome is persisted with a timestamped message
                            // naming the object type, and the sync state is set back to waiting.
                            config.SyncState = SyncState.Waiting;
                            config.ErrorState = ErrorState.Successful;
                            ConfigPersister.UpdateSpecifiedConfigEntryWithErrorFields(config);
                        }
                        catch (Exception ex)
                        {
                            // The failing configuration is stored as Error with the full exception
                            // text, and the failure is logged and added to the protocol. The
                            // rethrow then ends the loop, so configurations later in the list are
                            // not run in this block.
                            config.SyncState = SyncState.Waiting;
                            config.ErrorState = ErrorState.Error;

                            string message = string.Format("{0}", ex);
                            config.LogMessage = message;

                            ConfigPersister.UpdateSpecifiedConfigEntryWithErrorFields(config);
                            Logger.Log(LogLevel.Error, "Uncatched Exception: " + ex);
                            AddToSessionProtocol(string.Format("Unbekannter Fehler: {0}", ex));

                            //Sets the traffic light and writes the error to the session protocol, and then
                            //passes the exeception on to the upper method, where the script gets stopped.
                            throw;
                        }
                    }

                    Logger.Log(LogLevel.Info, "Scheduled synchronisation finished.");
                }
                catch (Exception ex)
                {
                    // Catches the rethrown per-configuration error, or any failure in loading the
                    // configurations, and shows it in a modal box before the finally block resets
                    // the ribbon.
                    MessageBox.Show("Es trat der folgende Fehler im talriVel VertecOfficeConnector auf: " + ex, "talriVel VertecOfficeConnector");
                }
                finally
                {
                    this.SetSyncStatus(SyncState.Waiting);
                    AddToSessionProtocol("Synchronisationsblock beendet.");

                    SetSyncButtonEnabled(true);
                }
            }
        }

        /// <summary>
        /// Does nothing silently when no ribbon is registered, unlike SetSyncStatus, which shows a
        /// box.
        /// </summary>
        private void SetSyncButtonEnabled(bool enabled)
        {
            if (_ourRibbon != null)
            {
                _ourRibbon.SetSyncButtonEnabled(enabled);
            }
        }

        /// <summary>
        /// Fetches the contacts for one configuration page by page into a single list, and starts
        /// the synchronizer only if every page came back successful. Because the whole list is
        /// collected first, a failure mid-way leaves the Outlook folder untouched.
        /// </summary>
        private void SynchronizeContactsToOutlook(ConfigObjectHumanReadable config)
        {
            // Replaces the process-wide validation callback for all later HTTPS requests in this
            // process. The callback accepts a certificate when chain errors are its only policy
            // errors, and rejects it on a name mismatch or a missing certificate.
            if (AcceptSelfSignedCerts)
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
            }

            // Paging state. pageNumber and LastIdOfPreviousPage are null on the first request and
            // are filled from each successful response, and doSyncCalls turns false on an
            // unsuccessful one.
            bool moreWebRequiredForThisSection = true;
            int? pageNumber = null;
            long? LastIdOfPreviousPage = null;
            bool doSyncCalls = true;

            List<Contact> contacts = new List<Contact>();

            while (moreWebRequiredForThisSection)
            {
                //Setting up the web request
                //setting up URL
                Uri baseUrl = new Uri(MailConnectorUrl);
                // Resolved relative to the base, so a base URL ending in a slash keeps its last
                // path segment. Without the trailing slash, that segment is replaced by
                // "contacts".
                Uri getContactUri = new Uri(baseUrl, "contacts/getcontacts");
                var request = (HttpWebRequest)WebRequest.Create(getContactUri);
                // TimeSpan(days, hours, minutes, seconds, milliseconds), so the timeout is
                // Constants.RequestTimeOutInMins minutes in milliseconds.
                request.Timeout = (int)new TimeSpan(0, 0, Constants.RequestTimeOutInMins, 0, 0).TotalMilliseconds;
                request.ContentType = "application/json";
                request.Method = "POST";

                // Each OCL expression from the configuration is forwarded in its original order,
                // and none are sent when the configuration has no expression maps.
                List<AdditionalExpressionDto> additionalExpressions = new List<AdditionalExpressionDto>();

                if (config.ExpressionMapsFromVertec != null)
                {
                    //adding additional OCL expressions from config
                    foreach (var map in config.ExpressionMapsFromVertec)
                    {
                        additionalExpressions.Add(new AdditionalExpressionDto() { Expression = map.OclExpression });
                    }
                }

                GetContactFolderRequest getContactsRequest = new GetContactFolderRequest
                {
                    Username = Username,
                    Password = Password,
                    ContactFolderId = config.VertecFolderId,
                    AdditionalExpressionDtos = additionalExpressions,
                    PageNo = pageNumber,
                    LastElementIdLastPage = LastIdOfPreviousPage
                };



                //Sending the result to server
                Logger.Log(LogLevel.Info, "Fetching Vertec Contacts from VertecOfficeConnector.");

                // The writer is disposed before GetResponse, so the whole JSON body is flushed and
                // the request stream closed before the response is read.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    string requestJson = JsonConvert.SerializeObject(getContactsRequest);
                    streamWriter.Write(requestJson);
                }

                // An HTTP error status or a timeout throws here and reaches the per-configuration
                // catch in ExecuteAllSyncTasks; nothing here retries.
                var httpResponse = (HttpWebResponse)request.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                    GetContactFolderResponse getContactsResponse = JsonConvert.DeserializeObject<GetContactFolderResponse>(result);

                    Logger.Log(LogLevel.Info, "Fetched Vertec Contacts from VertecOfficeConnector.");

                    if (getContactsResponse.Successful)
                    {
                        // The loop continues only while the service reports more pages. The id of
                        // this page's last contact is sent as the cursor for the next request, and
                        // an empty page keeps the previous cursor.
                        moreWebRequiredForThisSection = getContactsResponse.hasMorePages;
                        if (getContactsResponse.Contacts.Any())
                        {
                            LastIdOfPreviousPage = getContactsResponse.Contacts.Last().Id;
                        }

                        // Page counting. The first successful response sets pageNumber to 2, and
                        // each later one adds 1. So after the first, second and third pages the
                        // value is 2, 3 and 4, and the protocol shows pageNumber - 1, which is 1,
                        // 2 and 3.
                        if (pageNumber != null)
                        {
                            pageNumber++;
                        }
                        else
                        {
                            //First query returns pagenumber 2 ready for consumption of further pages
                            pageNumber = 2;
                        }

                        //Issuing a restart is not really an error, so the page number is reset and the contacts queried are
                        //reset, so that the complete list is just re-downloaded.
                        string statusMessage;


                        // When the service reports a restart, everything collected so far is
                        // dropped and counting resumes as if this were page 1. The contacts of
                        // this response are still added below, as the new first page.
                        if (getContactsResponse.restarted)
                        {
                            pageNumber = 2;
                            contacts = new List<Contact>();
                            statusMessage = "Das Abholen der Vertec-Kontakte wurde mit Seite 1 neu gestartet, da in Vertec die Auflistung geändert wurde.";
                        }
                        else
                        {
                            statusMessage = string.Format("Vertec-Kontakte (Seite {0}) erfolgreich abgeholt.", pageNumber - 1);
                        }

                        // A note that another page follows is added to the same protocol line.
                        if (moreWebRequiredForThisSection)
                        {
                            statusMessage += " Es gibt eine weitere Seite.";
                        }

                        AddToSessionProtocol(statusMessage);

                        // Pages are appended in the order received, so the synchronizer gets all
                        // pages as one list.
                        contacts.AddRange(getContactsResponse.Contacts);
                    }
                    else
                    {
                        // Stops paging and suppresses the sync. Contacts from earlier successful
                        // pages are discarded with the list.
                        AddToSessionProtocol("Das Abholen der Vertec-Kontakte lieferte eine nicht erfolgreiche Antwort."
                                           );
                        Logger.Log(LogLevel.Warning, "Fetching Vertec Contacts returned an unsuccessful response.");
                        moreWebRequiredForThisSection = false;
                        doSyncCalls = false;
                    }
                }

            }

            if (doSyncCalls)
            {
                AddToSessionProtocol("Synchronisationsvorgang gestartet.");
                SynchronizeContacts(contacts, config);
            }
        }

        /// <summary>
        /// Single, unpaged request for the activities of the configured folder, with a fixed
        /// 15-minute timeout (900000 ms). The list is synced into tasks only on a successful
        /// response; otherwise the service's error message goes to the protocol and the log.
        /// </summary>
        private void SynchronizeActivitiesToOutlookTasks(ConfigObjectHumanReadable config)
        {
            if (AcceptSelfSignedCerts)
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
            }

            //Setting up the web request
            //setting up URL
            Uri baseUrl = new Uri(MailConnectorUrl);
            // Same relative resolution as the contact URI, so a trailing slash on the base URL
            // decides whether its last segment is kept.
            Uri getActivitiesUri = new Uri(baseUrl, "activities/getactivities");
            var request = (HttpWebRequest)WebRequest.Create(getActivitiesUri);
            request.Timeout = (int)new TimeSpan(0, 0, 15, 0, 0).TotalMilliseconds;
            request.ContentType = "application/json";
            request.Method = "POST";

            List<AdditionalExpressionDto> additionalExpressions = new List<AdditionalExpressionDto>();

            if (config.ExpressionMapsFromVertec != null)
            {
                //adding additional OCL expressions from config
                foreach (var map in config.ExpressionMapsFromVertec)
                {
                    additionalExpressions.Add(new AdditionalExpressionDto() { Expression = map.OclExpression });
                }
            }

            GetActivityFolderRequest getActivityRequest = new GetActivityFolderRequest
            {
                Username = Username,
                Password = Password,
                ActivityFolderId = config.VertecFolderId,
                AdditionalExpressionDtos = additionalExpressions
            };



            //Sending the result to server
            Logger.Log(LogLevel.Info, "Fetching Vertec Activities from VertecOfficeConnector.");

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                string requestJson = JsonConvert.SerializeObject(getActivityRequest);
                streamWriter.Write(requestJson);
            }

            // Transport or HTTP status failures throw here to the per-configuration handler. An
            // unsuccessful answer in the body is only logged, and the configuration is still
            // marked successful afterwards.
            var httpResponse = (HttpWebResponse)request.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                var result = streamReader.ReadToEnd();
                GetActivityFolderResponse getActivityResponse = JsonConvert.DeserializeObject<GetActivityFolderResponse>(result);

                Logger.Log(LogLevel.Info, "Fetched Vertec Activities from VertecOfficeConnector.");

                if (getActivityResponse.Successful)
                {
                    SynchronizeActivitiesToOlTask(getActivityResponse.Activities, config);
                }
                else
                {
                    AddToSessionProtocol(
                        "Das Abholen der Vertec-Aktivitäten lieferte eine nicht erfolgreiche Antwort: " + getActivityResponse.ErrorMessage);
                    Logger.Log(LogLevel.Warning, "Fetching Vertec Activities returned an unsuccessful response: " + getActivityResponse.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Same request as SynchronizeActivitiesToOutlookTasks, to the same endpoint with the same
        /// body, but the result goes to the calendar synchronizer.
        /// </summary>
        private void SynchronizeActivitiesToOutlookCalendar(ConfigObjectHumanReadable config)
        {
            if (AcceptSelfSignedCerts)
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
            }

            //Setting up the web request
            //setting up URL
            Uri baseUrl = new Uri(MailConnectorUrl);
            Uri getActivitiesUri = new Uri(baseUrl, "activities/getactivities");
            var request = (HttpWebRequest)WebRequest.Create(getActivitiesUri);
            request.Timeout = (int)new TimeSpan(0, 0, 15, 0, 0).TotalMilliseconds;
            request.ContentType = "application/json";
            request.Method = "POST";

            List<AdditionalExpressionDto> additionalExpressions = new List<AdditionalExpressionDto>();

            if (config.ExpressionMapsFromVertec != null)
            {
                //adding additional OCL expressions from config
                foreach (var map in config.ExpressionMapsFromVertec)
                {
                    additionalExpressions.Add(new AdditionalExpressionDto() { Expression = map.OclExpression });
                }
            }

            GetActivityFolderRequest getActivityRequest = new GetActivityFolderRequest
            {
                Username = Username,
                Password = Password,
                ActivityFolderId = config.VertecFolderId,
                AdditionalExpressionDtos = additionalExpressions
            };



            //Sending the result to server
            Logger.Log(LogLevel.Info, "Fetching Vertec Activities from VertecOfficeConnector.");

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                string requestJson = JsonConvert.SerializeObject(getActivityRequest);
                streamWriter.Write(requestJson);
            }

            var httpResponse = (HttpWebResponse)request.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                var result = streamReader.ReadToEnd();
                GetActivityFolderResponse getActivityResponse = JsonConvert.DeserializeObject<GetActivityFolderResponse>(result);

                Logger.Log(LogLevel.Info, "Fetched Vertec Activities from VertecOfficeConnector.");

                if (getActivityResponse.Successful)
                {
                    SynchronizeActivitiesToOlCalendar(getActivityResponse.Activities, config);
                }
                else
                {
                    AddToSessionProtocol(
                        "Das Abholen der Vertec-Aktivitäten lieferte eine nicht erfolgreiche Antwort: " + getActivityResponse.ErrorMessage);
                    Logger.Log(LogLevel.Warning, "Fetching Vertec Activities returned an unsuccessful response: " + getActivityResponse.ErrorMessage);
                }

            }
        }

        /// <summary>
        /// Same request pattern for absences, sent to the absences endpoint. It passes the list to
        /// the absence calendar synchronizer only on a successful response.
        /// </summary>
        private void SynchronizeAbsencesToOutlookCalendar(ConfigObjectHumanReadable config)
        {
            if (AcceptSelfSignedCerts)
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
            }

            //Setting up the web request
            //setting up URL
            Uri baseUrl = new Uri(MailConnectorUrl);
            Uri getAbsencesUri = new Uri(baseUrl, "activities/getabsences");
            var request = (HttpWebRequest)WebRequest.Create(getAbsencesUri);
            request.Timeout = (int)new TimeSpan(0, 0, 15, 0, 0).TotalMilliseconds;
            request.ContentType = "application/json";
            request.Method = "POST";

            List<AdditionalExpressionDto> additionalExpressions = new List<AdditionalExpressionDto>();

            if (config.ExpressionMapsFromVertec != null)
            {
                //adding additional OCL expressions from config
                foreach (var map in config.ExpressionMapsFromVertec)
                {
                    additionalExpressions.Add(new AdditionalExpressionDto() { Expression = map.OclExpression });
                }
            }

            GetAbsencesFolderRequest getAbsenceRequest = new GetAbsencesFolderRequest
            {
                Username = Username,
                Password = Password,
                AbsencesFolderId = config.VertecFolderId,
                AdditionalExpressionDtos = additionalExpressions
            };



            //Sending the result to server
            Logger.Log(LogLevel.Info, "Fetching Vertec Absences from VertecOfficeConnector.");

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                string requestJson = JsonConvert.SerializeObject(getAbsenceRequest);
                streamWriter.Write(requestJson);
            }

            var httpResponse = (HttpWebResponse)request.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                var result = streamReader.ReadToEnd();
                GetAbsencesFolderResponse getAbsencesResponse = JsonConvert.DeserializeObject<GetAbsencesFolderResponse>(result);

                Logger.Log(LogLevel.Info, "Fetched Vertec Absences from VertecOfficeConnector.");

                if (getAbsencesResponse.Successful)
                {
                    SynchronizeAbsencesToOlCalendar(getAbsencesResponse.Absences, config);
                }
                else
                {
                    this.AddToSessionProtocol(
                        "Das Abholen der Vertec-Abwesenheiten lieferte eine nicht erfolgreiche Antwort: " + getAbsencesResponse.ErrorMessage);
                    Logger.Log(LogLevel.Warning, "Fetching Vertec Absences returned an unsuccessful response: " + getAbsencesResponse.ErrorMessage);
                }

            }
        }

        /// <summary>
        /// Nothing is released on shutdown; the timer and any running sync thread are left to the
        /// process ending.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Wires the startup and shutdown handlers to the add-in's lifecycle events.
        /// </summary>
        private void InternalStartup()
        {
            Startup += (this.ThisAddIn_Startup);
            Shutdown += (this.ThisAddIn_Shutdown);
        }
    }
}
