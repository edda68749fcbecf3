// Stand-in for the EWS managed API: items, their properties and search filters (see ExchangeService.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum DefaultExtendedPropertySet { Common, PublicStrings, Address, Appointment }
    public enum MapiPropertyType { Integer, IntegerArray, String, Boolean, SystemTime }
    public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, WorkingElsewhere, NoData }
    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
    public enum PhysicalAddressKey { Business, Home, Other }
    public enum PhoneNumberKey
    {
        AssistantPhone, BusinessFax, BusinessPhone, BusinessPhone2, Callback, CarPhone, CompanyMainPhone, HomeFax, HomePhone,
        HomePhone2, Isdn, MobilePhone, OtherFax, OtherTelephone, Pager, PrimaryPhone, RadioPhone, Telex, TtyTddPhone
    }

    public abstract class PropertyDefinitionBase { }

    /// <summary>A property of the item classes, found by its name.</summary>
    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name) { Name = name; }
        public string Name { get; }
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType)
        {
            PropertySet = propertySet;
            Name = name;
            MapiType = mapiType;
        }

        public DefaultExtendedPropertySet PropertySet { get; }
        public string Name { get; }
        public MapiPropertyType MapiType { get; }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition Body = new PropertyDefinition("Body");
        public static readonly PropertyDefinition Categories = new PropertyDefinition("Categories");
    }

    public static class AppointmentSchema
    {
        public static readonly PropertyDefinition Start = new PropertyDefinition("Start");
        public static readonly PropertyDefinition StartTimeZone = new PropertyDefinition("StartTimeZone");
        public static readonly PropertyDefinition End = new PropertyDefinition("End");
        public static readonly PropertyDefinition EndTimeZone = new PropertyDefinition("EndTimeZone");
        public static readonly PropertyDefinition LegacyFreeBusyStatus = new PropertyDefinition("LegacyFreeBusyStatus");
        public static readonly PropertyDefinition IsAllDayEvent = new PropertyDefinition("IsAllDayEvent");
        public static readonly PropertyDefinition Location = new PropertyDefinition("Location");
    }

    public static class ContactSchema
    {
        public static readonly PropertyDefinition Birthday = new PropertyDefinition("Birthday");
        public static readonly PropertyDefinition WeddingAnniversary = new PropertyDefinition("WeddingAnniversary");
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id");
    }

    public class ItemId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; }
        public override string ToString() => UniqueId;
    }

    public class MessageBody
    {
        public MessageBody(string text) { Text = text; }
        public string Text { get; }
        public static implicit operator MessageBody(string text) => new MessageBody(text);
        public static implicit operator string(MessageBody messageBody) => messageBody?.Text;
    }

    public class StringList : List<string> { }

    public class ExtendedProperty
    {
        object _value;

        [JsonProperty] public ExtendedPropertyDefinition PropertyDefinition { get; internal set; }

        /// <summary>Kept in the type the definition names (an Integer stays an int, also when read from the file).</summary>
        [JsonProperty]
        public object Value
        {
            get => _value;
            internal set => _value = PropertyDefinition?.MapiType == MapiPropertyType.Integer ? Convert.ToInt32(value) : value;
        }
    }

    public class ExtendedPropertyCollection : List<ExtendedProperty> { }

    [JsonObject(MemberSerialization.OptIn)]
    public class Item
    {
        internal ExchangeService Service;

        protected Item() { }
        protected Item(ExchangeService service) { Service = service; }

        [JsonProperty] public ItemId Id { get; private set; }
        [JsonProperty] public string Subject { get; set; }
        [JsonProperty] public MessageBody Body { get; set; }
        [JsonProperty] public StringList Categories { get; set; }
        [JsonProperty] public ExtendedPropertyCollection ExtendedProperties { get; private set; } = new ExtendedPropertyCollection();
        [JsonProperty] public DateTime LastModifiedTime { get; private set; }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            // Matches an existing property by name only; EWS tells extended properties apart by
            // the whole definition, property set and type included.
            ExtendedProperties.RemoveAll(p => p.PropertyDefinition.Name == extendedPropertyDefinition.Name);
            ExtendedProperties.Add(new ExtendedProperty { PropertyDefinition = extendedPropertyDefinition, Value = value });
        }

        /// <summary>Reads the item again from its mailbox.</summary>
        public void Load(PropertySet propertySet = null) =>
            ExchangeService.Copy(Service.Read("GetItem " + Id).FolderOf(Id).First(i => i.Id.UniqueId == Id.UniqueId), this);

        /// <summary>
        /// The delete mode is ignored: the item is always removed for good, where EWS's SoftDelete
        /// keeps it recoverable and MoveToDeletedItems moves it to Deleted Items.
        /// </summary>
        public void Delete(DeleteMode deleteMode)
        {
            var mailbox = Service.Read("DeleteItem " + Id);
            mailbox.FolderOf(Id).RemoveAll(i => i.Id.UniqueId == Id.UniqueId);
            Service.Write(mailbox);
        }

        protected void Create(WellKnownFolderName folder)
        {
            var mailbox = Service.Read("CreateItem in " + folder);
            // The id is a new hex GUID, not an id issued by Exchange.
            Id = new ItemId(Guid.NewGuid().ToString("N"));
            LastModifiedTime = DateTime.UtcNow;
            mailbox[folder.ToString()].Add(this);
            Service.Write(mailbox);
        }

        protected void Update()
        {
            var mailbox = Service.Read("UpdateItem " + Id);
            var items = mailbox.FolderOf(Id);
            LastModifiedTime = DateTime.UtcNow;
            // The stored item is replaced whole by this object, whereas EWS sends only the changed
            // properties; the conflict mode passed to Update is ignored.
            items[items.FindIndex(i => i.Id.UniqueId == Id.UniqueId)] = this;
            Service.Write(mailbox);
        }

        /// <summary>An item that shows a search filter the folder's id as its own.</summary>
        internal static Item OfFolder(FolderId folderId) => new Item { Id = new ItemId(folderId.ToString()) };

        /// <summary>The value a search filter or sort order sees for a property, null when the item lacks it.</summary>
        internal object ValueOf(PropertyDefinitionBase definition)
        {
            if (definition is ExtendedPropertyDefinition extended)
                return ExtendedProperties.FirstOrDefault(p => p.PropertyDefinition.Name == extended.Name)?.Value;
            var value = GetType().GetProperty(((PropertyDefinition)definition).Name)?.GetValue(this);
            return value is ItemId id ? id.UniqueId : value is MessageBody body ? body.Text : value;
        }
    }

    public class Appointment : Item
    {
        [JsonProperty] string _startTimeZone, _endTimeZone;

        Appointment() { }
        public Appointment(ExchangeService service) : base(service) { }

        [JsonProperty] public DateTime Start { get; set; }
        [JsonProperty] public DateTime End { get; set; }
        [JsonProperty] public bool IsAllDayEvent { get; set; }
        [JsonProperty] public string Location { get; set; }
        [JsonProperty] public LegacyFreeBusyStatus LegacyFreeBusyStatus { get; set; }

        public TimeZoneInfo StartTimeZone
        {
            get => _startTimeZone == null ? null : TimeZoneInfo.FindSystemTimeZoneById(_startTimeZone);
            set => _startTimeZone = value?.Id;
        }

        public TimeZoneInfo EndTimeZone
        {
            get => _endTimeZone == null ? null : TimeZoneInfo.FindSystemTimeZoneById(_endTimeZone);
            set => _endTimeZone = value?.Id;
        }

        /// <summary>
        /// No invitations go out whatever the mode; the appointment is only added to Calendar.
        /// </summary>
        public void Save(SendInvitationsMode sendInvitationsMode) => Create(WellKnownFolderName.Calendar);

        public void Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendInvitationsOrCancellationsMode) => Update();
    }

    public class EmailAddress
    {
        public EmailAddress(string address) { Address = address; }
        public string Address { get; }
        public static implicit operator EmailAddress(string address) => new EmailAddress(address);
    }

    public class EmailAddressCollection : List<EmailAddress> { }

    public class EmailAddressDictionary : Dictionary<EmailAddressKey, EmailAddress>
    {
        public bool Contains(EmailAddressKey key) => ContainsKey(key);
    }

    public class PhoneNumberDictionary : Dictionary<PhoneNumberKey, string>
    {
        public bool Contains(PhoneNumberKey key) => ContainsKey(key);
    }

    public class PhysicalAddressEntry
    {
        public string Street { get; set; }
    }

    public class PhysicalAddressDictionary : Dictionary<PhysicalAddressKey, PhysicalAddressEntry>
    {
        public bool Contains(PhysicalAddressKey key) => ContainsKey(key);
    }

    public class Contact : Item
    {
        [JsonProperty] byte[] _contactPicture;

        Contact() { }
        public Contact(ExchangeService service) : base(service) { }

        [JsonProperty] public string FileAs { get; set; }
        [JsonProperty] public string Surname { get; set; }
        [JsonProperty] public string GivenName { get; set; }
        [JsonProperty] public string CompanyName { get; set; }
        [JsonProperty] public string BusinessHomePage { get; set; }
        [JsonProperty] public string JobTitle { get; set; }
        [JsonProperty] public string AssistantName { get; set; }
        [JsonProperty] public DateTime? Birthday { get; set; }
        [JsonProperty] public EmailAddressDictionary EmailAddresses { get; private set; } = new EmailAddressDictionary();
        [JsonProperty] public PhoneNumberDictionary PhoneNumbers { get; private set; } = new PhoneNumberDictionary();
        [JsonProperty] public PhysicalAddressDictionary PhysicalAddresses { get; private set; } = new PhysicalAddressDictionary();

        public void Save() => Create(WellKnownFolderName.Contacts);

        /// <summary>The picture is kept with the contact (the real API saves it as its picture attachment).</summary>
        public void SetContactPicture(byte[] content) => _contactPicture = content;

        public void Update(ConflictResolutionMode conflictResolutionMode) => Update();
    }

    public class EmailMessage : Item
    {
        EmailMessage() { }
        public EmailMessage(ExchangeService service) : base(service) { }

        [JsonProperty] public EmailAddressCollection ToRecipients { get; private set; } = new EmailAddressCollection();

        /// <summary>No mail leaves this stand-in: the message is kept in Sent Items.</summary>
        public void Send() => Create(WellKnownFolderName.SentItems);
    }

    /// <summary>
    /// Only equal, not equal, greater, greater-or-equal and And/Or collections exist here; EWS also
    /// has IsLessThan, IsLessThanOrEqualTo, ContainsSubstring, Exists and Not, among others.
    /// </summary>
    public abstract class SearchFilter
    {
        internal abstract bool Matches(Item item);

        /// <summary>Numbers of any type compare by value; other values (text, dates) by their own order; null first.</summary>
        internal static readonly IComparer<object> ValueComparer = Comparer<object>.Create((a, b) =>
            a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1)
            : a.GetType() == b.GetType() && a is IComparable comparable ? comparable.CompareTo(b)
            : Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b)));

        public abstract class RelationalFilter : SearchFilter
        {
            readonly PropertyDefinitionBase _propertyDefinition;
            readonly object _value;

            protected RelationalFilter(PropertyDefinitionBase propertyDefinition, object value)
            {
                _propertyDefinition = propertyDefinition;
                _value = value;
            }

            /// <summary>An item without the property matches only "is not equal to".</summary>
            internal override bool Matches(Item item)
            {
                var itemValue = item.ValueOf(_propertyDefinition);
                return itemValue == null ? this is IsNotEqualTo : Holds(ValueComparer.Compare(itemValue, _value));
            }

            protected abstract bool Holds(int comparison);
        }

        public class IsEqualTo : RelationalFilter
        {
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) { }
            protected override bool Holds(int comparison) => comparison == 0;
        }

        public class IsNotEqualTo : RelationalFilter
        {
            public IsNotEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) { }
            protected override bool Holds(int comparison) => comparison != 0;
        }

        public class IsGreaterThan : RelationalFilter
        {
            public IsGreaterThan(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) { }
            protected override bool Holds(int comparison) => comparison > 0;
        }

        public class IsGreaterThanOrEqualTo : RelationalFilter
        {
            public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) { }
            protected override bool Holds(int comparison) => comparison >= 0;
        }

        public class SearchFilterCollection : SearchFilter
        {
            readonly LogicalOperator _logicalOperator;
            readonly SearchFilter[] _searchFilters;

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                _logicalOperator = logicalOperator;
                _searchFilters = searchFilters;
            }

            internal override bool Matches(Item item) =>
                _logicalOperator == LogicalOperator.And ? _searchFilters.All(f => f.Matches(item)) : _searchFilters.Any(f => f.Matches(item));
        }
    }
}
