/*
 * Entry point for the Exchange sync executable. The first argument picks an action: write a sample
 * config, store Exchange or Vertec credentials in the Windows Credential Manager, run one sync,
 * install or uninstall the service, or run the service in the console. With no argument in a
 * non-interactive session, the Windows service is handed to the service control manager.
 * Credential entry loads the configuration, prompts on the console, stores the pair, then sets the
 * section's flag and writes the configuration back. The remaining static helpers call Exchange Web
 * Services directly and all share one lazily built ExchangeService held in _service.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Exchange.WebServices.Data;
using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using talriVel.VertecOfficeConnector.ExchangeSync.Sync;
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.WindowsService;
using talriVel.VertecOfficeConnector.ExchangeSync.SecureCredentials;
using System.Security;
using ExchangeOnlineSync = talriVel.VertecOfficeConnector.ExchangeSync.ExchangeOnlineSync;

namespace talriVel.VertecOfficeConnector.ExchangeSync
{
    class Program

    {
        /// <summary>
        /// Created by GetService on first use and reused by every helper. The helpers that
        /// impersonate a mailbox set ImpersonatedUserId on this shared instance, so the
        /// impersonation stays in effect for later callers.
        /// </summary>
        private static ExchangeService _service;
        static void Main(string[] args)
        {
            // Within Main only TestRun uses this logger; the service creates its own in OnStart.
            LoggingService loggingService = new LoggingService();
            // Built before the switch so RunInteractive and ServiceBase.Run get the same instance;
            // constructing it only runs InitializeComponent, which sets the service name, so no
            // sync starts here.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new ExchangeSyncWindowsService() };
            bool SwitchWasFound = false;
            if (args.Length > 0)
            {
                // Only the first argument is matched, case-insensitively through ToLower. Later
                // arguments are left to the action, as TestRun does with --force, and an unknown
                // switch matches no case and ends in the usage text.
                switch (args[0].ToLower())
                {
                    // This case and the next three set SwitchWasFound and break instead of
                    // returning, so control still reaches the service-dispatch check after the
                    // switch.
                    case "--createsampleconfig":
                        CreateSampleConfig();
                        SwitchWasFound = true;
                        break;
                    case "--enterexchangepwd":
                        EnterExchangePassword();
                        SwitchWasFound = true;
                        break;
                    case "--entervertecpwd":
                        EnterVertecCredentials();
                        SwitchWasFound = true;
                        break;
                    case "--testrun":
                        TestRun(loggingService, args);
                        SwitchWasFound = true;
                        break;
                    case "--install":
                        var service = new ExchangeSyncWindowsService();
                        // Install and uninstall return right away, so they skip both the service
                        // dispatch and the usage text.
                        service.InstallService();
                        Console.WriteLine("=====================================================================");
                        Console.WriteLine("Windows Service installed successfully.");
                        Console.WriteLine("=====================================================================");
                        return;
                    case "--uninstall":
                        var service2 = new ExchangeSyncWindowsService();
                        service2.UninstallService();
                        Console.WriteLine("=====================================================================");
                        Console.WriteLine("Windows Service uninstalled successfully.");
                        Console.WriteLine("=====================================================================");
                        return;
                    case "--runinteractive":
                        // Outside an interactive session this switch does nothing and returns, so
                        // it never falls through to ServiceBase.Run.
                        // Mono reports no user-interactive session at all, so a console that is not redirected
                        // counts as interactive too.
                        if (Environment.UserInteractive || !Console.IsInputRedirected)
                        {
                            Console.WriteLine("=====================================================================");
                            Console.WriteLine("Running in interactive mode.");
                            Console.WriteLine("=====================================================================");
                            RunInteractive(ServicesToRun);
                        }
                        return;
                }
            }
            // Reached with no argument, with an unknown switch, or after one of the four actions
            // that break; when the session is not interactive, as under the service control
            // manager, ServiceBase.Run blocks here until the service stops.
            if (!Environment.UserInteractive)
            {
                ServiceBase.Run(ServicesToRun);
            }
            // SwitchWasFound stays false for no argument or an unknown one, so the usage text is
            // printed; in a non-interactive session this happens only after ServiceBase.Run has
            // returned.
            if (!SwitchWasFound)
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("--createsampleconfig: creates an empty config as a template");
                Console.WriteLine("--enterexchangepwd:  retrieves the exchange password and stores it into Microsoft Credential Manager");
                Console.WriteLine("--entervertecpwd:    retrieves the Vertec password and stores it into Microsoft Credential Manager");
                Console.WriteLine("--testrun:           syncs once and exits");
                Console.WriteLine("--runinteractive:    runs interactive in console");
                Console.WriteLine("--install:           installs a windows service, which syncs in the background");
                Console.WriteLine("--uninstall:         uninstalls the windows service");
                Console.WriteLine("--force:             optional parameter for --testrun to update also unchanged items");
            }
        }

        /// <summary>
        /// OnStart and OnStop are protected, so they are looked up on ServiceBase by reflection;
        /// invoking that base MethodInfo on an instance dispatches to the override. Services start
        /// in array order, the method blocks on a key press, stops them in the same order and waits
        /// one second before returning.
        /// </summary>
        private static void RunInteractive(ServiceBase[] servicesToRun)
        {
            var onStartMethod = typeof(ServiceBase).GetMethod("OnStart", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);

                // OnStart gets an empty argument array, as when no start parameters are passed; an
                // exception thrown inside OnStart arrives here wrapped in a
                // TargetInvocationException.
                onStartMethod.Invoke(service, new object[] { new string[] { } });

                Console.Write("Started");
            }

            Console.WriteLine();
            Console.WriteLine();

            Console.WriteLine("Press any key to stop the services and end the process...");
            Console.ReadKey();
            Console.WriteLine();

            var onStopMethod = typeof(ServiceBase).GetMethod("OnStop", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Stopping {0}...", service.ServiceName);

                // OnStop takes no parameters, so null is passed as the argument array.
                onStopMethod.Invoke(service, null);

                Console.WriteLine("Stopped");
            }


            Console.WriteLine("All services stopped.");
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Runs one sync in the console with the same steps as the service's timer run:
        /// FetchVertecSyncConfig, LoadConfig, choose the sync manager, Sync. Any exception is
        /// logged instead of rethrown, and the finish message is logged either way.
        /// </summary>
        private static void TestRun(LoggingService loggingService, string[] args)
        {
            loggingService.Log(LogSeverity.Information, "Testrun initiated.");
            try
            {
                bool forceMode = false;
                forceMode = GetForceModeFromArgs(loggingService, args);
                var configManager = new ConfigManager();
                configManager.FetchVertecSyncConfig();
                var config = configManager.LoadConfig();

                var syncManager = SyncManagerFactory.GetSyncManager(loggingService, config);
                // With forceMode true, per the usage text, unchanged items are updated too; the
                // service's timer run always passes false.
                syncManager.Sync(forceMode);
            }
            catch (Exception ex)
            {
                loggingService.Log(LogSeverity.Error, "Unexpected exception", ex);
            }
            loggingService.Log(LogSeverity.Information, "Testrun finished.");
        }

        /// <summary>
        /// Only the second argument is checked, and only for the exact case-sensitive string
        /// "--force", unlike the first argument; "--testrun --FORCE" leaves force mode off.
        /// </summary>
        private static bool GetForceModeFromArgs(LoggingService loggingService, string[] args)
        {
            bool forceMode = false;
            if (args.Length > 1 && args[1] == "--force")
            {
                forceMode = true;
                loggingService.Log(LogSeverity.Information, "Force mode activated.");
            }

            return forceMode;
        }

        /// <summary>
        /// Needs a loadable configuration with an ExchangeCredentials section, otherwise it prints
        /// a hint and returns without prompting. The flag is set and the configuration written only
        /// after the credentials were stored, so an exception while storing leaves the file
        /// unchanged.
        /// </summary>
        private static void EnterExchangePassword()
        {
            var configManager = new ConfigManager();
            Configuration config;

            // Load and validate configuration
            try
            {
                config = configManager.LoadConfig();
            }
            catch (Exception)
            {
                Console.WriteLine("Configuration could not be loaded. Maybe create an empty configuration with --createsampleconfig first.");
                return;
            }

            if (config.ExchangeCredentials == null)
            {
                Console.WriteLine("The configuration does not contain a section for the Exchange-Credentials. Maybe create an empty configuration with --createsampleconfig first.");
                return;
            }

            // Request and store credentials
            RequestAndStoreCredentials("talriVel VertecOfficeConnector Exchange Credentials");

            // Update configuration
            config.ExchangeCredentials.RetrieveCredentialsFromCredentialManager = true;
            // Writes back the whole configuration as loaded, with only the flag changed in memory.
            configManager.WriteConfig(config);
        }

        /// <summary>
        /// Same flow as EnterExchangePassword, for the VertecCredentials section and the Vertec
        /// target name.
        /// </summary>
        private static void EnterVertecCredentials()
        {
            var configManager = new ConfigManager();
            Configuration config;

            try
            {
                config = configManager.LoadConfig();
            }
            catch (Exception)
            {
                Console.WriteLine("Configuration could not be loaded. Maybe create an empty configuration with --createsampleconfig first.");
                return;
            }

            if (config.VertecCredentials == null)
            {
                Console.WriteLine("The configuration does not contain a section for the Vertec-Credentials. Maybe create an empty configuration with --createsampleconfig first.");
                return;
            }

            // Request and store credentials
            RequestAndStoreCredentials("talriVel VertecOfficeConnector Vertec Credentials");
            
            // Update configuration
            config.VertecCredentials.RetrieveCredentialsFromCredentialManager = true;
            configManager.WriteConfig(config);
        }

        /// <summary>
        /// Reads the user name and then the password key by key without echo, printing one asterisk
        /// per key, Enter included, so the user name is masked too. The target name is shown in the
        /// prompt and used as the Credential Manager target; the literals both callers pass equal
        /// the strings in Constants.
        /// </summary>
        private static void RequestAndStoreCredentials(string targetName)
        {
            string userName = string.Empty;
            Console.WriteLine("Please enter the Username for '" + targetName + "':");
            ConsoleKeyInfo key;
            do
            {
                key = Console.ReadKey(true);

                if (key.Key != ConsoleKey.Enter)
                {
                    // Each key's character is appended as is; Enter ends the loop and is never
                    // added.
                    userName += key.KeyChar.ToString(); ;
                }
                Console.Write("*");
            } while (key.Key != ConsoleKey.Enter);
            Console.WriteLine();


            // The password goes straight into a SecureString and is never built as a plain string
            // here, unlike the user name, which the next prompt shows.
            SecureString password = new SecureString();
            Console.WriteLine("Please enter the Password for Username '" + userName + "':");
            do
            {
                key = Console.ReadKey(true);

                if (key.Key != ConsoleKey.Enter)
                {
                    password.AppendChar(key.KeyChar);
                }
                Console.Write("*");
            } while (key.Key != ConsoleKey.Enter);
            Console.WriteLine();

            // Store Password in Windows Credential Manager
            var _manager = new CredentialManager();
            _manager.StoreCredential(targetName, userName, password);
        }

        /// <summary>
        /// Prints the path where ConfigManager.CreateSampleConfig wrote the template.
        /// </summary>
        private static void CreateSampleConfig()
        {
            var configManager = new ConfigManager();
            string configPath = configManager.CreateSampleConfig();
            Console.WriteLine("Sample configuration created at '" + configPath + "'.");
        }

        /// <summary>
        /// Searches the whole folder tree below the mailbox root (deep traversal) for a folder
        /// whose Id equals folderId; the view holds one entry and asks only for ids, so at most one
        /// match is returned.
        /// </summary>
        private static void GetFolderById(string folderId)
        {
            Folder folder = Folder.Bind(GetService(), WellKnownFolderName.Root);
            folder.Load();

            FolderView view = new FolderView(1)
            {
                Traversal = FolderTraversal.Deep,
                PropertySet = new PropertySet(BasePropertySet.IdOnly)
            };


            SearchFilter sfFolderSearchFilter = new SearchFilter.IsEqualTo(FolderSchema.Id, folderId);

            foreach (Folder match in folder.FindFolders(sfFolderSearchFilter, view))
                Console.WriteLine($"\nName: {match.DisplayName}\n  Id: {match.Id?.ToString()}");
        }

        /// <summary>
        /// Lists calendar items of the mailbox at emailOfUser whose VertecBoldId is greater than
        /// zero, 100 per page. Each request asks for pageSize + 1 items but the offset grows by
        /// pageSize, so a page's last item should come back first on the next; another first item
        /// means the calendar changed between requests. Sorting by item id keeps that order stable.
        /// </summary>
        private static void GetAppointmentsWithVertecId(string emailOfUser)
        {
            ExchangeService service = GetService();
            // Set on the shared cached service, so later requests made through GetService also act
            // as this mailbox.
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, emailOfUser);

            var calendar = Folder.Bind(service, WellKnownFolderName.Calendar, new PropertySet(BasePropertySet.IdOnly));
            var vertecIdProp = GetVertecIdUserProperty();
            // An And collection with one condition matches the same items as that condition alone.
            var filter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, new SearchFilter[] {
                new SearchFilter.IsGreaterThan(vertecIdProp, 0)
                });


            // This is the offset from where to start fetching items
            int pageSize = 100;
            int offset = 0;
            // With pageSize 100: offset 0 fetches items 0 to 100, prints 0 to 99 and remembers
            // item 100 as lastId; the offset then becomes 100, so the next page starts at item
            // 100, which the check below compares.
            var view = new ItemView(pageSize + 1, offset)
            {
                PropertySet = new PropertySet(BasePropertySet.FirstClassProperties,
                                  new PropertyDefinitionBase[] { vertecIdProp }),
                OrderBy = { { ItemSchema.Id, SortDirection.Ascending } },
                Traversal = ItemTraversal.Shallow
            };

            bool more = true;
            ItemId lastId = null;
            while (more)
            {
                try
                {
                    // The item properties that are returned by the call below are only those 
                    // set as defaults in the PropertySet
                    FindItemsResults<Item> findResults = service.FindItems(calendar.Id, filter, view);

                    // Set the Offset for the next call
                    more = findResults.MoreAvailable;
                    // Runs only from the second page on, and only while the current page still
                    // reports more items.
                    if (more && lastId != null)
                    {
                        if (findResults.Items.First().Id.UniqueId != lastId.UniqueId)
                        {
                            Console.WriteLine("The collection has changed while paging. Some results may be missed.");
                        }
                    }
                    if (more)
                    {
                        view.Offset += pageSize;
                    }

                    lastId = findResults.Items.LastOrDefault()?.Id;

                    // Caps output at pageSize so the extra item is printed only once, on the next
                    // page; the last page prints it too.
                    int numItemsToShow = (findResults.Items.Count > pageSize && more) ? pageSize : findResults.Items.Count;

                    for (int i = 0; i < numItemsToShow; i++)
                    {
                        Item item = findResults.Items[i];
                        Console.WriteLine("Subject: {0}", item.Subject);
                        Console.WriteLine("Id: {0}\n", item.Id.ToString());
                        if (item.ExtendedProperties.Any(x => x.PropertyDefinition.Name == vertecIdProp.Name))
                        {
                            var vertecBoldId = (int)item.ExtendedProperties.First(x => x.PropertyDefinition.Name == vertecIdProp.Name).Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, on the first page as well, is printed and ends paging; nothing
                    // is rethrown.
                    Console.WriteLine("Exception while paging results: {0}", ex.Message);
                    more = false;
                }
            }
        }

        /// <summary>
        /// Saves an appointment from 09:00 to 11:00 local time today, tagged with VertecBoldId 1,
        /// to the calendar of the service's account or of the mailbox impersonated on the shared
        /// service, without sending invitations.
        /// </summary>
        private static void CreateAppointment()
        {
            Appointment appointment = new Appointment(GetService());

            // Set the properties on the appointment object to create the appointment.
            appointment.Subject = "Erstes Testkalendereintrag";
            appointment.Body = "The appointment is with Dr. Smith.";
            appointment.Start = DateTime.Today.AddHours(9);
            appointment.End = appointment.Start.AddHours(2);
            var vertecIdProp = GetVertecIdUserProperty();
            appointment.SetExtendedProperty(vertecIdProp, 1);
            // Save the appointment to your calendar.
            appointment.Save(SendInvitationsMode.SendToNone);
        }

        /// <summary>
        /// Named property "VertecBoldId" in the PublicStrings set, typed as an integer. Set,
        /// name and type must match wherever the property is read or written, or Exchange treats it
        /// as a different property.
        /// </summary>
        private static ExtendedPropertyDefinition GetVertecIdUserProperty()
        {
            ExtendedPropertyDefinition vertecIdProp = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings,
                                                                   "VertecBoldId", MapiPropertyType.Integer);
            return vertecIdProp;
        }

        /// <summary>
        /// Makes a single FindItems call for at most 50 calendar items of the impersonated mailbox
        /// whose subject differs from a fixed literal and reads each subject; later items are not
        /// fetched.
        /// </summary>
        private static void OpenPostbox(string emailOfUser)
        {
            ExchangeService service = GetService();
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, emailOfUser);
            var calendar = Folder.Bind(service, WellKnownFolderName.Calendar, new PropertySet(BasePropertySet.IdOnly));
            SearchFilter filter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, new SearchFilter[] {
                new SearchFilter.IsNotEqualTo(ItemSchema.Subject, "xx")
                });

            var view = new ItemView(50);
            var appointments = service.FindItems(calendar.Id, filter, view);
            foreach (Item item in appointments)
            {
                var name = item.Subject;
            }
        }

        /// <summary>
        /// Sends one fixed message to a fixed recipient through the cached service; Send does not
        /// keep a copy in Sent Items.
        /// </summary>
        private static void SendMail()
        {
            EmailMessage email = new EmailMessage(GetService());
            email.ToRecipients.Add("recipient@corp.example");
            email.Subject = "HelloWorld";
            email.Body = new MessageBody("This is the first email I've sent by using the EWS Managed API.");
            email.Send();
        }

        /// <summary>
        /// Builds the ExchangeService on the first call and returns the same instance after that.
        /// Endpoint, Exchange 2013 SP1 request version and credentials are set here directly, not
        /// read from the configuration, and tracing is on for every category.
        /// </summary>
        private static ExchangeService GetService()
        {
            if (_service == null)
            {
                ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
                service.Url = new Uri("https://exchange.corp.example/ews/Exchange.asmx");
                service.TraceEnabled = true;
                service.TraceFlags = TraceFlags.All;
                service.Credentials = new WebCredentials("<username>", "<password>");

                _service = service;
            }
            return _service;
        }
    }
}
