using talriVel.MailConnector.SharedDTOs;
using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.GraphAPI;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TimeZoneConverter;
using Contact = talriVel.MailConnector.SharedDTOs.Contact;

namespace talriVel.VertecOfficeConnector.ExchangeSync.ExchangeOnlineSync
{
    /// <summary>
    /// Reads and writes the appointments and contacts of Exchange Online mailboxes through Microsoft Graph.
    /// Items are marked, as on premises, with the named properties VertecBoldId and VertecSyncType; VertecHash
    /// holds the SHA1 hash of the Vertec entry, which SyncManager compares before it modifies an item.
    /// </summary>
    class ExchangeOnlineConnector
    {
        /// <summary>
        /// Graph ids of named extended properties, in the form "type {property set guid} Name
        /// name". VertecProperties writes these same strings, and ExpandVertecProperties filters on
        /// them. Changing one therefore leaves items that are already marked unrecognized.
        /// </summary>
        private const string VertecBoldIdProperty = "Integer {00020329-0000-0000-C000-000000000046} Name VertecBoldId";
        private const string VertecHashProperty = "String {00020329-0000-0000-C000-000000000046} Name VertecHash";
        private const string VertecSyncTypeProperty = "Integer {00020329-0000-0000-C000-000000000046} Name VertecSyncType";
        /// <summary>
        /// KalenderVon values before this date count as unset in MapActivity.
        /// </summary>
        private static readonly DateTime MinimumDate = new DateTime(1900, 01, 01);

        private LoggingService _loggingService;
        private Configuration _configuration;
        private bool _forceMode;
        private GraphServiceClient _graphClient;

        public ExchangeOnlineConnector(LoggingService loggingService, Configuration configuration, bool forceMode)
        {
            _loggingService = loggingService;
            _configuration = configuration;
            _forceMode = forceMode;
        }

        /// <summary>
        /// The client is created on first use and then reused for the lifetime of the connector.
        /// </summary>
        private GraphServiceClient GraphClient => _graphClient ?? (_graphClient = GraphClientBuilder.CreateClient(_configuration.ExchangeCredentials));

        /// <summary>
        /// Appointments of the postbox's calendar that carry a Vertec id: with a sync type only those of that type,
        /// without one all but absences; with doNotSyncPast only those starting today or later; with vertecId only
        /// those of that Vertec entry. Keyed by Vertec id; a duplicate is logged and left out.
        /// </summary>
        public async Task<Dictionary<long, ExchangeObject>> FetchAppointmentsFromExchangeAsync(SyncConfig syncConfig, SyncType? syncType, bool doNotSyncPast, long? vertecId)
        {
            _loggingService.Log(LogSeverity.Information, "Fetching Appointments from Exchange Online.");
            var page = await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Events.GetAsync(request =>
            {
                // Only id and start are selected. The Vertec properties come through the expand,
                // which limits them to the three ids.
                request.QueryParameters.Select = new[] { "id", "start" };
                request.QueryParameters.Expand = new[] { ExpandVertecProperties };
                // Pages of 100 items. The PageIterator below follows the next links, so every
                // event of the calendar is visited.
                request.QueryParameters.Top = 100;
            });
            // Local midnight of today, as UTC; in UTC+1 this is 23:00 UTC of the day before. It is
            // compared with the start string, which Graph gives in UTC by default.
            var pastLimit = DateTime.Today.ToUniversalTime();
            var result = new Dictionary<long, ExchangeObject>();
            await PageIterator<Event, EventCollectionResponse>.CreatePageIterator(GraphClient, page, appointment =>
            {
                var exchangeObject = ToExchangeObject(appointment.Id, appointment.SingleValueExtendedProperties, out long id);
                // An id of 0 means the VertecBoldId is missing or not numeric, so the item is
                // skipped. Without a sync type, an item with no VertecSyncType also passes,
                // because null is not Absences.
                if (id > 0 && (syncType == null ? exchangeObject.SyncType != SyncType.Absences : exchangeObject.SyncType == syncType)
                    && (!doNotSyncPast || DateTime.Parse(appointment.Start.DateTime, CultureInfo.InvariantCulture) >= pastLimit)
                    && (vertecId == null || vertecId == id))
                {
                    AddUnique(result, id, exchangeObject, "Appointment");
                }
                // Returning true keeps the iterator moving on to the next item.
                return true;
            }).IterateAsync();
            _loggingService.Log(LogSeverity.Information, $"Fetched {result.Count} appointments.");
            return result;
        }

        public async Task<Dictionary<long, ExchangeObject>> FetchContactsFromExchangeAsync(SyncConfig syncConfig)
        {
            _loggingService.Log(LogSeverity.Information, "Fetching Contacts from Exchange Online.");
            var page = await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Contacts.GetAsync(request =>
            {
                request.QueryParameters.Select = new[] { "id" };
                request.QueryParameters.Expand = new[] { ExpandVertecProperties };
                request.QueryParameters.Top = 100;
            });
            var result = new Dictionary<long, ExchangeObject>();
            await PageIterator<Microsoft.Graph.Models.Contact, ContactCollectionResponse>.CreatePageIterator(GraphClient, page, contact =>
            {
                var exchangeObject = ToExchangeObject(contact.Id, contact.SingleValueExtendedProperties, out long id);
                // An id of 0 means the item has no numeric VertecBoldId, so it is skipped.
                if (id > 0)
                {
                    AddUnique(result, id, exchangeObject, "Contact");
                }
                return true;
            }).IterateAsync();
            _loggingService.Log(LogSeverity.Information, $"Fetched {result.Count} contacts.");
            return result;
        }

        public async Task CreateAppointmentInExchange(Activity vtcActivity, SyncConfig syncConfig, Configuration configuration)
        {
            var appointment = MapActivity(vtcActivity, syncConfig, configuration);
            // Marking the new event lets the next fetch find it by Vertec id and compare its hash.
            appointment.SingleValueExtendedProperties = VertecProperties(vtcActivity.Id, vtcActivity.GetSHA1Hash(), SyncType.Calendar);
            var created = await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Events.PostAsync(appointment);
            // Attachments need the id of the created event, so they are added only after the post.
            await AttachContentAsync(created.Id, vtcActivity, syncConfig);
        }

        public async Task<bool> ModifyAppointmentInExchangeAsync(ExchangeObject exchangeObject, Activity vtcActivity, SyncConfig syncConfig, Configuration configuration)
        {
            var appointment = MapActivity(vtcActivity, syncConfig, configuration);
            appointment.SingleValueExtendedProperties = VertecProperties(vtcActivity.Id, vtcActivity.GetSHA1Hash(), SyncType.Calendar);
            // The patch rewrites the mapped fields and all three properties, which also refreshes
            // the stored hash.
            await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Events[exchangeObject.Id].PatchAsync(appointment);
            await AttachContentAsync(exchangeObject.Id, vtcActivity, syncConfig);
            return true;
        }

        public async Task CreateAbsenceInExchangeAsync(Absence vtcAbsence, SyncConfig syncConfig)
        {
            var appointment = MapAbsence(vtcAbsence, syncConfig);
            appointment.SingleValueExtendedProperties = VertecProperties(vtcAbsence.Id, vtcAbsence.GetSHA1Hash(), SyncType.Absences);
            await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Events.PostAsync(appointment);
        }

        public async Task<bool> ModifyAbsenceAppointmentInExchangeAsync(ExchangeObject exchangeObject, Absence vtcAbsence, SyncConfig syncConfig, bool forceMode)
        {
            var appointment = MapAbsence(vtcAbsence, syncConfig);
            appointment.SingleValueExtendedProperties = VertecProperties(vtcAbsence.Id, vtcAbsence.GetSHA1Hash(), SyncType.Absences);
            await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Events[exchangeObject.Id].PatchAsync(appointment);
            return true;
        }

        public async Task CreateContactInExchangeAsync(Contact vtcContact, SyncConfig syncConfig)
        {
            var contact = MapContact(vtcContact, syncConfig);
            contact.SingleValueExtendedProperties = VertecProperties(vtcContact.Id, vtcContact.GetSHA1Hash(), SyncType.Contacts);
            await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Contacts.PostAsync(contact);
        }

        public async Task<bool> ModifyContactInExchangeAsync(ExchangeObject exchangeObject, Contact vtcContact, SyncConfig syncConfig, bool forceMode)
        {
            var contact = MapContact(vtcContact, syncConfig);
            contact.SingleValueExtendedProperties = VertecProperties(vtcContact.Id, vtcContact.GetSHA1Hash(), SyncType.Contacts);
            await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Contacts[exchangeObject.Id].PatchAsync(contact);
            return true;
        }

        public async Task DeleteAppointmentAsync(SyncConfig syncConfig, KeyValuePair<long, ExchangeObject> exchangeAppointment)
        {
            // Deletes by the Exchange item id; the Vertec id key is not used.
            await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Events[exchangeAppointment.Value.Id].DeleteAsync();
        }

        public async Task DeleteContactAsync(SyncConfig syncConfig, KeyValuePair<long, ExchangeObject> exchangeContact)
        {
            await GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Contacts[exchangeContact.Value.Id].DeleteAsync();
        }

        /// <summary>
        /// A $filter inside the $expand, so each item returns only the three Vertec properties and
        /// no other extended properties.
        /// </summary>
        private static string ExpandVertecProperties =>
            $"singleValueExtendedProperties($filter=id eq '{VertecBoldIdProperty}' or id eq '{VertecHashProperty}' or id eq '{VertecSyncTypeProperty}')";

        /// <summary>
        /// Property ids are matched ignoring case. A missing or non-numeric VertecBoldId leaves
        /// vertecId at 0. A VertecSyncType value that is not an integer makes int.Parse throw.
        /// </summary>
        private static ExchangeObject ToExchangeObject(string itemId, List<SingleValueLegacyExtendedProperty> properties, out long vertecId)
        {
            string Value(string propertyId) => properties?.FirstOrDefault(p => string.Equals(p.Id, propertyId, StringComparison.OrdinalIgnoreCase))?.Value;
            long.TryParse(Value(VertecBoldIdProperty), out vertecId);
            var syncType = Value(VertecSyncTypeProperty);
            return new ExchangeObject { Id = itemId, Hash = Value(VertecHashProperty), SyncType = syncType == null ? (SyncType?)null : (SyncType)int.Parse(syncType) };
        }

        /// <summary>
        /// The first item found for a Vertec id is kept. Later ones are only logged, so this result
        /// never updates or deletes them.
        /// </summary>
        private void AddUnique(Dictionary<long, ExchangeObject> result, long vertecId, ExchangeObject exchangeObject, string kind)
        {
            if (result.ContainsKey(vertecId))
                _loggingService.Log(LogSeverity.Warning, $"Duplicate {kind} in Exchange Online with VertecId {vertecId}.");
            else
                result.Add(vertecId, exchangeObject);
        }

        private static List<SingleValueLegacyExtendedProperty> VertecProperties(long vertecId, string hash, SyncType syncType) =>
            new List<SingleValueLegacyExtendedProperty>
            {
                new SingleValueLegacyExtendedProperty { Id = VertecBoldIdProperty, Value = vertecId.ToString() },
                new SingleValueLegacyExtendedProperty { Id = VertecHashProperty, Value = hash },
                new SingleValueLegacyExtendedProperty { Id = VertecSyncTypeProperty, Value = ((int)syncType).ToString() }
            };

        /// <summary>
        /// The additional expressions of an entry by the Outlook field that the configuration assigns to them;
        /// the last one wins where several name the same field.
        /// </summary>
        private static Dictionary<OutlookField, string> GetFieldExpressions(List<string> expressions, SyncConfig syncConfig)
        {
            var result = new Dictionary<OutlookField, string>();
            // Pairs the entry's expressions with the configured additional expressions by
            // position. Extra entries on either side are ignored, and a null expression sets
            // nothing. With expressions "Meeting" and null against fields Subject and Body, only
            // Subject = "Meeting" results.
            for (int i = 0; expressions != null && i < expressions.Count && i < syncConfig.AdditionalExpressions.Count; i++)
            {
                if (expressions[i] != null)
                    result[(OutlookField)syncConfig.AdditionalExpressions[i].ExchangeFieldTypeId] = expressions[i];
            }
            return result;
        }

        /// <summary>
        /// Converts a Vertec time from the Vertec time zone into the target time zone (each given by an additional
        /// expression, else the local zone) and states it in the target zone.
        /// </summary>
        private static DateTimeTimeZone ToTargetTime(DateTime vertecTime, Dictionary<OutlookField, string> fields)
        {
            // The local Windows zone id is turned into IANA so it can be the default for both
            // zones. Where no mapping exists, the Windows id is kept as it is.
            var localZone = TZConvert.TryWindowsToIana(TimeZoneInfo.Local.Id, out var localIana) ? localIana : TimeZoneInfo.Local.Id;
            var vertecZone = TZConvert.GetTimeZoneInfo(fields.TryGetValue(OutlookField.TimeZoneVertec, out var vertecZoneId) ? vertecZoneId : localZone);
            var targetZoneId = fields.TryGetValue(OutlookField.TimeZoneTarget, out var targetId) ? targetId : localZone;
            // SpecifyKind to Unspecified makes ConvertTime read the value as a time in vertecZone,
            // whatever its Kind. For example, 09:00 Europe/Zurich becomes 08:00 Europe/London in
            // winter.
            var targetTime = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(vertecTime, DateTimeKind.Unspecified), vertecZone, TZConvert.GetTimeZoneInfo(targetZoneId));
            return new DateTimeTimeZone
            {
                DateTime = targetTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                TimeZone = TZConvert.TryIanaToWindows(targetZoneId, out var windowsId) ? windowsId : targetZoneId
            };
        }

        /// <summary>
        /// As on premises: the date is KalenderVon, else Termin, else (or when configured) Datum; the time of day
        /// comes from KalenderVon and the end after KalenderDauer minutes; without a duration the appointment
        /// lasts the whole day.
        /// </summary>
        private Event MapActivity(Activity vtcActivity, SyncConfig syncConfig, Configuration configuration)
        {
            var fields = GetFieldExpressions(vtcActivity.AdditionalExpressions, syncConfig);
            // A KalenderVon before 1900 counts as unset, and Termin is used instead.
            DateTime? date = vtcActivity.KalenderVon != null && vtcActivity.KalenderVon >= MinimumDate ? vtcActivity.KalenderVon : vtcActivity.Termin;
            // This option uses Datum even when KalenderVon or Termin is set.
            if (date == null || configuration.SyncOptions.SyncAppointmentsToDateInsteadDeadline)
                date = vtcActivity.Datum;
            // A null or zero duration gives an all-day appointment, from midnight to the following
            // midnight.
            bool isAllDay = vtcActivity.KalenderDauer == null || vtcActivity.KalenderDauer == 0;
            // The time of day comes from KalenderVon, even when the date came from Termin or
            // Datum. Without KalenderVon, the chosen date's own time is used. KalenderVon at 10:30
            // with a duration of 90 gives 10:30 to 12:00.
            DateTime start = isAllDay ? date.Value.Date : date.Value.Date + (vtcActivity.KalenderVon ?? date.Value).TimeOfDay;
            // Negative durations are clamped to 0, so the appointment ends when it starts.
            DateTime end = isAllDay ? start.AddDays(1) : start.AddMinutes(Math.Max(0, vtcActivity.KalenderDauer.Value));
            // Additional expressions override title, text and location. Categories are split on
            // commas without trimming, so "a, b" gives "a" and " b".
            var appointment = new Event
            {
                Subject = fields.TryGetValue(OutlookField.Subject, out var subject) ? subject : vtcActivity.Titel ?? String.Empty,
                Body = new ItemBody { ContentType = BodyType.Html, Content = fields.TryGetValue(OutlookField.Body, out var body) ? body : vtcActivity.Text },
                Start = ToTargetTime(start, fields),
                End = ToTargetTime(end, fields),
                IsAllDay = isAllDay,
                Location = new Location { DisplayName = fields.TryGetValue(OutlookField.EventLocation, out var location) ? location : null },
                Categories = fields.TryGetValue(OutlookField.Categories, out var categories) ? categories.Split(',').ToList() : new List<string>()
            };
            // An unknown status yields null, which leaves ShowAs null.
            if (fields.TryGetValue(OutlookField.FreeBusyVertec, out var freeBusy))
                appointment.ShowAs = GetFreeBusyStatus(freeBusy);
            return appointment;
        }

        /// <summary>
        /// As on premises: from Datum at 08:00 (or the configured start minutes) for MinutenAbwesend (else 9 hours)
        /// on one day; over several days until BisDatum 08:00 plus the hours of the last day (8 hours a day, else
        /// 17:00); whole days when ForceWholeDay is set. Shown as out of office.
        /// </summary>
        private Event MapAbsence(Absence vtcAbsence, SyncConfig syncConfig)
        {
            var fields = GetFieldExpressions(vtcAbsence.AdditionalExpressions, syncConfig);
            // The default start is 08:00 on Datum. A numeric StartTimeInVertecMinutes expression
            // replaces it; 510, for example, gives 08:30.
            var start = vtcAbsence.Datum.Date.AddHours(8);
            if (fields.TryGetValue(OutlookField.StartTimeInVertecMinutes, out var startMinutes) && int.TryParse(startMinutes, out var minutes))
                start = vtcAbsence.Datum.Date.AddMinutes(minutes);
            // Counts whole hours only: 270 minutes give 4 hours. No minutes, or zero, give 9
            // hours.
            int durationInHours = vtcAbsence.MinutenAbwesend > 0 ? vtcAbsence.MinutenAbwesend.Value / 60 : 9;
            // A single day ends at start plus the hours. Several days with minutes end on BisDatum
            // at 08:00 plus (hours - 1) % 8 + 1, which is 1 to 8 hours; 20 hours gives 19 % 8 + 1
            // = 4, so 12:00. Several days without minutes end at 17:00 on BisDatum.
            DateTime end = vtcAbsence.BisDatum == null || vtcAbsence.BisDatum == vtcAbsence.Datum ? start.AddHours(durationInHours)
                : vtcAbsence.MinutenAbwesend != null ? vtcAbsence.BisDatum.Value.AddHours(8 + (durationInHours - 1) % 8 + 1)
                : vtcAbsence.BisDatum.Value.AddHours(17);
            // An end before the start, for example with BisDatum before Datum, is replaced by a
            // length of 8 hours.
            if (end < start)
                end = start.AddHours(8);
            // Whole-day mode widens the absence to full days. The end is exclusive, at midnight
            // after the last day.
            if (syncConfig.ForceWholeDay)
            {
                start = start.Date;
                end = end.Date.AddDays(1);
            }
            // The subject falls back to Typ, or to "Typ: Beschreibung" when there is a
            // description. The absence is shown as out of office unless a FreeBusyVertec
            // expression says otherwise.
            return new Event
            {
                Subject = fields.TryGetValue(OutlookField.Subject, out var subject) ? subject
                    : String.IsNullOrEmpty(vtcAbsence.Beschreibung) ? vtcAbsence.Typ : vtcAbsence.Typ + ": " + vtcAbsence.Beschreibung,
                Body = new ItemBody { ContentType = BodyType.Html, Content = fields.TryGetValue(OutlookField.Body, out var body) ? body : vtcAbsence.Beschreibung },
                Start = ToTargetTime(start, fields),
                End = ToTargetTime(end, fields),
                IsAllDay = syncConfig.ForceWholeDay,
                ShowAs = fields.TryGetValue(OutlookField.FreeBusyVertec, out var freeBusy) ? GetFreeBusyStatus(freeBusy) : FreeBusyStatus.Oof,
                Categories = fields.TryGetValue(OutlookField.Categories, out var categories) ? categories.Split(',').ToList() : new List<string>()
            };
        }

        private FreeBusyStatus? GetFreeBusyStatus(string freeBusy)
        {
            // Matched ignoring case through the current culture's ToLower. The value is never null
            // here, because GetFieldExpressions skips null expressions.
            switch (freeBusy.ToLower())
            {
                case "free": return FreeBusyStatus.Free;
                case "tentative": return FreeBusyStatus.Tentative;
                case "busy": return FreeBusyStatus.Busy;
                case "oof": return FreeBusyStatus.Oof;
                case "workingelsewhere": return FreeBusyStatus.WorkingElsewhere;
                default:
                    _loggingService.Log(LogSeverity.Warning, $"Unknown configured freebusy status of '{freeBusy}'.");
                    return null;
            }
        }

        /// <summary>
        /// Contact fields as on premises: file as "Surname, Firstname", business address, phones and the
        /// configured categories, notes and assistant; the birthday 12 hours into the day.
        /// </summary>
        private static Microsoft.Graph.Models.Contact MapContact(Contact vtcContact, SyncConfig syncConfig)
        {
            var fields = GetFieldExpressions(vtcContact.AdditionalExpressions, syncConfig);
            // FileAs is "Name, FirstName", or only Name when there is no first name. Empty email
            // and phone values are left out, not sent as empty entries. The birthday is set to
            // 12:00 UTC, so it stays on the same date in every zone within 12 hours of UTC.
            return new Microsoft.Graph.Models.Contact
            {
                FileAs = String.IsNullOrEmpty(vtcContact.FirstName) ? vtcContact.Name : vtcContact.Name + ", " + vtcContact.FirstName,
                Surname = vtcContact.Name,
                GivenName = vtcContact.FirstName,
                CompanyName = vtcContact.CompanyName,
                EmailAddresses = String.IsNullOrEmpty(vtcContact.EmailAddress) ? null : new List<EmailAddress> { new EmailAddress { Address = vtcContact.EmailAddress } },
                BusinessPhones = new List<string> { vtcContact.PhoneNo }.Where(p => !String.IsNullOrEmpty(p)).ToList(),
                MobilePhone = vtcContact.MobileNo,
                BusinessHomePage = vtcContact.Homepage,
                BusinessAddress = new PhysicalAddress { Street = vtcContact.Address },
                JobTitle = vtcContact.Position ?? String.Empty,
                Birthday = vtcContact.Birthday == null ? (DateTimeOffset?)null : new DateTimeOffset(DateTime.SpecifyKind(vtcContact.Birthday.Value.Date.AddHours(12), DateTimeKind.Utc)),
                Categories = fields.TryGetValue(OutlookField.Categories, out var categories) ? categories.Split(',').ToList() : new List<string>(),
                PersonalNotes = fields.TryGetValue(OutlookField.Body, out var body) ? body : null,
                AssistantName = fields.TryGetValue(OutlookField.AssistentName, out var assistant) ? assistant : null
            };
        }

        /// <summary>
        /// The document fetched for an activity (file name and content expressions), if any, replaces the
        /// appointment's attachments.
        /// </summary>
        private async Task AttachContentAsync(string appointmentId, Activity vtcActivity, SyncConfig syncConfig)
        {
            // Without content, existing attachments stay in place.
            if (vtcActivity.Content == null || vtcActivity.Content.Length == 0)
                return;
            var attachments = GraphClient.Users[syncConfig.SmtpMailTargetExchangePostbox].Events[appointmentId].Attachments;
            // Existing attachments are deleted first, so repeated syncs do not pile up copies of
            // the document.
            foreach (var attachment in (await attachments.GetAsync()).Value)
                await attachments[attachment.Id].DeleteAsync();
            var fields = GetFieldExpressions(vtcActivity.AdditionalExpressions, syncConfig);
            // The OData type tells Graph to take this as a file attachment. The name defaults to
            // "document" when no AttachmentName expression is configured.
            await attachments.PostAsync(new FileAttachment
            {
                OdataType = "#microsoft.graph.fileAttachment",
                Name = fields.TryGetValue(OutlookField.AttachmentName, out var name) ? name : "document",
                ContentBytes = vtcActivity.Content
            });
        }
    }
}
