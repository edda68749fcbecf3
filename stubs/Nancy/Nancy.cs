// Stand-in for the Nancy 2 web framework, which is not served here: only the members that the web UIs of
// parts 010 and 027 call. Modules, the request, responses and views; hosting over HttpListener is in
// Hosting.cs, security in Security.cs, model binding in ModelBinding.cs, the view engine in Views.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Web;
using Nancy.Cookies;
using Nancy.Extensions;
using Nancy.Helpers;
using Nancy.Responses;
using Nancy.Responses.Negotiation;

namespace Nancy
{
    /// <summary>A module registers its routes (literal paths, case and trailing slash ignored) in its constructor.</summary>
    public abstract class NancyModule
    {
        internal readonly Dictionary<string, Func<dynamic, object>> Routes = new Dictionary<string, Func<dynamic, object>>();
        internal readonly List<Func<NancyContext, Response>> Before = new List<Func<NancyContext, Response>>();

        public NancyContext Context { get; set; }
        public Request Request => Context.Request;
        public ResponseFormatter Response { get; } = new ResponseFormatter();
        public ViewRenderer View => new ViewRenderer(this);

        public void Get(string path, Func<dynamic, object> action) => Routes["GET " + path.ToRouteKey()] = action;
        public void Get<T>(string path, Func<dynamic, T> action) => Routes["GET " + path.ToRouteKey()] = (object args) => action(args);
        public void Post(string path, Func<dynamic, object> action) => Routes["POST " + path.ToRouteKey()] = action;
        public void Post<T>(string path, Func<dynamic, T> action) => Routes["POST " + path.ToRouteKey()] = (object args) => action(args);

        internal Response Invoke(string routeKey)
        {
            // The action always gets null here, unlike Nancy, which passes the captured route
            // parameters as a dynamic dictionary; since keys are literal paths, a pattern such as
            // "/{id}" matches only that exact text.
            var result = Routes[routeKey](null);
            switch (result)
            {
                case Negotiator negotiator: return negotiator.Render();
                case HttpStatusCode statusCode: return statusCode;
                case string text: return text;
                // Any other result must already be a Response or the cast throws, unlike Nancy,
                // which negotiates a plain model into a response.
                default: return (Response)result;
            }
        }
    }

    public class ViewRenderer
    {
        private readonly NancyModule _module;
        internal ViewRenderer(NancyModule module) { _module = module; }

        public Negotiator this[string viewName, object model] => new Negotiator(_module, viewName, model);
    }

    public class ResponseFormatter
    {
        public Response AsRedirect(string location, RedirectResponse.RedirectType type = RedirectResponse.RedirectType.SeeOther) => new RedirectResponse(location, type);
    }

    public class NancyContext
    {
        public NancyContext(Request request) { Request = request; }

        public Request Request { get; }
        public ClaimsPrincipal CurrentUser { get; set; }
        public Response Response { get; set; }
    }

    public class Request
    {
        internal readonly Dictionary<string, string> QueryValues;
        internal readonly Dictionary<string, string> Form;
        internal readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();
        internal readonly string ContentType;
        internal readonly string Body;

        internal Request(HttpListenerRequest request)
        {
            Method = request.HttpMethod.ToUpperInvariant();
            Url = request.Url;
            Path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            QueryValues = ParseValues(request.Url.Query);
            ContentType = request.ContentType ?? string.Empty;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                Body = reader.ReadToEnd();
            }
            // Only url-encoded bodies fill the form, so a multipart/form-data body leaves it
            // empty, unlike Nancy, which parses multipart fields and files.
            Form = ContentType.StartsWith("application/x-www-form-urlencoded") ? ParseValues(Body) : new Dictionary<string, string>();
            foreach (var pair in (request.Headers["Cookie"] ?? string.Empty).Split(';').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
            {
                Cookies[pair[0].Trim()] = pair[1].Trim();
            }
        }

        public string Method { get; }
        public Uri Url { get; }
        public string Path { get; }
        /// <summary>The query string: <c>ContainsKey(name)</c> and <c>string value = Query[name]</c>.</summary>
        public dynamic Query => QueryValues;

        private static Dictionary<string, string> ParseValues(string encoded)
        {
            var values = HttpUtility.ParseQueryString(encoded);
            return values.AllKeys.Where(k => k != null).ToDictionary(k => k, k => values[k], StringComparer.OrdinalIgnoreCase);
        }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html; charset=utf-8";
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public IList<NancyCookie> Cookies { get; } = new List<NancyCookie>();
        public Action<Stream> Contents { get; set; } = stream => { };

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            return new Response { Contents = stream => stream.Write(bytes, 0, bytes.Length) };
        }

        public Response AsAttachment(string fileName)
        {
            Headers["Content-Disposition"] = "attachment; filename=\"" + fileName + "\"";
            return this;
        }
    }

    /// <summary>
    /// Only these eight codes are named, unlike Nancy's enum, which covers the standard HTTP status
    /// codes.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        MovedPermanently = 301,
        SeeOther = 303,
        TemporaryRedirect = 307,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        InternalServerError = 500,
    }

    public static class MimeTypes
    {
        public static string GetMimeType(string fileName) => MimeMapping.GetMimeMapping(fileName);
    }
}

namespace Nancy.Responses
{
    public class RedirectResponse : Response
    {
        public enum RedirectType { Permanent, Temporary, SeeOther }

        public RedirectResponse(string location, RedirectType type = RedirectType.SeeOther)
        {
            Headers["Location"] = location;
            StatusCode = type == RedirectType.Permanent ? HttpStatusCode.MovedPermanently
                : type == RedirectType.Temporary ? HttpStatusCode.TemporaryRedirect : HttpStatusCode.SeeOther;
        }
    }

    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = stream =>
            {
                using (var content = source())
                {
                    content.CopyTo(stream);
                }
            };
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    /// <summary>A view to render: views/{module name without "Module"}/{name}, else views/{name}, below the program's directory.</summary>
    public class Negotiator
    {
        private readonly string _moduleName;
        private readonly string _viewName;
        private readonly object _model;

        internal Negotiator(NancyModule module, string viewName, object model)
        {
            var typeName = module.GetType().Name;
            _moduleName = typeName.EndsWith("Module") ? typeName.Substring(0, typeName.Length - "Module".Length) : typeName;
            _viewName = viewName;
            _model = model;
        }

        internal Response Render()
        {
            var views = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "views");
            var file = new[] { Path.Combine(views, _moduleName, _viewName), Path.Combine(views, _viewName) }.FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("View not found: " + _viewName + " (module " + _moduleName + ")");
            return SimpleViewEngine.Render(file, Path.Combine(views, SimpleViewEngine.LayoutFileName), _model);
        }
    }
}

namespace Nancy.Cookies
{
    public class NancyCookie
    {
        public NancyCookie(string name, string value, DateTime? expires)
        {
            Name = name;
            Value = value;
            Expires = expires;
        }

        public string Name { get; }
        public string Value { get; }
        public DateTime? Expires { get; }

        /// <summary>The Set-Cookie header value.</summary>
        public override string ToString() =>
            Name + "=" + Value + "; path=/" + (Expires.HasValue ? "; expires=" + Expires.Value.ToUniversalTime().ToString("R") : string.Empty) + "; HttpOnly";
    }
}

namespace Nancy.Extensions
{
    public static class RouteExtensions
    {
        /// <summary>"Login/", "/login" and "/Login" all give "/login".</summary>
        public static string ToRouteKey(this string path) => "/" + path.Trim('/').ToLowerInvariant();
    }
}
