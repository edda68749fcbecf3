// Stand-in for Nancy's Autofac bootstrapper and for OWIN self-hosting (Nancy, Owin and Microsoft.Owin.Hosting are
// not served here): only the members that the web UIs of parts 010 and 027 call, serving over HttpListener.
// WebApp.Start(options, startup) runs the given configuration, the Configuration(IAppBuilder) of the program's Startup,
// where UseNancy() finds the program's one AutofacNancyBootstrapper subclass in the Startup's assembly and sets up
// its container, and listens on every URL of options.Urls. The routes are collected on the first request (each
// module built once in a scope of its own), so nothing the start sets after WebApp.Start returns is needed before then.
// A request: static content conventions (files below the program's directory), else a child lifetime scope,
// RequestStartup, the pipelines' before hooks, the module's own checks, the route, the after hooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Bootstrappers.Autofac;
using Nancy.Conventions;
using Nancy.Extensions;
using Nancy.Owin;
using Nancy.Responses;

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        /// <summary>Run in order before the route; the first response returned ends the request.</summary>
        IList<Func<NancyContext, Response>> BeforeRequest { get; }
        /// <summary>Run in order after the route; they may replace Context.Response.</summary>
        IList<Action<NancyContext>> AfterRequest { get; }
    }

    internal class Pipelines : IPipelines
    {
        public IList<Func<NancyContext, Response>> BeforeRequest { get; } = new List<Func<NancyContext, Response>>();
        public IList<Action<NancyContext>> AfterRequest { get; } = new List<Action<NancyContext>>();
    }
}

namespace Nancy.Conventions
{
    public class NancyConventions
    {
        /// <summary>Each gets the request and the program's directory and returns a response, or null when it doesn't apply.</summary>
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; } = new List<Func<NancyContext, string, Response>>();
    }

    public static class StaticContentConventionBuilder
    {
        /// <summary>"/{requestedPath}/a/b.css" is served from "{program directory}/{requestedPath}/a/b.css".</summary>
        public static Func<NancyContext, string, Response> AddDirectory(string requestedPath) => (context, root) =>
        {
            var prefix = "/" + requestedPath.Trim('/') + "/";
            if (!context.Request.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var directory = Path.GetFullPath(Path.Combine(root, requestedPath));
            var file = Path.GetFullPath(Path.Combine(directory, context.Request.Path.Substring(prefix.Length)));
            return file.StartsWith(directory + Path.DirectorySeparatorChar) ? FileResponse(file) : null;
        };

        /// <summary>"/{requestedFile}" is served from "{program directory}/{contentFile}".</summary>
        public static Func<NancyContext, string, Response> AddFile(string requestedFile, string contentFile) => (context, root) =>
            context.Request.Path.ToRouteKey() == requestedFile.ToRouteKey() ? FileResponse(Path.Combine(root, contentFile)) : null;

        private static Response FileResponse(string file) =>
            File.Exists(file) ? new StreamResponse(() => File.OpenRead(file), MimeTypes.GetMimeType(file)) : null;
    }
}

namespace Nancy.Bootstrappers.Autofac
{
    public abstract class AutofacNancyBootstrapper
    {
        private readonly NancyConventions _conventions = new NancyConventions();
        private readonly Pipelines _applicationPipelines = new Pipelines();
        private IContainer _container;
        private List<Type> _moduleTypes;
        private Dictionary<string, Type> _routes;

        protected virtual void ApplicationStartup(ILifetimeScope container, IPipelines pipelines) { }
        protected virtual void RequestStartup(ILifetimeScope container, IPipelines pipelines, NancyContext context) { }
        protected virtual void ConfigureConventions(NancyConventions conventions) { }
        protected virtual void ConfigureApplicationContainer(ILifetimeScope existingContainer) { }

        /// <summary>Registers every NancyModule of the assembly, then runs the overrides.</summary>
        internal void Initialise(Assembly assembly)
        {
            var builder = new ContainerBuilder();
            _moduleTypes = assembly.GetTypes().Where(t => typeof(NancyModule).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            _moduleTypes.ForEach(t => builder.RegisterType(t));
            _container = builder.Build();
            ConfigureApplicationContainer(_container);
            ConfigureConventions(_conventions);
            ApplicationStartup(_container, _applicationPipelines);
        }

        internal Response Handle(NancyContext context)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var staticContent = _conventions.StaticContentsConventions.Select(convention => convention(context, root)).FirstOrDefault(r => r != null);
            if (staticContent != null)
            {
                return staticContent;
            }
            using (var scope = _container.BeginLifetimeScope())
            {
                var pipelines = new Pipelines();
                _applicationPipelines.BeforeRequest.ToList().ForEach(pipelines.BeforeRequest.Add);
                _applicationPipelines.AfterRequest.ToList().ForEach(pipelines.AfterRequest.Add);
                RequestStartup(scope, pipelines, context);
                context.Response = pipelines.BeforeRequest.Select(hook => hook(context)).FirstOrDefault(r => r != null) ?? Route(scope, context);
                foreach (var hook in pipelines.AfterRequest)
                {
                    hook(context);
                }
                return context.Response;
            }
        }

        private Response Route(ILifetimeScope scope, NancyContext context)
        {
            lock (_moduleTypes)
            {
                if (_routes == null)
                {
                    var routes = new Dictionary<string, Type>();
                    using (var moduleScope = _container.BeginLifetimeScope())
                    {
                        _moduleTypes.ForEach(t => ((NancyModule)moduleScope.Resolve(t)).Routes.Keys.ToList().ForEach(key => routes[key] = t));
                    }
                    _routes = routes;
                }
            }
            var routeKey = context.Request.Method + " " + context.Request.Path.ToRouteKey();
            if (!_routes.TryGetValue(routeKey, out var moduleType))
            {
                return HttpStatusCode.NotFound;
            }
            var module = (NancyModule)scope.Resolve(moduleType);
            module.Context = context;
            return module.Before.Select(check => check(context)).FirstOrDefault(r => r != null) ?? module.Invoke(routeKey);
        }
    }

    public static class LifetimeScopeExtensions
    {
        /// <summary>Adds registrations to a container that is already built.</summary>
        public static void Update(this ILifetimeScope container, Action<ContainerBuilder> configure)
        {
            var builder = new ContainerBuilder();
            configure(builder);
            builder.Update(container.ComponentRegistry);
        }
    }
}

namespace Nancy.Owin
{
    /// <summary>Serves one handler on HttpListener until disposed; an exception gives a 500 with its text.</summary>
    public class NancyHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<NancyContext, Response> _handler;

        internal NancyHost(Func<NancyContext, Response> handler, IEnumerable<string> urls)
        {
            _handler = handler;
            foreach (var url in urls)
            {
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            }
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        private void Serve(HttpListenerContext listenerContext)
        {
            Response response;
            try
            {
                response = _handler(new NancyContext(new Request(listenerContext.Request)));
            }
            catch (Exception e)
            {
                response = e.ToString();
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.ContentType = "text/plain; charset=utf-8";
            }
            var output = listenerContext.Response;
            using (var body = new MemoryStream())
            {
                response.Contents(body);
                output.StatusCode = (int)response.StatusCode;
                output.ContentType = response.ContentType;
                foreach (var header in response.Headers)
                {
                    output.AddHeader(header.Key, header.Value);
                }
                foreach (var cookie in response.Cookies)
                {
                    output.AppendHeader("Set-Cookie", cookie.ToString());
                }
                output.ContentLength64 = body.Length;
                body.WriteTo(output.OutputStream);
            }
            output.Close();
        }

        public void Dispose() => _listener.Close();
    }
}

namespace Owin
{
    public interface IAppBuilder
    {
        Type StartupType { get; }
        Func<NancyContext, Response> Handler { get; set; }
    }

    public static class NancyAppBuilderExtensions
    {
        public static IAppBuilder UseNancy(this IAppBuilder app)
        {
            var assembly = app.StartupType.Assembly;
            var bootstrapper = (AutofacNancyBootstrapper)Activator.CreateInstance(
                assembly.GetTypes().Single(t => typeof(AutofacNancyBootstrapper).IsAssignableFrom(t) && !t.IsAbstract));
            bootstrapper.Initialise(assembly);
            app.Handler = bootstrapper.Handle;
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        private class AppBuilder : global::Owin.IAppBuilder
        {
            public Type StartupType { get; set; }
            public Func<NancyContext, Response> Handler { get; set; }
        }

        /// <summary>Runs the given configuration (a Startup's own Configuration) and listens on options.Urls.</summary>
        public static IDisposable Start(StartOptions options, Action<global::Owin.IAppBuilder> startup)
        {
            var app = new AppBuilder { StartupType = startup.Method.DeclaringType };
            startup(app);
            return new NancyHost(app.Handler, options.Urls);
        }
    }
}
