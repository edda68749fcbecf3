/*
 * Hosts the Nancy site through OWIN self-hosting. StartWebServer binds the given URLs and runs
 * Configuration, which adds Nancy to the pipeline and sets up the static AutoMapper maps between
 * shared data and view models. StopWebServer disposes the host and logs.
 */
using Autofac;
using Microsoft.Owin.Hosting;
using Owin;
using System;
using AutoMapper;
using talriVel.ImapDropBox.Shared;
using talriVel.ImapDropBox.WebUI.ViewModels;

namespace talriVel.ImapDropBox.WebUI
{
    public class Startup
    {
        IDisposable _webApp;
        readonly ILoggingService _loggingService;
        /// <summary>
        /// Static so code without a Startup instance can reach the service's container; it is
        /// assigned only after WebApp.Start returns.
        /// </summary>
        internal static IContainer _containerFromWindowsService;

        public Startup(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public void Configuration(IAppBuilder app)
        {
            app.UseNancy();
            InitializeAutomapper();
        }

        private void InitializeAutomapper()
        {
            Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<ConfigData, ConfigDataViewModel>();
                cfg.CreateMap<ConfigDataViewModel, ConfigData>();
                cfg.CreateMap<UsageInfo, UsageInfoViewModel>();
                cfg.CreateMap<UsageInfoBlock, UsageViewModel>();
            });
        }
        public void StartWebServer(string baseAddresses, IContainer containerFromWindowsService)
        {
            var opt = new StartOptions();
            var addresses = baseAddresses.Split(',');
            foreach (string address in addresses)
            {
                opt.Urls.Add(address);
            }
            _webApp = WebApp.Start(opt, Configuration);
            _loggingService.Log(LogSeverity.Information, $"Eingebauten Webserver auf {string.Join(" ,", addresses)} gestartet.");
            _containerFromWindowsService = containerFromWindowsService;
        }
        public void StopWebServer()
        {
            // Null-conditional, so stopping without a prior start only writes the log line.
            _webApp?.Dispose();
            _loggingService.Log(LogSeverity.Information, $"Eingebauten Webserver beendet.");
        }
    }
}
