// Stand-in for the Vertec server (an outside host program that can't be had here): a small HTTP server on
// 127.0.0.1 answering the XML (SOAP) protocol, the password login, /authsettings + /authcheck, the REST
// object call and the Exchange sync's configuration web service from the object store (seed.json).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace VertecServer
{
    public class VertecStandIn : IDisposable
    {
        /// <summary>propertyname of the StringProperty whose value the configuration web service returns.</summary>
        public const string ExchangeSyncConfigurationProperty = "ExchangeSyncConfiguration";
        public readonly Store Store;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, long> _sessions = new Dictionary<string, long>();
        private readonly HashSet<string> _nonces = new HashSet<string>();

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";
        public string XmlUrl => BaseUrl + "/xml";
        public string LoginUrl => BaseUrl + "/login";
        public string ApiUrl => BaseUrl + "/api";
        public string ConfigurationUrl => BaseUrl + "/webservice/exchangesync/configuration";

        private VertecStandIn(int port, Store store)
        {
            Port = port;
            Store = store;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>Starts on the port (0: a free one) with the seed file (null: seed.json beside the program).</summary>
        public static VertecStandIn Start(int port = 0, string seedFile = null)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            seedFile = seedFile ?? new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(typeof(VertecStandIn).Assembly.Location) }
                .Select(d => Path.Combine(d, "seed.json")).First(File.Exists);
            return new VertecStandIn(port, Store.Load(seedFile));
        }

        public void Stop()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        public void Dispose() => Stop();

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 200;
            string answer, contentType = "application/json";
            try
            {
                lock (Store)
                {
                    if (request.HttpMethod == "POST" && path == "/xml")
                    {
                        contentType = "text/xml; charset=utf-8";
                        answer = Xml(body, request.Headers["Authorization"]);
                    }
                    else if (request.HttpMethod == "POST" && path == "/login")
                    {
                        var form = HttpUtility.ParseQueryString(body);
                        var user = Store.User(form["vertec_username"], form["password"]);
                        answer = user == null ? "" : NewSession(user);
                        contentType = "text/plain; charset=utf-8";
                    }
                    else if (request.HttpMethod == "GET" && path == "/authsettings")
                    {
                        var nonce = Guid.NewGuid().ToString("N");
                        _nonces.Add(nonce);
                        answer = new JObject { ["authnonce"] = nonce, ["twofactor"] = "optional" }.ToString();
                    }
                    else if (request.HttpMethod == "POST" && path == "/authcheck")
                    {
                        var check = JObject.Parse(body);
                        var valid = _nonces.Remove(request.Headers["X-AUTH-NONCE"] ?? "") && Store.User((string)check["loginname"], (string)check["password"]) != null;
                        answer = new JObject { ["valid"] = valid }.ToString();
                        status = valid ? 200 : 401;
                    }
                    else if (request.HttpMethod == "GET" && (path.StartsWith("/api/objects/") || path == "/webservice/exchangesync/configuration"))
                    {
                        var auth = request.Headers["Authorization"] ?? "";
                        var basic = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2) : null;
                        var user = auth.StartsWith("Bearer ") ? Store.User(null, null, auth.Substring(7)) : basic?.Length == 2 ? Store.User(basic[0], basic[1]) : null;
                        answer = user == null ? null : path.StartsWith("/api/") ? RestObject(path, request.Url.Query, user) : Configuration();
                        status = user == null ? 401 : answer == null ? 404 : 200;
                    }
                    else
                    {
                        answer = null;
                        status = 404;
                    }
                }
            }
            catch (VertecFault e)
            {
                status = 400;
                answer = new JObject { ["error"] = e.Message }.ToString();
            }
            catch (Exception e)
            {
                status = 500;
                answer = e.ToString();
            }
            if (answer == "") status = 401;
            var bytes = Encoding.UTF8.GetBytes(answer ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string NewSession(VObject user)
        {
            var token = Guid.NewGuid().ToString("N");
            _sessions[token] = user.Id;
            return token;
        }

        /// <summary>A SOAP request: "" (-> 401) when neither the Bearer API token nor the header token is valid.</summary>
        private string Xml(string body, string authorization)
        {
            XElement envelope;
            try
            {
                var text = body.Replace("\0", "").Replace("\u001e", "&#x1E;");
                using (var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { CheckCharacters = false }))
                    envelope = XElement.Load(reader);
            }
            catch (XmlException e)
            {
                return Fault("Invalid XML request: " + e.Message);
            }
            VObject user;
            if (authorization != null && authorization.StartsWith("Bearer "))
                user = Store.User(null, null, authorization.Substring(7));
            else
            {
                var token = envelope.Element("Header")?.Element("BasicAuth")?.Element("Token")?.Value;
                user = token != null && _sessions.TryGetValue(token, out var id) ? Store.Get(id) : null;
            }
            if (user == null) return "";
            var command = envelope.Element("Body")?.Elements().FirstOrDefault();
            try
            {
                switch (command?.Name.LocalName)
                {
                    case "Query": return Query(command, user);
                    case "Create": return Create(command);
                    case "Update": return Update(command);
                    case "Delete": return Delete(command);
                    default: return Fault($"Unknown command '{command?.Name.LocalName}'.");
                }
            }
            catch (VertecFault e)
            {
                return Fault(e.Message);
            }
        }

        private static string Fault(string message)
        {
            var m = SecurityElement.Escape(message);
            return $"<Envelope><Body><Fault><faultcode>Client</faultcode><faultstring>{m}</faultstring><detailitem>{m}</detailitem></Fault></Body></Envelope>";
        }

        private string Query(XElement query, VObject user)
        {
            var selection = query.Element("Selection");
            var ocl = selection?.Element("ocl")?.Value;
            long.TryParse(selection?.Element("objref")?.Value, out var objref);
            var context = objref != 0 ? Store.GetExisting(objref) : null;
            var evaluator = new Ocl(Store, user);
            List<VObject> objects;
            if (string.IsNullOrWhiteSpace(ocl))
                objects = new List<VObject> { context ?? throw new VertecFault("Query without ocl and objref.") };
            else
            {
                var result = evaluator.Compile(ocl)(context);
                objects = Ocl.IsNull(result) ? new List<VObject>()
                    : result is VObject single ? new List<VObject> { single }
                    : result is List<object> list && list.All(x => x is VObject) ? list.Cast<VObject>().ToList()
                    : throw new VertecFault($"The ocl '{ocl}' gives no objects.");
            }
            var where = selection?.Element("sqlwhere")?.Value;
            if (!string.IsNullOrWhiteSpace(where))
                objects = objects.Where(new Sql(Store).Where(where)).ToList();
            var order = selection?.Element("sqlorder")?.Value;
            if (!string.IsNullOrWhiteSpace(order))
                objects = new Sql(Store).Order(objects, order);

            var fields = new List<(string Name, Ev Value)>();
            foreach (var item in query.Element("ResultDef")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                if (item.Name.LocalName == "member")
                    fields.Add((item.Value, s => evaluator.Member(s, item.Value)));
                else if (item.Name.LocalName == "expression")
                    fields.Add((item.Element("alias")?.Value, new Ocl(Store, user).Compile(item.Element("ocl")?.Value ?? "")));
            }

            if (objects.Count == 0)
                return "<Envelope><Body><QueryResponse/></Body></Envelope>";
            var sb = new StringBuilder("<Envelope><Body><QueryResponse>\n");
            foreach (var o in objects)
            {
                sb.Append($"  <{o.Class.Name}>\n    <objid>{o.Id}</objid>\n");
                foreach (var field in fields)
                    sb.Append("    ").Append(Render(field.Name, field.Value(o))).Append('\n');
                sb.Append($"  </{o.Class.Name}>\n");
            }
            return sb.Append("</QueryResponse></Body></Envelope>").ToString();
        }

        /// <summary>A value in the layout 013's string scanning reads (VertecQuery.cs).</summary>
        private static string Render(string name, object v)
        {
            string inner;
            switch (v)
            {
                case null: return $"<{name}/>";
                case VObject o: inner = $"<objref>{o.Id}</objref>"; break;
                case List<object> list:
                    inner = list.Count == 0 ? "<objlist/>" : "<objlist>" + string.Concat(list.OfType<VObject>().Select(o => $"<objref>{o.Id}</objref>")) + "</objlist>";
                    break;
                case bool b: inner = b ? "1" : "0"; break;
                case decimal m: inner = m.ToString(CultureInfo.GetCultureInfo("de-DE")); break;
                case DateTime d: inner = d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); break;
                default:
                    inner = v == Ocl.NoRef ? "<objref/>" : Convert.ToString(v, CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;");
                    break;
            }
            return $"<{name}>{inner}</{name}>";
        }

        private string Create(XElement create)
        {
            var created = new List<VObject>();
            foreach (var element in create.Elements())
            {
                var o = new VObject { Class = Store.GetClass(element.Name.LocalName) };
                foreach (var member in element.Elements())
                    Store.Set(o, member);
                created.Add(o);
            }
            created.ForEach(Store.Add);
            return "<Envelope><Body><CreateResponse>\n"
                + string.Concat(created.Select(o => $"<{o.Class.Name}>\n<objid>{o.Id}</objid></{o.Class.Name}>\n"))
                + "</CreateResponse></Body></Envelope>";
        }

        private string Update(XElement update)
        {
            var changes = new List<(VObject Target, VObject Copy)>();
            foreach (var element in update.Elements())
            {
                var cls = Store.GetClass(element.Name.LocalName);
                long.TryParse(element.Element("objref")?.Value, out var id);
                var target = Store.GetExisting(id);
                if (!target.Class.IsKindOf(cls))
                    throw new VertecFault($"Object {id} is no {cls.Name}.");
                var copy = new VObject { Id = id, Class = target.Class };
                foreach (var value in target.Values)
                    copy.Values[value.Key] = value.Value is List<long> list ? new List<long>(list) : value.Value;
                foreach (var member in element.Elements().Where(m => m.Name.LocalName != "objref"))
                    Store.Set(copy, member);
                changes.Add((target, copy));
            }
            changes.ForEach(c => c.Target.Values = c.Copy.Values);
            return $"<Envelope><Body><UpdateResponse><text>Updated {changes.Count} Objects</text></UpdateResponse></Body></Envelope>";
        }

        private string Delete(XElement delete)
        {
            var ids = delete.Elements("objref").Select(e => long.TryParse(e.Value, out var id) ? Store.GetExisting(id).Id : throw new VertecFault($"Invalid objref '{e.Value}'.")).ToList();
            ids.ForEach(id => Store.Objects.Remove(id));
            return $"<Envelope><Body><DeleteResponse><text>Deleted {ids.Count} Objects</text></DeleteResponse></Body></Envelope>";
        }

        /// <summary>GET /api/objects/{class}/{id}?result_ocl:name=expression..: JSON {name: value}; a blob as Python bytes literal.</summary>
        private string RestObject(string path, string query, VObject user)
        {
            var parts = path.Split('/');
            if (parts.Length != 5 || !long.TryParse(parts[4], out var id)) return null;
            var o = Store.Get(id);
            var cls = Store.Classes.TryGetValue(parts[3] == "activity" ? "Aktivitaet" : parts[3], out var c) ? c : null;
            if (o == null || cls == null || !o.Class.IsKindOf(cls)) return null;
            var json = new JObject();
            foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var key = HttpUtility.UrlDecode(pair.Split('=')[0]);
                if (!key.StartsWith("result_ocl:")) continue;
                var v = new Ocl(Store, user).Compile(HttpUtility.UrlDecode(pair.Substring(pair.IndexOf('=') + 1)))(o);
                json[key.Substring(11)] = v is Blob b ? PythonBytes(b.Data) : Ocl.IsNull(v) ? JValue.CreateNull()
                    : v is VObject r ? r.Id : v is List<object> l ? new JArray(l.OfType<VObject>().Select(x => x.Id))
                    : v is DateTime d ? d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : JToken.FromObject(v);
            }
            return json.ToString();
        }

        private static string PythonBytes(string data)
        {
            var sb = new StringBuilder("b'");
            foreach (var ch in data)
                sb.Append(ch == '\\' ? "\\\\" : ch == '\'' ? "\\'" : ch == '\n' ? "\\n" : ch == '\r' ? "\\r" : ch == '\t' ? "\\t"
                    : ch >= ' ' && ch < 127 ? ch.ToString() : $"\\x{(int)ch & 0xff:x2}");
            return sb.Append('\'').ToString();
        }

        private string Configuration() => Store.AllInstances(Store.GetClass("StringProperty"))
            .Where(p => (p.Values.TryGetValue("propertyname", out var n) ? n as string : null) == ExchangeSyncConfigurationProperty)
            .Select(p => p.Values.TryGetValue("propertyvalue", out var v) ? v as string : null).FirstOrDefault();
    }
}
