/*
 * Configures the Nancy application on Autofac. It registers the data store, logging, template
 * manager, user mappers and Vertec connection in the application container, and serves files from
 * the "static" directory. On every request it turns on forms authentication, with a user mapper
 * taken from that request's scope. Unauthenticated requests are redirected to the login page, and
 * the auth cookie has a fixed name.
 */
using talriVel.MailMonkey.Data.DataStoreImpl;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.VertecConnectionImpl;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using TemplateManagerImpl;
using Autofac;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Bootstrapper;
using Nancy.Bootstrappers.Autofac;
using Nancy.Conventions;
using System.Security.Cryptography;


namespace talriVel.MailMonkey.UI.WebInterface
{
    public class CustomBootstrapper : AutofacNancyBootstrapper
    {
        protected override void ApplicationStartup(ILifetimeScope container, IPipelines pipelines)
        {
            base.ApplicationStartup(container, pipelines);
        }

        /// <summary>
        /// Runs once per request. The user mapper is resolved from the request scope, so it gets
        /// the data store instance of that scope through property injection.
        /// </summary>
        protected override void RequestStartup(ILifetimeScope container, IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);
            var formsAuthenticationConfiguration = new FormsAuthenticationConfiguration()
            {
                RedirectUrl = "/Login/",
                UserMapper = container.Resolve<IUserMapper>(),
            };
            // This is a static setting, so assigning it on each request sets the same cookie name
            // for the whole application.
            FormsAuthentication.FormsAuthenticationCookieName = "VertecMailMonkeyAuth";
            FormsAuthentication.Enable(pipelines, formsAuthenticationConfiguration);
        }

        protected override void ConfigureConventions(NancyConventions conventions)
        {
            base.ConfigureConventions(conventions);
            // Files under the "static" folder are served directly and do not reach any module.
            conventions.StaticContentsConventions.Add(StaticContentConventionBuilder.AddDirectory("static"));
        }

        protected override void ConfigureApplicationContainer(ILifetimeScope container)
        {

            container.Update(builder =>
            {
                // One DataStore per lifetime scope, so each request scope shares a single
                // instance. ExternallyOwned stops Autofac from disposing it when the scope ends.
                builder.RegisterType<DataStore>().As<IDataStore>().InstancePerLifetimeScope().ExternallyOwned();
            });

            container.Update(builder =>
            {
                builder.RegisterType<LoggingService>().As<ILoggingService>();
            });

            container.Update(builder =>
            {
                builder.RegisterType<TemplateManager>().As<ITemplateManager>();
            });

            container.Update(builder =>
            {
                // UserMapper has no constructor parameters and takes its logger and data store
                // through public settable properties. Without PropertiesAutowired those stay null,
                // GetUserFromIdentifier fails inside its catch, and no request would ever be
                // authenticated.
                builder.RegisterType<UserMapper>().As<IUserMapper>().PropertiesAutowired();
            });

            container.Update(builder =>
            {
                builder.RegisterType<VertecUserMapper>().As<IVertecUserMapper>();
            });

            container.Update(builder =>
            {
                builder.RegisterType<VertecConnection>().As<IVertecConnection>();
            });
        }
    }
}
