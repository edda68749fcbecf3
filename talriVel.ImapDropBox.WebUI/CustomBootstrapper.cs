/*
 * Sets up the Nancy web layer on Autofac: it registers the application services in the container,
 * serves static files and turns on forms authentication for each request. Nancy calls these
 * overrides itself, and the registrations made in ConfigureApplicationContainer must exist before
 * RequestStartup resolves IUserMapper from the request scope.
 */
using talriVel.ImapDropBox.Shared;
using talriVel.ImapDropBox.WebUI.ViewModels;
using Autofac;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Bootstrappers.Autofac;
using Nancy.Authentication.Forms;
using Nancy.Conventions;
using System.Net.Http;
using System.Security.Claims;
using talriVel.ImapDropBox.WebUI.Helpers;

namespace talriVel.ImapDropBox.WebUI
{
    public class CustomBootstrapper : AutofacNancyBootstrapper
    {
        /// <summary>
        /// Only defers to the base class, so the application-wide pipeline comes from Nancy's
        /// defaults.
        /// </summary>
        protected override void ApplicationStartup(ILifetimeScope container, IPipelines pipelines)
        {
            base.ApplicationStartup(container, pipelines);
        }

        protected override void ConfigureConventions(NancyConventions conventions)
        {
            base.ConfigureConventions(conventions);
            // Any request path under /static is served from the static directory; the second rule
            // maps /favicon.ico at the site root to static/favicon.ico.
            conventions.StaticContentsConventions.Add(StaticContentConventionBuilder.AddDirectory("static"));
            conventions.StaticContentsConventions.Add(StaticContentConventionBuilder.AddFile("favicon.ico", "static/favicon.ico"));
        }

        protected override void RequestStartup(ILifetimeScope container, IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);
            // Built on every request so the mapper is resolved from that request's scope;
            // unauthenticated users are sent to /Login/.
            var configuration = new FormsAuthenticationConfiguration()
            {
                RedirectUrl = "/Login/",
                UserMapper = container.Resolve<IUserMapper>(),
            };
            // The cookie name is a static setting, so assigning it here affects every request, not
            // only this one.
            FormsAuthentication.FormsAuthenticationCookieName = "VertecMailConnector";
            FormsAuthentication.Enable(pipelines, configuration);
        }

        protected override void ConfigureApplicationContainer(ILifetimeScope container)
        {
            // One HttpClient is shared by all resolutions. DataStore, ImapPostman and the mailbox
            // connector get one instance per lifetime scope and are ExternallyOwned, so Autofac
            // does not dispose them when the scope ends; the remaining services get a new instance
            // per resolve.
            container.Update(builder => builder.Register(c => new HttpClient()).SingleInstance());
            container.Update(builder => builder.RegisterType<DataStoreImpl.DataStore>().As<IDataStore>().InstancePerLifetimeScope().ExternallyOwned());
            container.Update(builder => builder.RegisterType<LoggingServiceImpl.LoggingService>().As<ILoggingService>());
            container.Update(builder => builder.RegisterType<VertecConnectionImpl.VertecConnection>().As<IVertecConnection>());
            container.Update(builder => builder.RegisterType<LicenseValidatorImpl.LicenseValidator>().As<ILicenseValidator>());
            container.Update(builder => builder.RegisterType<ImapPostmanImpl.ImapPostman>().As<IImapPostman>().InstancePerLifetimeScope().ExternallyOwned());
            container.Update(builder => builder.RegisterType<MailBoxConnectorImpl.MailBoxConnectorImap>().As<IMailBoxConnector>().InstancePerLifetimeScope().ExternallyOwned());
            // PropertiesAutowired lets Autofac fill UserMapper's public loggingService property
            // after construction.
            container.Update(builder => builder.RegisterType<UserMapper>().As<IUserMapper>().PropertiesAutowired());
        }
    }
}
