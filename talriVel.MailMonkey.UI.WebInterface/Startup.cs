/*
 * Hosts the Nancy web interface in a self-hosted OWIN server. StartWebServer splits the configured
 * addresses, starts the server with Configuration as the OWIN startup callback, logs the start and
 * keeps the container handed in by the hosting service. Configuration adds Nancy to the pipeline
 * and sets up the global AutoMapper maps between data objects and view models. StopWebServer
 * disposes the running server and logs the stop.
 */
using AutoMapper;
using talriVel.MailMonkey.Infrastructure.Shared;
using Autofac;
using System;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Config;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.OrderLog;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using Nancy.Owin;
using Owin;
using Microsoft.Owin.Hosting;
using talriVel.MailMonkey.UI.WebInterface.ViewModels;

namespace talriVel.MailMonkey.UI.WebInterface
{
    public class Startup
    {
        private IDisposable _webApp;
        private ILoggingService _loggingService;
        /// <summary>
        /// Static, so it can be reached without access to the Startup instance. It is assigned only
        /// after WebApp.Start has returned.
        /// </summary>
        internal static IContainer _containerFromWindowsService;

        public Startup(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>
        /// Passed to WebApp.Start as the OWIN startup callback, so it runs when the server starts,
        /// not when the object is constructed.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            app.UseNancy();
            InitializeAutomapper();
        }

        private void InitializeAutomapper()
        {
            // Mapper.Initialize replaces the static global AutoMapper configuration, so every map
            // has to be declared in this one call. ReverseMap adds the view-model-to-data-object
            // direction, which lets posted forms be mapped back.
            Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<Order, CreateOrEditOrderViewModel>().ReverseMap();
                cfg.CreateMap<Order, OrderViewModel>().ReverseMap();
                cfg.CreateMap<Order, DeleteOrderViewModel>().ReverseMap();
                cfg.CreateMap<Order, TestOrderViewModel>().ReverseMap();
                cfg.CreateMap<User, UserViewModel>().ReverseMap();
                cfg.CreateMap<VertecConfig, VertecConfigViewModel>().ReverseMap();
                cfg.CreateMap<SendConfig, SendConfigViewModel>().ReverseMap();
                cfg.CreateMap<LicenseConfig, LicenseConfigViewModel>().ReverseMap();
                cfg.CreateMap<OrderLog, OrderLogViewModel>().ReverseMap();
                cfg.CreateMap<OrderLogMail, OrderLogMailViewModel>().ReverseMap();
                cfg.CreateMap<MonthStatistic, MonthlyStatsViewModel>().ReverseMap();
                cfg.CreateMap<Template, TemplateViewModel>().ReverseMap();
                cfg.CreateMap<Order, talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders.ChangeOwnerViewModel>().ReverseMap();
            });

        }

        public void StartWebServer(string baseAddresses, IContainer containerFromWindowsService)
        {

            StartOptions startOptions = new StartOptions();
            // The addresses come as one comma-separated string, and each piece is added to the
            // listen URLs exactly as it is. For example, "a,b" gives two URLs, "a" and "b".
            var split = baseAddresses.Split(',');
            foreach (var address in split)
            {
                startOptions.Urls.Add(address);
            }
            _webApp = WebApp.Start(startOptions, Configuration);
            _loggingService.Log(LogSeverity.Information, $"Eingebauten Webserver auf {String.Join(" ,", split)} gestartet.");
            _containerFromWindowsService = containerFromWindowsService;
        }

        /// <summary>
        /// The null check covers a stop without a prior start. The stop message is logged in either
        /// case.
        /// </summary>
        public void StopWebServer()
        {
            if (_webApp != null)
            {
                _webApp.Dispose();
            }
            _loggingService.Log(LogSeverity.Information, "Eingebauten Webserver beendet.");
        }
    }
}
