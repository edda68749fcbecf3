// Stand-in for the cloud services that can't be had here: Microsoft sign-in (client credentials) and Graph v1.0,
// SendGrid's mail send API, the Anzen document API, Teams channel webhooks and the licence server (which always
// refuses). One server on 127.0.0.1, plain http on one port and https on a second one (sign-in libraries insist
// on https); everything it answers is computed from the request, its settings and its state folder.
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace CloudServices
{
    public partial class CloudServer : IDisposable
    {
        private readonly string _state;
        private readonly JObject _settings;
        private readonly object _lock = new object();
        private readonly Dictionary<string, DateTime> _graphTokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _anzenTokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, Guid> _downloadTokens = new Dictionary<string, Guid>();
        private HttpListener _http, _https;

        /// <summary>http://127.0.0.1:port/ : Graph under v1.0/, SendGrid, Anzen, webhooks, licence.</summary>
        public string Url { get; private set; }
        /// <summary>https://127.0.0.1:port/ : the same routes; the sign-in authority host.</summary>
        public string HttpsUrl { get; private set; }
        public string GraphUrl => Url + "v1.0";

        /// <param name="stateFolder">mailboxes/, drives/, calendars/, contacts/, anzen/, webhook/ live here</param>
        /// <param name="settingsFile">null: CloudServices.json beside this assembly (CodeBase: test runners shadow-copy)</param>
        public CloudServer(string stateFolder, string settingsFile = null)
        {
            _state = Path.GetFullPath(stateFolder);
            Directory.CreateDirectory(_state);
            _settings = JObject.Parse(File.ReadAllText(settingsFile ?? Path.Combine(Path.GetDirectoryName(new Uri(typeof(CloudServer).Assembly.CodeBase).LocalPath), "CloudServices.json")));
        }

        /// <summary>Port 0 takes a free port.</summary>
        public CloudServer Start(int httpPort = 0, int httpsPort = 0)
        {
            Url = "http://127.0.0.1:" + (httpPort == 0 ? FreePort() : httpPort) + "/";
            HttpsUrl = "https://127.0.0.1:" + (httpsPort == 0 ? FreePort() : httpsPort) + "/";
            _http = Listen(Url, null);
            _https = Listen(HttpsUrl, Certificate());
            return this;
        }

        public void Dispose()
        {
            _http?.Close();
            _https?.Close();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private HttpListener Listen(string prefix, X509Certificate2 certificate)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            // Mono's HttpListener takes its https certificate from this field (else from files under ~/.config/.mono).
            typeof(HttpListener).GetField("certificate", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(listener, certificate);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// A self-signed certificate for 127.0.0.1, made once per machine user in a fixed folder, and put into Mono's
        /// user trust store with cert-sync at every start (another run may have trusted another one of the same name),
        /// so that every Mono process of this user (MSAL, Azure.Identity) accepts the https port. A lock file (created
        /// exclusively) lets one process at a time do this.
        /// </summary>
        private static X509Certificate2 Certificate()
        {
            var dir = Path.Combine(Path.GetTempPath(), "talriVel-CloudServices-" + Environment.UserName);
            var pfx = Path.Combine(dir, "127.0.0.1.pfx");
            var lockFile = pfx + ".lock";
            Directory.CreateDirectory(dir);
            while (true)
            {
                try
                {
                    new FileStream(lockFile, FileMode.CreateNew).Dispose();
                    break;
                }
                catch (IOException)
                {
                    if (File.GetLastWriteTimeUtc(lockFile) < DateTime.UtcNow.AddMinutes(-1))
                        File.Delete(lockFile);
                    Thread.Sleep(100);
                }
            }
            try
            {
                if (!File.Exists(pfx))
                {
                    var keys = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
                    keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 2048));
                    var pair = keys.GenerateKeyPair();
                    var name = new Org.BouncyCastle.Asn1.X509.X509Name("CN=127.0.0.1");
                    var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
                    generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
                    generator.SetIssuerDN(name);
                    generator.SetSubjectDN(name);
                    generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                    generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
                    generator.SetPublicKey(pair.Public);
                    generator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.BasicConstraints, true, new Org.BouncyCastle.Asn1.X509.BasicConstraints(true));
                    var certificate = generator.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
                    var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
                    store.SetKeyEntry("key", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(pair.Private), new[] { new Org.BouncyCastle.Pkcs.X509CertificateEntry(certificate) });
                    using (var file = File.Create(pfx))
                    {
                        store.Save(file, new char[0], new Org.BouncyCastle.Security.SecureRandom());
                    }
                }
                var trusted = new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
                File.WriteAllText(pfx + ".pem", "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(trusted.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
                // A trusted certificate of the same name from another run is only dropped by the first sync: a second
                // one adds this one. Syncing one that is trusted already changes nothing.
                for (int i = 0; i < 2; i++)
                {
                    using (var sync = Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user " + pfx + ".pem") { UseShellExecute = false }))
                    {
                        sync.WaitForExit();
                    }
                }
                return trusted;
            }
            finally
            {
                File.Delete(lockFile);
            }
        }

        private class Request
        {
            public string Method, Path, Base, ContentType;
            public NameValueCollection Query, Headers;
            public byte[] Body;
            public string Text => Encoding.UTF8.GetString(Body);
        }

        private class Reply
        {
            public int Status;
            public byte[] Body = new byte[0];
            public string ContentType = "application/json";
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var raw = context.Request.RawUrl.Split(new[] { '?' }, 2);
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Path = Uri.UnescapeDataString(raw[0]),
                    Query = HttpUtility.ParseQueryString(raw.Length > 1 ? raw[1] : ""),
                    Base = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/",
                    Headers = context.Request.Headers,
                    ContentType = context.Request.ContentType ?? "",
                    Body = body.ToArray()
                };
                lock (_lock)
                {
                    reply = Route(request);
                }
            }
            catch (Exception e)
            {
                reply = Json(500, new JObject { ["error"] = new JObject { ["code"] = "InternalServerError", ["message"] = e.Message } });
            }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            context.Response.Close();
        }

        private Reply Route(Request r)
        {
            Match m;
            if ((m = Regex.Match(r.Path, "^/([^/]+)/oauth2/v2.0/token$")).Success && r.Method == "POST")
                return Token(m.Groups[1].Value, HttpUtility.ParseQueryString(r.Text));
            if (r.Path.StartsWith("/v1.0/"))
                return Authorized(r) ? Graph(r, r.Path.Substring(5)) : GraphError(401, "InvalidAuthenticationToken", "Access token is missing, unknown or expired.");
            if ((m = Regex.Match(r.Path, "^/upload/([^/]+)/([^/]+)$")).Success && r.Method == "PUT")
                return UploadChunk(r, m.Groups[1].Value, ItemPath(m.Groups[2].Value));
            if (r.Path == "/v3/mail/send" && r.Method == "POST")
                return SendGrid(r);
            if (r.Path.StartsWith("/api/license/"))
                return new Reply { Status = 403, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes("licence refused") };
            if (r.Path.StartsWith("/api/") || r.Path.StartsWith("/anzen/api/"))
                return Anzen(r);
            if ((m = Regex.Match(r.Path, "^/webhook/([^/]+)$")).Success && r.Method == "POST")
                return Webhook(r, m.Groups[1].Value);
            return Json(404, new JObject { ["error"] = "no such route: " + r.Method + " " + r.Path });
        }

        private static Reply Json(int status, JToken json) =>
            new Reply { Status = status, Body = json == null ? new byte[0] : Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };

        internal static JToken ParseJson(string text) =>
            JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        /// <summary>Property lookup ignoring case: the Graph SDK writes some request bodies with capitals.</summary>
        internal static JToken Get(JToken o, string name) => (o as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);

        private static string NewId() => Guid.NewGuid().ToString("N");

        #region Sign-in
        private Reply Token(string tenant, NameValueCollection form)
        {
            // Unlike the Microsoft identity platform, which also serves other grants and issues
            // JWT access tokens, this stub serves only client credentials and issues a random
            // opaque string kept in memory.
            if (form["grant_type"] != "client_credentials")
                return Json(400, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "AADSTS70003: only client_credentials is supported here." });
            var apps = _settings["apps"].Where(a => string.Equals((string)a["tenant"], tenant, StringComparison.OrdinalIgnoreCase)).ToList();
            if (apps.Count == 0)
                return Json(400, new JObject { ["error"] = "invalid_request", ["error_description"] = "AADSTS90002: Tenant '" + tenant + "' not found." });
            var app = apps.FirstOrDefault(a => (string)a["clientId"] == form["client_id"]);
            if (app == null)
                return Json(400, new JObject { ["error"] = "unauthorized_client", ["error_description"] = "AADSTS700016: Application '" + form["client_id"] + "' was not found in the tenant '" + tenant + "'." });
            if ((string)app["clientSecret"] != form["client_secret"])
                return Json(401, new JObject { ["error"] = "invalid_client", ["error_description"] = "AADSTS7000215: Invalid client secret provided." });
            var token = NewId() + NewId();
            _graphTokens[token] = DateTime.UtcNow.AddHours(1);
            return Json(200, new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = token });
        }

        private bool Authorized(Request r)
        {
            var header = r.Headers["Authorization"] ?? "";
            // Any unexpired token from this stub opens every Graph route; Microsoft Graph also
            // checks the token's tenant and permissions, which this stub does not.
            return header.StartsWith("Bearer ") && _graphTokens.TryGetValue(header.Substring(7), out var until) && until > DateTime.UtcNow;
        }
        #endregion

        #region Mail delivery, SendGrid, webhook
        /// <summary>Each address is a mailbox: the mail lands in its Inbox folder.</summary>
        private void Deliver(MimeMessage message, IEnumerable<InternetAddress> recipients)
        {
            if (string.IsNullOrEmpty(message.MessageId))
                message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("cloud.test");
            // Unlike SendGrid, which hands mail on for delivery, this stub sends nothing: each
            // distinct address is a folder in the state directory and gets its own .eml copy.
            foreach (var address in recipients.OfType<MailboxAddress>().Select(a => a.Address.ToLowerInvariant()).Distinct())
                Save(message, FolderDir(address, "inbox"));
        }

        private static string Save(MimeMessage message, string folderDir)
        {
            Directory.CreateDirectory(folderDir);
            var file = Path.Combine(folderDir, NewId() + ".eml");
            message.WriteTo(file);
            return file;
        }

        private static IEnumerable<MailboxAddress> SendGridAddresses(JToken list) =>
            (list ?? new JArray()).Select(a => new MailboxAddress((string)a["name"], (string)a["email"]));

        private Reply SendGrid(Request r)
        {
            var key = (r.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            if (!_settings["sendGridKeys"].Any(k => (string)k == key))
                return Json(401, new JObject { ["errors"] = new JArray(new JObject { ["message"] = "The provided authorization grant is invalid, expired, or revoked" }) });
            // The body is not validated as SendGrid validates it, so a malformed request fails
            // with this stub's 500 where SendGrid answers 400.
            var mail = ParseJson(r.Text);
            foreach (var personalization in mail["personalizations"])
            {
                var message = new MimeMessage();
                message.From.Add(SendGridAddresses(new JArray(mail["from"])).First());
                message.To.AddRange(SendGridAddresses(personalization["to"]));
                message.Cc.AddRange(SendGridAddresses(personalization["cc"]));
                message.Bcc.AddRange(SendGridAddresses(personalization["bcc"]));
                message.Subject = (string)personalization["subject"] ?? (string)mail["subject"] ?? "";
                var builder = new BodyBuilder();
                foreach (var content in mail["content"] ?? new JArray())
                {
                    if ((string)content["type"] == "text/html")
                        builder.HtmlBody = (string)content["value"];
                    else
                        builder.TextBody = (string)content["value"];
                }
                // Every attachment is added as a regular one; the disposition and content_id
                // fields that SendGrid uses for inline images are ignored.
                foreach (var attachment in mail["attachments"] ?? new JArray())
                    builder.Attachments.Add((string)attachment["filename"], Convert.FromBase64String((string)attachment["content"]));
                message.Body = builder.ToMessageBody();
                Deliver(message, message.To.Concat(message.Cc).Concat(message.Bcc));
            }
            return Json(202, null);
        }

        /// <summary>A Teams channel webhook: each post is kept as webhook/name/NNNN.json; Teams answers "1".</summary>
        private Reply Webhook(Request r, string name)
        {
            var dir = Path.Combine(_state, "webhook", name);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, Directory.GetFiles(dir).Length.ToString("0000") + ".json"), r.Body);
            return new Reply { Status = 200, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes("1") };
        }
        #endregion

        #region Anzen
        private string AnzenRoot => Path.Combine(_state, "anzen");

        /// <summary>Folder and document ids are computed from the path below anzen/.</summary>
        private static Guid PathId(string relative)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(relative.ToLowerInvariant())));
        }

        private string Relative(string full) => full.Length <= AnzenRoot.Length ? "" : full.Substring(AnzenRoot.Length + 1).Replace('\\', '/');

        private string FindAnzen(Guid id, bool folder)
        {
            Directory.CreateDirectory(AnzenRoot);
            var all = folder ? new[] { AnzenRoot }.Concat(Directory.GetDirectories(AnzenRoot, "*", SearchOption.AllDirectories)) : Directory.GetFiles(AnzenRoot, "*", SearchOption.AllDirectories);
            return all.FirstOrDefault(p => PathId(Relative(p)) == id);
        }

        private Reply Anzen(Request r)
        {
            // Also served below the base path /anzen (a virtual directory), whose tokens hold only there.
            var basePath = r.Path.StartsWith("/anzen/") ? "/anzen" : "";
            r.Path = r.Path.Substring(basePath.Length);
            if (r.Path == "/api/auth/login" && r.Method == "POST")
            {
                var login = ParseJson(r.Text);
                var user = _settings["anzenUsers"].FirstOrDefault(u => (string)u["username"] == (string)Get(login, "username") && (string)u["password"] == (string)Get(login, "password"));
                if (user == null)
                    return Json(200, new JObject { ["Successful"] = false });
                var token = NewId();
                _anzenTokens[basePath + token] = DateTime.UtcNow.AddHours(1);
                return Json(200, new JObject { ["Successful"] = true, ["UserId"] = PathId("user:" + user["username"]), ["Token"] = token, ["ValidUntil"] = _anzenTokens[basePath + token] });
            }
            if (!_anzenTokens.TryGetValue(basePath + (r.Headers["Authorization"] ?? ""), out var until) || until < DateTime.UtcNow)
                return Json(401, new JObject { ["Successful"] = false });
            if (r.Path == "/api/browse/getfolderbypath")
            {
                var relative = (r.Query["folderpath"] ?? "").Trim('/');
                var exists = Directory.Exists(Path.Combine(AnzenRoot, relative));
                return Json(200, new JObject { ["IsFolder"] = exists, ["Name"] = relative.Split('/').Last(), ["Id"] = exists ? PathId(relative).ToString() : null, ["TotalPath"] = relative });
            }
            if (r.Path == "/api/browse/foldercontent")
            {
                var folder = Guid.TryParse(r.Query["folderId"], out var folderId) ? FindAnzen(folderId, true) : null;
                if (folder == null)
                    return Json(404, new JObject { ["Successful"] = false });
                var term = r.Query["filterterm"] ?? "";
                var pattern = "^" + Regex.Escape(term).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                var items = Directory.GetDirectories(folder).Select(d => new { Path = d, IsFolder = true })
                    .Concat(Directory.GetFiles(folder).Select(f => new { Path = f, IsFolder = false }))
                    .Where(i => term == "" || (term.IndexOfAny(new[] { '*', '?' }) >= 0 ? Regex.IsMatch(Path.GetFileName(i.Path), pattern, RegexOptions.IgnoreCase) : Path.GetFileName(i.Path).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0))
                    .OrderBy(i => Path.GetFileName(i.Path)).ToList();
                int.TryParse(r.Query["pageNo"], out var pageNo);
                var pageSize = int.TryParse(r.Query["pageSize"], out var size) ? size : 20;
                var objects = items.Skip(pageNo * pageSize).Take(pageSize).Select(i => new JObject
                {
                    ["Id"] = PathId(Relative(i.Path)),
                    ["DocumentId"] = i.IsFolder ? null : PathId("document:" + Relative(i.Path)).ToString(),
                    ["IsFolder"] = i.IsFolder,
                    ["Name"] = Path.GetFileName(i.Path),
                    ["FileExtension"] = i.IsFolder ? null : Path.GetExtension(i.Path),
                    ["FolderId"] = PathId(Relative(folder)),
                    ["TotalPath"] = Relative(i.Path)
                });
                return Json(200, new JObject { ["TotalRows"] = items.Count, ["Objects"] = new JArray(objects), ["LicenseIsInvalid"] = false });
            }
            Guid.TryParse(r.Query["documentVersionId"], out var versionId);
            var document = FindAnzen(versionId, false);
            if (document == null)
                return Json(404, new JObject { ["Successful"] = false });
            if (r.Path == "/api/document/generatedownloadtoken")
            {
                var token = NewId();
                _downloadTokens[token] = versionId;
                return Json(200, token);
            }
            if (r.Path == "/api/document/download")
            {
                if (!_downloadTokens.TryGetValue(r.Query["downloadToken"] ?? "", out var tokenFor) || tokenFor != versionId)
                    return Json(403, new JObject { ["Successful"] = false });
                return new Reply { Status = 200, ContentType = MimeMapping.GetMimeMapping(document), Body = File.ReadAllBytes(document) };
            }
            return Json(404, new JObject { ["Successful"] = false });
        }
        #endregion
    }
}
