/*
 * Builds the dependency container, starts the web admin at the WebUIUrl app setting plus a
 * background thread that runs mail delivery on a timer, then blocks until Ctrl+C. Start must run
 * before Stop, because Stop joins the thread that Start creates. The web server receives the
 * shared container, and each polling run opens its own lifetime scope from it. One stop event ends
 * the loop's wait early.
 */
using Autofac;
using log4net.Config;
using System;
using System.Configuration;
using System.Net.Http;
using System.Threading;
using talriVel.ImapDropBox.Shared;

namespace talriVel.ImapDropBox.WebUI
{
    /// <summary>
    /// The service's start: the web admin on AppSettings WebUIUrl, and while ActivateImapPolling is
    /// on, one delivery run every ImapPollIntervallInMin minutes. Ctrl+C stops both.
    /// </summary>
    public class Program
    {
        readonly IContainer _container;
        readonly ILoggingService _loggingService;
        readonly Startup _startup;
        /// <summary>
        /// Set by Stop; the poll loop waits on it between runs, so setting it cuts a pending wait
        /// short instead of sleeping out the interval.
        /// </summary>
        readonly ManualResetEvent _stop = new ManualResetEvent(false);
        Thread _pollThread;

        public static void Main()
        {
            XmlConfigurator.Configure();
            var program = new Program(BuildContainer());
            program.Start(ConfigurationManager.AppSettings["WebUIUrl"]);
            var stopRequested = new ManualResetEvent(false);
            // Cancelling the event keeps the process alive after Ctrl+C, so Stop can join the poll
            // thread and then shut down the web server.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopRequested.Set(); };
            stopRequested.WaitOne();
            program.Stop();
        }

        public static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();
            builder.Register(c => new HttpClient()).SingleInstance();
            // Data store and postman are per scope and externally owned, so disposing a poll scope
            // does not dispose them.
            builder.RegisterType<DataStoreImpl.DataStore>().As<IDataStore>().InstancePerLifetimeScope().ExternallyOwned();
            builder.RegisterType<LoggingServiceImpl.LoggingService>().As<ILoggingService>();
            builder.RegisterType<VertecConnectionImpl.VertecConnection>().As<IVertecConnection>();
            builder.RegisterType<LicenseValidatorImpl.LicenseValidator>().As<ILicenseValidator>();
            builder.RegisterType<LicenseValidatorImpl.LicenseService>().As<ILicenseService>();
            builder.RegisterType<ImapPostmanImpl.ImapPostman>().As<IImapPostman>().InstancePerLifetimeScope().ExternallyOwned();
            return builder.Build();
        }

        public Program(IContainer container)
        {
            _container = container;
            _loggingService = container.Resolve<ILoggingService>();
            _startup = new Startup(_loggingService);
        }

        public void Start(string webUIUrl)
        {
            _startup.StartWebServer(webUIUrl, _container);
            _pollThread = new Thread(Poll) { IsBackground = true };
            _pollThread.Start();
        }

        public void Stop()
        {
            _stop.Set();
            _pollThread.Join();
            _startup.StopWebServer();
        }

        void Poll()
        {
            // Used until the first successful configuration read; a failed run keeps the last
            // interval it had.
            int intervalInMin = 5;
            do
            {
                try
                {
                    // A new scope per run: the postman picks its mailbox connector from the
                    // configuration when it is created.
                    using (var scope = _container.BeginLifetimeScope())
                    {
                        var config = scope.Resolve<IDataStore>().RetrieveConfiguration();
                        // At least one minute, so a stored 0 or -3 gives a 1-minute wait rather
                        // than a tight loop.
                        intervalInMin = Math.Max(1, config.ImapPollIntervallInMin);
                        if (config.ActivateImapPolling)
                        {
                            scope.Resolve<IImapPostman>().DeliverMailsToVertec();
                        }
                    }
                }
                catch (Exception e)
                {
                    _loggingService.Log(LogSeverity.Error, "Abruf des Postfachs fehlgeschlagen.", e);
                }
            }
            while (!_stop.WaitOne(TimeSpan.FromMinutes(intervalInMin)));
        }
    }
}
