// The start of the mail-order service: configures logging, creates the real classes
// into one container, migrates the data store, loads the scheduler's jobs and serves the web UI on AppSettings
// WebUIUrl until Ctrl+C, then stops all of it.
using System;
using System.Configuration;
using System.Threading;
using Autofac;
using log4net.Config;
using talriVel.MailMonkey.Core.Bounces;
using talriVel.MailMonkey.Core.ExecutingEngine;
using talriVel.MailMonkey.Core.Parser;
using talriVel.MailMonkey.Core.SchedulerImpl;
using talriVel.MailMonkey.Data.DataStoreImpl;
using talriVel.MailMonkey.Data.DocumentStoreExtensions;
using talriVel.MailMonkey.Infrastructure.Shared;
using TemplateManagerImpl;

namespace talriVel.MailMonkey.UI.WebInterface
{
    public class Program
    {
        private IContainer _container;
        private Startup _startup;

        public static void Main()
        {
            var program = new Program();
            program.Start();
            var stop = new ManualResetEventSlim();
            // Setting Cancel keeps the process alive after Ctrl+C, so Main returns from the wait
            // and still runs Stop.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            program.Stop();
        }

        public void Start()
        {
            XmlConfigurator.Configure();
            // The LicenseUpdateUrl setting replaces the constant's default only when it is
            // present.
            Infrastructure.Shared.Constants.CloudPanelLicenseUpdateUrl = ConfigurationManager.AppSettings["LicenseUpdateUrl"] ?? Infrastructure.Shared.Constants.CloudPanelLicenseUpdateUrl;

            var builder = new ContainerBuilder();
            builder.RegisterType<LoggingService>().As<ILoggingService>().SingleInstance();
            // ExternallyOwned keeps the container from disposing the data store; Stop disposes it
            // explicitly after the container.
            builder.RegisterType<DataStore>().As<IDataStore>().SingleInstance().ExternallyOwned();
            builder.RegisterType<TemplateManager>().As<ITemplateManager>();
            builder.RegisterType<SharePointOnlineDocumentStore>();
            builder.RegisterType<AnzenDocumentStore>();
            // Each resolve or injection gets a new parser.
            builder.RegisterType<ParserEngine>().As<IHtmlParser>().InstancePerDependency();
            builder.RegisterType<MailMonkeyScheduler>().As<IMailMonkeyScheduler>().SingleInstance();
            builder.RegisterType<Engine>().As<IExecutingEngine>();
            builder.RegisterType<BounceRecognizer>().As<IBounceRecognizer>();
            builder.RegisterType<LicenseService>().As<ILicenseService>().SingleInstance();
            _container = builder.Build();

            var loggingService = _container.Resolve<ILoggingService>();
            // Migration runs before the scheduler and the web server are started.
            _container.Resolve<IDataStore>().Migrate();

            // The scheduler starts asynchronously (until then Reload fails on it); its jobs are loaded once it runs.
            var scheduler = _container.Resolve<IMailMonkeyScheduler>();
            // Only NullReferenceException is retried. Attempts 0 to 299 sleep 100 ms each, about
            // 30 seconds in all, and a failure on attempt 300 propagates. Any other exception
            // propagates at once.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    scheduler.Reload();
                    break;
                }
                catch (NullReferenceException) when (attempt < 300)
                {
                    Thread.Sleep(100);
                }
            }

            _startup = new Startup(loggingService);
            // The listen URL is read from the AppSettings key named by the constant.
            _startup.StartWebServer(ConfigurationManager.AppSettings[Infrastructure.Shared.Constants.AppConfigWebUIUrl], _container);
        }

        public void Stop()
        {
            // The web server stops before the container and the data store are disposed.
            _startup.StopWebServer();
            // The data store is resolved before the container is disposed, because a disposed
            // container cannot resolve it.
            var dataStore = _container.Resolve<IDataStore>();
            _container.Dispose();
            ((IDisposable)dataStore).Dispose();
        }
    }
}
