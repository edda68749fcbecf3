// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook, not served): the members the add-in calls,
// kept in memory. One session with one store (its root folder holds the folders); folders, items, user properties and
// Restrict over them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Keeps an Outlook session in memory: one store whose root folder holds the folders that
    /// AddFolder creates, each with its saved items and with the user-defined fields that items
    /// register when they add a user property with AddToFolderFields. Items join their folder's
    /// list on first Save and leave it on Delete. Restrict filters a folder's items on those
    /// fields, and the NameSpace finds folders and items by their generated ids.
    /// </summary>
    public enum OlItemType { olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3 }
    public enum OlUserPropertyType { olInteger = 20 }
    public enum OlGender { olUnspecified = 0, olFemale = 1, olMale = 2 }
    public enum OlBusyStatus { olBusy = 2, olOutOfOffice = 3 }

    public class Application
    {
        public Application() { Session = new NameSpace(this); }
        public NameSpace Session { get; }
    }

    public class NameSpace
    {
        private readonly List<MAPIFolder> _folders = new List<MAPIFolder>();
        private readonly MAPIFolder _root;
        internal NameSpace(Application application) { Application = application; _folders.Add(_root = new MAPIFolder(this, "Outlook")); }
        public Application Application { get; }
        public string StoreID { get; } = NewId();

        /// <summary>The store's root folder.</summary>
        public Folders Folders => new Folders(new[] { _root });

        /// <summary>Creates a folder in the store (what the user does in Outlook).</summary>
        public MAPIFolder AddFolder(string name)
        {
            var folder = new MAPIFolder(this, name);
            _folders.Add(folder);
            _root.Children.Add(folder);
            return folder;
        }

        public MAPIFolder GetFolderFromID(string EntryIDFolder, string EntryIDStore)
        {
            return _folders.FirstOrDefault(f => f.EntryID == EntryIDFolder && f.StoreID == EntryIDStore)
                   ?? throw new COMException("The folder could not be found.");
        }

        public object GetItemFromID(string EntryIDItem, string EntryIDStore)
        {
            return _folders.Where(f => f.StoreID == EntryIDStore).SelectMany(f => f.Saved)
                       .FirstOrDefault(i => i.EntryID == EntryIDItem)
                   ?? throw new COMException("The item could not be found.");
        }

        internal static string NewId() => Guid.NewGuid().ToString("N").ToUpperInvariant();
    }

    public class MAPIFolder
    {
        internal readonly List<OutlookItem> Saved = new List<OutlookItem>();
        internal readonly List<MAPIFolder> Children = new List<MAPIFolder>();
        internal MAPIFolder(NameSpace session, string name) { Session = session; Name = name; }
        internal NameSpace Session { get; }
        public string Name { get; set; }
        public string EntryID { get; } = NameSpace.NewId();
        public string StoreID => Session.StoreID;
        public Application Application => Session.Application;
        public Items Items => new Items(this, Saved);
        public Folders Folders => new Folders(Children);
        public UserDefinedProperties UserDefinedProperties { get; } = new UserDefinedProperties();
    }

    public class Folders : IEnumerable
    {
        private readonly IEnumerable<MAPIFolder> _folders;
        internal Folders(IEnumerable<MAPIFolder> folders) { _folders = folders; }
        public IEnumerator GetEnumerator() => _folders.GetEnumerator();
    }

    public class UserDefinedProperty
    {
        public string Name { get; internal set; }
        public OlUserPropertyType Type { get; internal set; }
    }

    public class UserDefinedProperties
    {
        private readonly List<UserDefinedProperty> _properties = new List<UserDefinedProperty>();
        public UserDefinedProperty Find(string Name) => _properties.FirstOrDefault(p => p.Name == Name);

        public UserDefinedProperty Add(string Name, OlUserPropertyType Type)
        {
            var property = Find(Name) ?? new UserDefinedProperty { Name = Name, Type = Type };
            if (!_properties.Contains(property)) _properties.Add(property);
            return property;
        }
    }

    public class Items
    {
        private static readonly Regex Term = new Regex(@"^\s*\[(\w+)\]\s*(<>|>|<|=)\s*(-?\d+)\s*$");
        private readonly MAPIFolder _folder;
        private readonly List<OutlookItem> _items;
        /// <summary>
        /// Copies the folder's items at the time of the call, so items saved or deleted later don't
        /// show in this object, unlike Outlook, whose Items collection follows the folder.
        /// </summary>
        internal Items(MAPIFolder folder, IEnumerable<OutlookItem> items) { _folder = folder; _items = items.ToList(); }

        public int Count => _items.Count;

        /// <summary>1-based, as in Outlook.</summary>
        public dynamic this[int index] => _items[index - 1];

        public object Add(OlItemType Type)
        {
            switch (Type)
            {
                case OlItemType.olContactItem: return new ContactItem(_folder);
                case OlItemType.olAppointmentItem: return new AppointmentItem(_folder);
                case OlItemType.olTaskItem: return new TaskItem(_folder);
                // Outlook can also create mail and other item types; this stub throws for any type
                // other than the three above.
                default: throw new COMException("Item type not supported.");
            }
        }

        /// <summary>
        /// Filters on integer user properties: terms "[Name] op number" (op one of &gt;, &lt;, =, &lt;&gt;) joined by AND.
        /// A name must be a field of the folder. An item without the property matches only &lt;&gt;.
        /// </summary>
        public Items Restrict(string Filter)
        {
            // Handles far less than Outlook, which also takes strings, dates, OR and other filter
            // forms; any term outside "[Name] op integer" throws here.
            var terms = Regex.Split(Filter, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(t =>
            {
                var m = Term.Match(t);
                if (!m.Success) throw new COMException("Cannot parse condition: " + t);
                if (_folder.UserDefinedProperties.Find(m.Groups[1].Value) == null)
                    throw new COMException("The property \"" + m.Groups[1].Value + "\" is unknown.");
                return m;
            }).ToList();
            return new Items(_folder, _items.Where(item => terms.All(m => Matches(item, m))));
        }

        private static bool Matches(OutlookItem item, Match term)
        {
            var property = item.UserProperties.Find(term.Groups[1].Value);
            var op = term.Groups[2].Value;
            if (property?.Value == null) return op == "<>";
            var c = Convert.ToInt64(property.Value).CompareTo(long.Parse(term.Groups[3].Value));
            return op == "=" ? c == 0 : op == "<>" ? c != 0 : op == ">" ? c > 0 : c < 0;
        }
    }

    public class UserProperty
    {
        private object _value;
        public string Name { get; internal set; }
        public OlUserPropertyType Type { get; internal set; }

        public dynamic Value
        {
            get => _value;
            set => _value = Type == OlUserPropertyType.olInteger ? Convert.ToInt32(value) : value;
        }
    }

    public class UserProperties
    {
        private readonly List<UserProperty> _properties = new List<UserProperty>();
        private readonly MAPIFolder _folder;
        internal UserProperties(MAPIFolder folder) { _folder = folder; }
        public UserProperty Find(string Name) => _properties.FirstOrDefault(p => p.Name == Name);

        public UserProperty Add(string Name, OlUserPropertyType Type, bool AddToFolderFields)
        {
            if (AddToFolderFields) _folder.UserDefinedProperties.Add(Name, Type);
            var property = Find(Name);
            if (property == null) _properties.Add(property = new UserProperty { Name = Name, Type = Type });
            return property;
        }
    }

    /// <summary>What contact, appointment and task items share. An item joins its folder when first saved.</summary>
    public abstract class OutlookItem
    {
        private readonly MAPIFolder _folder;
        internal OutlookItem(MAPIFolder folder) { _folder = folder; UserProperties = new UserProperties(folder); }
        public string EntryID { get; private set; } = "";
        public UserProperties UserProperties { get; }
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";

        public void Save()
        {
            if (EntryID.Length > 0) return;
            EntryID = NameSpace.NewId();
            _folder.Saved.Add(this);
        }

        public void Delete()
        {
            if (!_folder.Saved.Remove(this)) throw new COMException("The item has been moved or deleted.");
        }
    }

    public class ContactItem : OutlookItem
    {
        internal ContactItem(MAPIFolder folder) : base(folder) { }
        public OlGender Gender;
        public DateTime Birthday = new DateTime(4501, 1, 1);
        public bool HasPicture;
        public string FirstName = "", LastName = "", CompanyName = "", JobTitle = "", Email1Address = "", Email1DisplayName = "",
            Email2Address = "", Email2DisplayName = "", Email3Address = "", Email3DisplayName = "", BusinessTelephoneNumber = "",
            Business2TelephoneNumber = "", BusinessFaxNumber = "", BusinessHomePage = "", MobileTelephoneNumber = "",
            BusinessAddress = "", BusinessAddressCity = "", BusinessAddressCountry = "", BusinessAddressPostOfficeBox = "",
            BusinessAddressPostalCode = "", BusinessAddressState = "", BusinessAddressStreet = "", AssistantName = "",
            AssistantTelephoneNumber = "", BillingInformation = "", CallbackTelephoneNumber = "", CarTelephoneNumber = "",
            Categories = "", Children = "", Companies = "", ComputerNetworkName = "", CustomerID = "", Department = "", FTPSite = "",
            GovernmentIDNumber = "", Hobby = "", HomeAddress = "", HomeAddressCity = "", HomeAddressCountry = "",
            HomeAddressPostOfficeBox = "", HomeAddressPostalCode = "", HomeAddressState = "", HomeAddressStreet = "",
            HomeFaxNumber = "", HomeTelephoneNumber = "", Home2TelephoneNumber = "", ISDNNumber = "", Language = "",
            MailingAddress = "", MailingAddressCity = "", MailingAddressCountry = "", MailingAddressPostOfficeBox = "",
            MailingAddressPostalCode = "", MailingAddressState = "", MailingAddressStreet = "", ManagerName = "", Mileage = "",
            NickName = "", OfficeLocation = "", OrganizationalIDNumber = "", OtherAddress = "", OtherAddressCity = "",
            OtherAddressCountry = "", OtherAddressPostOfficeBox = "", OtherAddressPostalCode = "", OtherAddressState = "",
            OtherAddressStreet = "", OtherFaxNumber = "", OtherTelephoneNumber = "", PagerNumber = "", PersonalHomePage = "",
            PrimaryTelephoneNumber = "", Profession = "", RadioTelephoneNumber = "", ReferredBy = "", TelexNumber = "", Title = "",
            User1 = "", User2 = "", User3 = "", User4 = "", WebPage = "";

        /// <summary>
        /// Only reads the file and sets HasPicture when it isn't empty, unlike Outlook, which
        /// attaches the picture to the contact; AddBusinessCardLogoPicture below reads its file and
        /// keeps nothing.
        /// </summary>
        public void AddPicture(string Path) => HasPicture = File.ReadAllBytes(Path).Length > 0;
        public void AddBusinessCardLogoPicture(string Path) => File.ReadAllBytes(Path);
    }

    public class AppointmentItem : OutlookItem
    {
        internal AppointmentItem(MAPIFolder folder) : base(folder) { }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDayEvent { get; set; }
        public OlBusyStatus BusyStatus { get; set; } = OlBusyStatus.olBusy;
    }

    public class TaskItem : OutlookItem
    {
        internal TaskItem(MAPIFolder folder) : base(folder) { }
        public bool Complete { get; set; }
        public DateTime DateCompleted { get; set; } = new DateTime(4501, 1, 1);
        public DateTime DueDate { get; set; } = new DateTime(4501, 1, 1);
    }
}
