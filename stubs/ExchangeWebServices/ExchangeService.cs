// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data), which is not served here: only the
// members that part 024 calls. Instead of talking to an Exchange server, each mailbox (the impersonated SMTP
// address) is kept in a JSON file, folder by folder, so that a sync's result can be read back. A file: URL
// names the folder of these files; any other URL keeps them under LocalApplicationData/ExchangeWebServices/<host>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }
    public enum TraceFlags : long { None = 0, All = long.MaxValue }
    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }
    public enum WellKnownFolderName { Root, Calendar, Contacts, Inbox, SentItems }
    public enum FolderTraversal { Shallow, Deep, SoftDeleted }
    public enum ItemTraversal { Shallow, SoftDeleted, Associated }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum SortDirection { Ascending, Descending }
    public enum LogicalOperator { And, Or }
    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }
    public enum SendInvitationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }
    public enum SendInvitationsOrCancellationsMode { SendToNone, SendOnlyToAll, SendOnlyToChanged, SendToAllAndSaveCopy, SendToChangedAndSaveCopy }
    public enum ConflictResolutionMode { NeverOverwrite, AutoResolve, AlwaysOverwrite }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public abstract class ExchangeCredentials { }

    public class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password) : this(new NetworkCredential(username, password)) { }
        public WebCredentials(ICredentials credentials) { Credentials = credentials; }
        public ICredentials Credentials { get; }
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) { Token = token; }
        public string Token { get; }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; }
        public string Id { get; }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) : this(requestedServerVersion, TimeZoneInfo.Local) { }
        /// <summary>
        /// The requested version is dropped, whereas the EWS ExchangeService keeps it as
        /// RequestedServerVersion; nothing in this stub varies by version.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone) { TimeZone = timeZone; }

        public TimeZoneInfo TimeZone { get; }
        public Uri Url { get; set; }
        public bool TraceEnabled { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public ITraceListener TraceListener { get; set; }
        /// <summary>
        /// Credentials and UseDefaultCredentials are only stored: this stub authenticates nothing,
        /// while EWS sends them with each request.
        /// </summary>
        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }
        /// <summary>
        /// Only Id is used, as the mailbox file's name; IdType is ignored.
        /// </summary>
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            IEnumerable<Item> items = Read("FindItems " + parentFolderId)[parentFolderId.ToString()].Where(searchFilter.Matches).ToList();
            // LINQ sorts are stable, so sorting by the last key first gives the order of all keys.
            foreach (var order in view.OrderBy.AsEnumerable().Reverse())
                items = order.Value == SortDirection.Ascending
                    ? items.OrderBy(i => i.ValueOf(order.Key), SearchFilter.ValueComparer)
                    : items.OrderByDescending(i => i.ValueOf(order.Key), SearchFilter.ValueComparer);
            var all = items.ToList();
            var page = all.Skip(view.Offset).Take(view.PageSize).ToList();
            page.ForEach(i => i.Service = this);
            // Unlike EWS's FindItemsResults, this carries no TotalCount or NextPageOffset, and
            // ItemView.Traversal is ignored, so soft-deleted or associated items never come back.
            return new FindItemsResults<Item>(page, view.Offset + page.Count < all.Count);
        }

        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented
        };

        string MailboxPath
        {
            get
            {
                var folder = Url.IsFile ? Url.LocalPath
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExchangeWebServices", Url.Host);
                return Path.Combine(folder, (ImpersonatedUserId?.Id ?? "default") + ".json");
            }
        }

        /// <summary>Reads the current mailbox; a mailbox never written has its standard folders, empty.</summary>
        internal Mailbox Read(string request)
        {
            // Traces one short line under the type EwsRequest per call, not the SOAP request and
            // response that EWS traces; TraceFlags is ignored.
            if (TraceEnabled)
                TraceListener?.Trace("EwsRequest", request + " in " + MailboxPath);
            return File.Exists(MailboxPath)
                ? JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(MailboxPath), JsonSettings)
                : new Mailbox();
        }

        internal void Write(Mailbox mailbox)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MailboxPath));
            File.WriteAllText(MailboxPath, JsonConvert.SerializeObject(mailbox, JsonSettings));
        }

        internal static void Copy(Item from, Item to) => JsonConvert.PopulateObject(JsonConvert.SerializeObject(from, JsonSettings), to, JsonSettings);
    }

    /// <summary>The folders of one mailbox by name, each with its items.</summary>
    internal class Mailbox : Dictionary<string, List<Item>>
    {
        public Mailbox()
        {
            foreach (var name in new[] { WellKnownFolderName.Calendar, WellKnownFolderName.Contacts, WellKnownFolderName.Inbox, WellKnownFolderName.SentItems })
                this[name.ToString()] = new List<Item>();
        }

        /// <summary>
        /// A plain Exception, where EWS raises a ServiceResponseException with the error code
        /// ErrorItemNotFound.
        /// </summary>
        internal List<Item> FolderOf(ItemId id) =>
            Values.FirstOrDefault(f => f.Any(i => i.Id.UniqueId == id?.UniqueId))
            ?? throw new Exception("The specified object was not found in the store.");
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem>
    {
        internal FindItemsResults(List<TItem> items, bool moreAvailable) { Items = items; MoreAvailable = moreAvailable; }
        public List<TItem> Items { get; }
        public bool MoreAvailable { get; }
        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName) { FolderName = folderName; }
        public WellKnownFolderName FolderName { get; }
        public override string ToString() => FolderName.ToString();
    }

    public class Folder
    {
        ExchangeService _service;

        public FolderId Id { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>
        /// Makes no request and ignores the property set; the display name is the enum name, not
        /// the mailbox's own, possibly localized, folder name.
        /// </summary>
        public static Folder Bind(ExchangeService service, WellKnownFolderName name, PropertySet propertySet = null) =>
            new Folder { _service = service, Id = new FolderId(name), DisplayName = name.ToString() };

        /// <summary>Folder properties are set in Bind and never change here.</summary>
        public void Load() { }

        /// <summary>The root holds the mailbox's folders; they hold no subfolders.</summary>
        public List<Folder> FindFolders(FolderView view) =>
            Id.FolderName != WellKnownFolderName.Root ? new List<Folder>()
            : _service.Read("FindFolders").Keys.Take(view.PageSize)
                .Select(name => Bind(_service, (WellKnownFolderName)Enum.Parse(typeof(WellKnownFolderName), name))).ToList();

        /// <summary>The folders below the root that the filter matches; a folder's id is its name.</summary>
        public List<Folder> FindFolders(SearchFilter searchFilter, FolderView view) =>
            FindFolders(new FolderView(int.MaxValue)).Where(f => searchFilter.Matches(Item.OfFolder(f.Id))).Take(view.PageSize).ToList();
    }

    public class FolderView
    {
        public FolderView(int pageSize) { PageSize = pageSize; }
        public int PageSize { get; }
        /// <summary>
        /// Ignored here: the folders below the root have no subfolders, so Deep gives the same list
        /// as Shallow; FindFolders also returns a plain List, not EWS's FindFoldersResults.
        /// </summary>
        public FolderTraversal Traversal { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class ItemView
    {
        public ItemView(int pageSize, int offset = 0) { PageSize = pageSize; Offset = offset; }
        public int PageSize { get; }
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }
        public ItemTraversal Traversal { get; set; }
        public OrderByCollection OrderBy { get; } = new OrderByCollection();
    }

    public class OrderByCollection : List<KeyValuePair<PropertyDefinitionBase, SortDirection>>
    {
        public void Add(PropertyDefinitionBase propertyDefinition, SortDirection sortDirection) =>
            Add(new KeyValuePair<PropertyDefinitionBase, SortDirection>(propertyDefinition, sortDirection));
    }

    /// <summary>Which properties a request loads; this stand-in always loads all of them.</summary>
    public class PropertySet : List<PropertyDefinitionBase>
    {
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) : base(additionalProperties)
        {
            BasePropertySet = basePropertySet;
        }

        public BasePropertySet BasePropertySet { get; }
    }
}
