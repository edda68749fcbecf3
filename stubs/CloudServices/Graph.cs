// Graph v1.0 routes of the cloud stand-in (see CloudServer.cs): mail folders and messages of a mailbox kept as
// .eml files (mailboxes/<address>/<folder>/<id>.eml), sendMail, events and contacts (calendars/ and contacts/
// <address>/<id>.json), and SharePoint drive items (drives/<library>/<path>).
using MimeKit;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace CloudServices
{
    public partial class CloudServer
    {
        private static readonly Dictionary<string, string> WellKnownFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "inbox", "Inbox" }, { "sentitems", "SentItems" }, { "deleteditems", "DeletedItems" }, { "drafts", "Drafts" }, { "junkemail", "JunkEmail" }
        };

        private Reply Graph(Request r, string path)
        {
            Match m;
            if ((m = Regex.Match(path, "^/users/([^/]+)(/.*)$")).Success)
            {
                var user = m.Groups[1].Value.ToLowerInvariant();
                var rest = m.Groups[2].Value;
                if (rest == "/sendMail" && r.Method == "POST")
                    return SendMail(r, user);
                if (rest == "/mailFolders")
                    return r.Method == "POST" ? CreateFolder(user, (string)Get(ParseJson(r.Text), "displayName")) : List(r, Folders(user));
                if ((m = Regex.Match(rest, "^/mailFolders/([^/]+)$")).Success)
                    return Folders(user).FirstOrDefault(f => (string)f["id"] == Path.GetFileName(FolderDir(user, m.Groups[1].Value))) is JObject folder
                        ? Json(200, folder) : GraphError(404, "ErrorItemNotFound", "The specified folder was not found.");
                if ((m = Regex.Match(rest, "^(?:/mailFolders/([^/]+))?/messages$")).Success && r.Method == "GET")
                    return List(r, Messages(user, m.Groups[1].Success ? m.Groups[1].Value : null));
                if ((m = Regex.Match(rest, @"^(?:/mailFolders/[^/]+)?/messages/([^/]+)(/\$value|/move)?$")).Success)
                    return Message(r, user, m.Groups[1].Value, m.Groups[2].Value);
                if ((m = Regex.Match(rest, "^/(?:calendar/)?(events|contacts)(?:/([^/]+))?$")).Success)
                    return Items(r, Path.Combine(_state, m.Groups[1].Value == "events" ? "calendars" : "contacts", user), m.Groups[2].Success ? m.Groups[2].Value : null);
            }
            if ((m = Regex.Match(path, "^/sites/(.+)/drive$")).Success && r.Method == "GET")
            {
                // sites/{host}:/sites/{library}: (or {host}:/sites/{library}:) names the library's drive.
                var library = m.Groups[1].Value.Split(new[] { '/', ':' }, StringSplitOptions.RemoveEmptyEntries).Last();
                return Directory.Exists(DriveDir(library))
                    ? Json(200, new JObject { ["id"] = library, ["name"] = library, ["driveType"] = "documentLibrary" })
                    : GraphError(404, "itemNotFound", "No document library '" + library + "'.");
            }
            if ((m = Regex.Match(path, @"^/drives/([^/]+)/(root|items/[^/:]+)(?::/?([^:]*):?)?(/children|/content|/createUploadSession)?$")).Success)
            {
                var itemPath = m.Groups[2].Value == "root" ? "" : ItemPath(m.Groups[2].Value.Substring(6));
                if (m.Groups[3].Value != "")
                    itemPath = (itemPath + "/" + m.Groups[3].Value).Trim('/');
                return DriveItem(r, m.Groups[1].Value, itemPath, m.Groups[4].Value);
            }
            return GraphError(404, "ResourceNotFound", "No Graph route " + r.Method + " " + path + " here.");
        }

        private static Reply GraphError(int status, string code, string message) =>
            Json(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });

        /// <summary>A page of $top (default 10) items after $skip that match $filter, with a next link while more follow.</summary>
        private static Reply List(Request r, IEnumerable<JObject> items)
        {
            var matching = items.Where(i => ODataFilter.Matches(r.Query["$filter"], i)).ToList();
            var top = int.TryParse(r.Query["$top"], out var t) ? t : 10;
            int.TryParse(r.Query["$skip"], out var skip);
            var page = new JObject { ["value"] = new JArray(matching.Skip(skip).Take(top)) };
            if (skip + top < matching.Count)
            {
                var query = HttpUtility.ParseQueryString(r.Query.ToString());
                query["$skip"] = (skip + top).ToString();
                page["@odata.nextLink"] = r.Base + r.Path.TrimStart('/') + "?" + query;
            }
            return Json(200, page);
        }

        #region Mail
        private string MailboxDir(string user) => Path.Combine(_state, "mailboxes", user);

        private string FolderDir(string user, string folderId) =>
            Path.Combine(MailboxDir(user), WellKnownFolders.TryGetValue(folderId, out var name) ? name : folderId);

        private IEnumerable<JObject> Folders(string user)
        {
            Directory.CreateDirectory(FolderDir(user, "inbox"));
            return Directory.GetDirectories(MailboxDir(user)).OrderBy(d => d).Select(FolderJson);
        }

        private static JObject FolderJson(string dir) => new JObject
        {
            ["id"] = Path.GetFileName(dir),
            ["displayName"] = Path.GetFileName(dir),
            ["parentFolderId"] = "msgfolderroot",
            ["childFolderCount"] = 0,
            ["totalItemCount"] = Directory.GetFiles(dir, "*.eml").Length
        };

        private Reply CreateFolder(string user, string displayName)
        {
            var dir = FolderDir(user, displayName);
            if (Directory.Exists(dir))
                return GraphError(409, "ErrorFolderExists", "A folder with the specified name already exists.");
            Directory.CreateDirectory(dir);
            return Json(201, FolderJson(dir));
        }

        private IEnumerable<JObject> Messages(string user, string folderId)
        {
            var dir = folderId == null ? MailboxDir(user) : FolderDir(user, folderId);
            if (!Directory.Exists(dir))
                return new JObject[0];
            return Directory.GetFiles(dir, "*.eml", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).Select(MessageJson);
        }

        private static JArray Recipients(InternetAddressList list) =>
            new JArray(list.Mailboxes.Select(Recipient));

        private static JObject Recipient(MailboxAddress address) =>
            address == null ? null : new JObject { ["emailAddress"] = new JObject { ["name"] = address.Name ?? address.Address, ["address"] = address.Address } };

        private static JObject MessageJson(string file)
        {
            var message = MimeMessage.Load(file);
            var html = message.HtmlBody;
            var received = new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToString("yyyy-MM-ddTHH:mm:ssZ");
            var from = Recipient(message.Sender ?? message.From.Mailboxes.FirstOrDefault());
            return new JObject
            {
                ["id"] = Path.GetFileNameWithoutExtension(file),
                ["parentFolderId"] = Path.GetFileName(Path.GetDirectoryName(file)),
                ["createdDateTime"] = received,
                ["receivedDateTime"] = received,
                ["sentDateTime"] = message.Date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["subject"] = message.Subject,
                ["internetMessageId"] = "<" + message.MessageId + ">",
                ["conversationId"] = message.References.FirstOrDefault() ?? message.MessageId,
                ["sender"] = from,
                ["from"] = from,
                ["toRecipients"] = Recipients(message.To),
                ["ccRecipients"] = Recipients(message.Cc),
                ["bccRecipients"] = Recipients(message.Bcc),
                ["hasAttachments"] = message.Attachments.Any(),
                ["body"] = new JObject { ["contentType"] = html != null ? "html" : "text", ["content"] = html ?? message.TextBody ?? "" }
            };
        }

        private Reply Message(Request r, string user, string id, string action)
        {
            var file = Directory.Exists(MailboxDir(user)) ? Directory.GetFiles(MailboxDir(user), id + ".eml", SearchOption.AllDirectories).FirstOrDefault() : null;
            if (file == null)
                return GraphError(404, "ErrorItemNotFound", "The specified object was not found in the store.");
            if (action == "/$value" && r.Method == "GET")
                return new Reply { Status = 200, ContentType = "text/plain", Body = File.ReadAllBytes(file) };
            if (action == "/move" && r.Method == "POST")
            {
                var dir = FolderDir(user, (string)Get(ParseJson(r.Text), "destinationId"));
                if (!Directory.Exists(dir) && !WellKnownFolders.ContainsValue(Path.GetFileName(dir)))
                    return GraphError(404, "ErrorItemNotFound", "The destination folder was not found.");
                Directory.CreateDirectory(dir);
                var moved = Path.Combine(dir, Path.GetFileName(file));
                File.Move(file, moved);
                return Json(201, MessageJson(moved));
            }
            if (action == "" && r.Method == "DELETE")
            {
                File.Delete(file);
                return Json(204, null);
            }
            if (action == "" && r.Method == "GET")
                return Json(200, MessageJson(file));
            return GraphError(405, "ErrorInvalidRequest", r.Method + " is not supported here.");
        }

        private static IEnumerable<MailboxAddress> GraphRecipients(JToken list) =>
            (list ?? new JArray()).Select(x => Get(x, "emailAddress")).Select(a => new MailboxAddress((string)Get(a, "name"), (string)Get(a, "address")));

        /// <summary>Takes a base64 MIME message (text/plain) or a JSON message; sends as the user of the URL.</summary>
        private Reply SendMail(Request r, string user)
        {
            MimeMessage message;
            var saveToSentItems = true;
            if (r.ContentType.StartsWith("text/plain"))
            {
                message = MimeMessage.Load(new MemoryStream(Convert.FromBase64String(r.Text.Trim())));
            }
            else
            {
                var request = ParseJson(r.Text);
                var json = Get(request, "message");
                saveToSentItems = (bool?)Get(request, "saveToSentItems") ?? true;
                message = new MimeMessage();
                message.From.Add(new MailboxAddress(null, user));
                message.To.AddRange(GraphRecipients(Get(json, "toRecipients")));
                message.Cc.AddRange(GraphRecipients(Get(json, "ccRecipients")));
                message.Bcc.AddRange(GraphRecipients(Get(json, "bccRecipients")));
                message.Subject = (string)Get(json, "subject") ?? "";
                var builder = new BodyBuilder();
                var body = Get(json, "body");
                if (string.Equals((string)Get(body, "contentType"), "html", StringComparison.OrdinalIgnoreCase))
                    builder.HtmlBody = (string)Get(body, "content");
                else
                    builder.TextBody = (string)Get(body, "content") ?? "";
                foreach (var attachment in Get(json, "attachments") ?? new JArray())
                    builder.Attachments.Add((string)Get(attachment, "name"), Convert.FromBase64String((string)Get(attachment, "contentBytes")));
                message.Body = builder.ToMessageBody();
            }
            var recipients = message.To.Concat(message.Cc).Concat(message.Bcc).ToList();
            if (recipients.Count == 0)
                return GraphError(400, "ErrorInvalidRecipients", "At least one recipient is not valid.");
            Deliver(message, recipients);
            if (saveToSentItems)
                Save(message, FolderDir(user, "sentitems"));
            return Json(202, null);
        }
        #endregion

        #region Events and contacts
        /// <summary>A collection of JSON objects as posted (PATCH replaces the properties it names).</summary>
        private Reply Items(Request r, string dir, string id)
        {
            Directory.CreateDirectory(dir);
            var file = id == null ? null : Path.Combine(dir, id + ".json");
            var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            if (id == null && r.Method == "GET")
                return List(r, Directory.GetFiles(dir, "*.json").OrderBy(File.GetCreationTimeUtc).Select(f => (JObject)ParseJson(File.ReadAllText(f))));
            if (id == null && r.Method == "POST")
            {
                var item = (JObject)ParseJson(r.Text);
                item["id"] = NewId();
                item["createdDateTime"] = item["lastModifiedDateTime"] = now;
                File.WriteAllText(Path.Combine(dir, item["id"] + ".json"), item.ToString());
                return Json(201, item);
            }
            if (!File.Exists(file))
                return GraphError(404, "ErrorItemNotFound", "The specified object was not found in the store.");
            var stored = (JObject)ParseJson(File.ReadAllText(file));
            switch (r.Method)
            {
                case "GET":
                    return Json(200, stored);
                case "PATCH":
                    foreach (var property in ((JObject)ParseJson(r.Text)).Properties())
                        stored[property.Name] = property.Value;
                    stored["id"] = id;
                    stored["lastModifiedDateTime"] = now;
                    File.WriteAllText(file, stored.ToString());
                    return Json(200, stored);
                case "DELETE":
                    File.Delete(file);
                    return Json(204, null);
            }
            return GraphError(405, "ErrorInvalidRequest", r.Method + " is not supported here.");
        }
        #endregion

        #region Drives
        private string DriveDir(string drive) => Path.Combine(_state, "drives", drive);

        /// <summary>Item ids are the item's path in the drive, base64url-encoded; the root is "root".</summary>
        private static string ItemId(string itemPath) =>
            itemPath == "" ? "root" : Convert.ToBase64String(Encoding.UTF8.GetBytes(itemPath)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string ItemPath(string itemId)
        {
            if (itemId == "root")
                return "";
            var base64 = itemId.Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        }

        private JObject ItemJson(string drive, string itemPath)
        {
            var full = Path.Combine(DriveDir(drive), itemPath);
            var parent = Path.GetDirectoryName(itemPath)?.Replace('\\', '/') ?? "";
            var item = new JObject
            {
                ["id"] = ItemId(itemPath),
                ["name"] = itemPath == "" ? "root" : Path.GetFileName(full),
                ["lastModifiedDateTime"] = new DateTimeOffset(File.GetLastWriteTimeUtc(full)).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["parentReference"] = new JObject { ["driveId"] = drive, ["id"] = ItemId(parent), ["path"] = "/drives/" + drive + "/root:/" + parent }
            };
            if (Directory.Exists(full))
                item["folder"] = new JObject { ["childCount"] = Directory.GetFileSystemEntries(full).Length };
            else
            {
                item["size"] = new FileInfo(full).Length;
                item["file"] = new JObject { ["mimeType"] = MimeMapping.GetMimeMapping(full) };
            }
            return item;
        }

        private Reply DriveItem(Request r, string drive, string itemPath, string action)
        {
            if (!Directory.Exists(DriveDir(drive)))
                return GraphError(404, "itemNotFound", "No drive '" + drive + "'.");
            var full = Path.Combine(DriveDir(drive), itemPath);
            if (action == "/createUploadSession" && r.Method == "POST")
                return Json(200, new JObject
                {
                    ["uploadUrl"] = r.Base + "upload/" + drive + "/" + ItemId(itemPath),
                    ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["nextExpectedRanges"] = new JArray("0-")
                });
            if (action == "/content" && r.Method == "PUT")
            {
                var created = !File.Exists(full);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, r.Body);
                return Json(created ? 201 : 200, ItemJson(drive, itemPath));
            }
            if (!File.Exists(full) && !Directory.Exists(full))
                return GraphError(404, "itemNotFound", "The resource could not be found.");
            if (action == "/children" && r.Method == "GET")
                return List(r, Directory.GetFileSystemEntries(full).OrderBy(e => e).Select(e => ItemJson(drive, (itemPath + "/" + Path.GetFileName(e)).Trim('/'))));
            if (action == "/content" && r.Method == "GET" && File.Exists(full))
                return new Reply { Status = 200, ContentType = MimeMapping.GetMimeMapping(full), Body = File.ReadAllBytes(full) };
            if (action == "" && r.Method == "GET")
                return Json(200, ItemJson(drive, itemPath));
            return GraphError(405, "invalidRequest", r.Method + " is not supported here.");
        }

        /// <summary>One byte range of an upload session (Content-Range: bytes from-to/total).</summary>
        private Reply UploadChunk(Request r, string drive, string itemPath)
        {
            var range = Regex.Match(r.Headers["Content-Range"] ?? "", @"bytes (\d+)-(\d+)/(\d+)");
            if (!range.Success || !Directory.Exists(DriveDir(drive)))
                return GraphError(400, "invalidRange", "Content-Range is missing or the drive is unknown.");
            long from = long.Parse(range.Groups[1].Value), to = long.Parse(range.Groups[2].Value), total = long.Parse(range.Groups[3].Value);
            var full = Path.Combine(DriveDir(drive), itemPath);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            using (var part = new FileStream(full + ".upload", FileMode.OpenOrCreate))
            {
                part.Position = from;
                part.Write(r.Body, 0, r.Body.Length);
            }
            if (to + 1 < total)
                return Json(202, new JObject { ["nextExpectedRanges"] = new JArray((to + 1) + "-") });
            File.Delete(full);
            File.Move(full + ".upload", full);
            return Json(201, ItemJson(drive, itemPath));
        }
        #endregion
    }
}
