/*
 * Runs the contact, task and calendar synchronizers directly against folders added to an Outlook
 * Application session, fed with records from VertecData, and checks the created, changed and
 * deleted counts each run reports. Each synchronized item carries the Vertec id in a user
 * property, which VertecId reads back. The tests use that id to match items to records and to see
 * that a second run changes only edited records and deletes removed ones. It also shows that
 * activities and absences sharing one calendar leave each other's entries alone. Job builds the
 * configuration, mapping each listed Outlook field, in order, to one additional Vertec expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using mineTia;
using mineTia.Synchronizers;
using talriVel.MailConnector.SharedDTOs;
using talriVel.VertecOfficeConnector.ExchangeSync;
using Xunit;

namespace OutlookAddIn.Tests
{
    public class SynchronizerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test works in its own session and
        /// adds its own folders to it.
        /// </summary>
        private readonly NameSpace _session = new Application().Session;

        /// <summary>
        /// Reduces a result to (created, changed, deleted), so one assertion compares all three
        /// counts.
        /// </summary>
        private static (long, long, long) Counts(SyncResult r) => (r.ItemsCreated, r.ItemsChanged, r.ItemsDeleted);

        /// <summary>
        /// Outlook item collections are indexed from 1, hence Range(1, Count); OfType keeps only
        /// items of the requested kind.
        /// </summary>
        private static List<T> Items<T>(MAPIFolder folder) =>
            Enumerable.Range(1, folder.Items.Count).Select(i => (object)folder.Items[i]).OfType<T>().ToList();

        /// <summary>
        /// Read dynamically, so one helper serves contacts, tasks and appointments alike.
        /// </summary>
        private static long VertecId(dynamic item) => item.UserProperties.Find(mineTia.Constants.UserPropertiesVertecId).Value;

        private static ConfigObject Job(params OutlookField[] maps) => new ConfigObject
        {
            ExpressionMapsFromVertec = maps.Select(m => new ExpressionMapFromVertec { MapToOutlookField = m }).ToList()
        };

        [Fact]
        public void ContactsAreWrittenAndASecondRunChangesOnlyWhatChanged()
        {
            var contacts = VertecData.Contacts();
            var folder = _session.AddFolder("Kontakte");
            // The first run into an empty folder creates one item per contact and changes or
            // deletes nothing.
            Assert.Equal((contacts.Count, 0L, 0L), Counts(new ContactSynchronizer(contacts, folder, Job()).Synchronize()));
            var first = Items<ContactItem>(folder).Single(c => VertecId(c) == contacts[0].Id);
            Assert.Equal((contacts[0].Name, contacts[0].FirstName, contacts[0].EmailAddress),
                (first.LastName, first.FirstName, first.Email1Address));

            // Renaming one contact and removing another yields one change and one delete, and the
            // item fetched earlier shows the new name.
            contacts[0].Name = "Neuname";
            contacts.RemoveAt(1);
            Assert.Equal((0L, 1L, 1L), Counts(new ContactSynchronizer(contacts, folder, Job()).Synchronize()));
            Assert.Equal("Neuname", first.LastName);
            // Afterwards the folder holds exactly the Vertec ids that remain.
            Assert.Equal(contacts.Select(c => c.Id).OrderBy(i => i), Items<ContactItem>(folder).Select(VertecId).OrderBy(i => i));
        }

        [Fact]
        public void ActivitiesBecomeTasksAndASecondRunChangesOnlyWhatChanged()
        {
            var activities = VertecData.Activities();
            var folder = _session.AddFolder("Aufgaben");
            Assert.Equal((activities.Count, 0L, 0L), Counts(new ActivityToTasksSynchronizer(activities, folder, Job()).Synchronize()));
            var task = Items<TaskItem>(folder).Single(t => VertecId(t) == activities[0].Id);
            // An activity's Titel becomes the task subject and its Text the task body.
            Assert.Equal((activities[0].Titel, activities[0].Text), (task.Subject, task.Body));

            activities[0].Titel = "Neuer Titel";
            activities.RemoveAt(1);
            Assert.Equal((0L, 1L, 1L), Counts(new ActivityToTasksSynchronizer(activities, folder, Job()).Synchronize()));
            Assert.Equal("Neuer Titel", task.Subject);
            // After the removal the folder holds one task per remaining activity.
            Assert.Equal(activities.Count, folder.Items.Count);
        }

        [Fact]
        public void ActivitiesBecomeCalendarEntriesAndASecondRunChangesOnlyWhatChanged()
        {
            var activities = VertecData.Activities();
            var folder = _session.AddFolder("Kalender");
            Assert.Equal((activities.Count, 0L, 0L), Counts(new ActivityToCalendarSynchronizer(activities, folder, Job()).Synchronize()));
            var entry = Items<AppointmentItem>(folder).Single(a => VertecId(a) == activities[0].Id);
            Assert.Equal(activities[0].Titel, entry.Subject);

            activities[0].Titel = "Neuer Titel";
            activities.RemoveAt(1);
            Assert.Equal((0L, 1L, 1L), Counts(new ActivityToCalendarSynchronizer(activities, folder, Job()).Synchronize()));
            Assert.Equal("Neuer Titel", entry.Subject);
            Assert.Equal(activities.Count, folder.Items.Count);
        }

        [Fact]
        public void AbsencesBecomeCalendarEntriesAndASecondRunChangesOnlyWhatChanged()
        {
            var absences = VertecData.Absences();
            var folder = _session.AddFolder("Kalender");
            Assert.Equal((absences.Count, 0L, 0L), Counts(new AbsencesToCalendarSynchronizer(absences, folder, Job()).Synchronize()));
            var entry = Items<AppointmentItem>(folder).Single(a => VertecId(a) == absences[0].Id);
            // An absence becomes an out-of-office entry whose subject is its type, a colon and its
            // description, starting at 08:00 on its date.
            Assert.Equal((absences[0].Typ + ": " + absences[0].Beschreibung, OlBusyStatus.olOutOfOffice, absences[0].Datum.Date.AddHours(8)),
                (entry.Subject, entry.BusyStatus, entry.Start));

            absences[0].Beschreibung = "Neu";
            absences.RemoveAt(1);
            Assert.Equal((0L, 1L, 1L), Counts(new AbsencesToCalendarSynchronizer(absences, folder, Job()).Synchronize()));
            Assert.Equal(absences[0].Typ + ": Neu", entry.Subject);
            Assert.Equal(absences.Count, folder.Items.Count);
        }
    
        [Fact]
        public void ActivitiesAndAbsencesShareACalendarWithoutTouchingEachOther()
        {
            var folder = _session.AddFolder("Kalender");
            var activities = VertecData.Activities();
            new ActivityToCalendarSynchronizer(activities, folder, Job()).Synchronize();
            new AbsencesToCalendarSynchronizer(VertecData.Absences(), folder, Job()).Synchronize();

            // Syncing an empty absence list deletes only the two absence entries, and the next
            // activity run then finds nothing to create, change or delete.
            Assert.Equal((0L, 0L, 2L), Counts(new AbsencesToCalendarSynchronizer(new List<Absence>(), folder, Job()).Synchronize()));
            Assert.Equal((0L, 0L, 0L), Counts(new ActivityToCalendarSynchronizer(activities, folder, Job()).Synchronize()));
            Assert.Equal(activities.Count, folder.Items.Count);
        }

        [Fact]
        public void CalendarTimesFollowTheVertecDatesAndDurations()
        {
            var day = new DateTime(2024, 3, 4);
            // Five absences on 4 March 2024, ids 1 to 5 in order, and their expected ends: 240
            // minutes end at 12:00; 0 minutes end at 17:00; 480 minutes with an end date four days
            // later end at 16:00 on that date; 240 minutes with an end date three days earlier end
            // at 12:00 on the same day; 960 minutes end at midnight of the next day.
            var absences = new[] { (240, (DateTime?)null), (0, null), (480, day.AddDays(4)), (240, day.AddDays(-3)), (960, null) }
                .Select((a, i) => new Absence { Id = i + 1, Typ = "Ferien", Datum = day, MinutenAbwesend = a.Item1, BisDatum = a.Item2, AdditionalExpressions = new List<string>() })
                .ToList();
            var folder = _session.AddFolder("Kalender");
            new AbsencesToCalendarSynchronizer(absences, folder, Job()).Synchronize();
            Assert.Equal(new[] { day.AddHours(12), day.AddHours(17), day.AddDays(4).AddHours(16), day.AddHours(12), day.AddDays(1) },
                Items<AppointmentItem>(folder).OrderBy(a => VertecId(a)).Select(a => a.End));

            // Activity 1 takes its day from Termin and only the time of day from KalenderVon, so
            // it runs from 14:30 to 16:00 after 90 minutes. Activity 2 has only a Datum and
            // becomes an all-day entry on that day.
            var activities = new List<Activity>
            {
                new Activity { Id = 1, Termin = day, KalenderVon = new DateTime(1899, 12, 30, 14, 30, 0), KalenderDauer = 90, AdditionalExpressions = new List<string>() },
                new Activity { Id = 2, Datum = day, AdditionalExpressions = new List<string>() },
            };
            folder = _session.AddFolder("Kalender 2");
            new ActivityToCalendarSynchronizer(activities, folder, Job()).Synchronize();
            var entries = Items<AppointmentItem>(folder).OrderBy(a => VertecId(a)).ToList();
            Assert.Equal((day.AddHours(14.5), day.AddHours(16), false), (entries[0].Start, entries[0].End, entries[0].AllDayEvent));
            Assert.Equal((day, true), (entries[1].Start, entries[1].AllDayEvent));
        }

        [Fact]
        public void AdditionalExpressionsGoToTheirMappedFieldsAndSurplusOnesStopTheJob()
        {
            var folder = _session.AddFolder("Kontakte");
            var contacts = VertecData.Contacts().Take(1).ToList();
            // Three extra values are mapped in order to Department, Body and Hobby; the null one
            // arrives as an empty Body.
            contacts[0].AdditionalExpressions = new List<string> { "Verkauf", null, "Segeln" };
            var job = Job(OutlookField.Department, OutlookField.Body, OutlookField.Hobby);
            new ContactSynchronizer(contacts, folder, job).Synchronize();
            Assert.Equal(("Verkauf", "", "Segeln"), (Items<ContactItem>(folder)[0].Department, Items<ContactItem>(folder)[0].Body, Items<ContactItem>(folder)[0].Hobby));

            // A fourth value with only three mapped fields makes Synchronize throw, with "More
            // Expressions" in the message.
            contacts[0].AdditionalExpressions.Add("zu viel");
            Assert.Contains("More Expressions", Assert.ThrowsAny<Exception>(() => new ContactSynchronizer(contacts, folder, job).Synchronize()).Message);
        }

        [Fact]
        public void ASecondOutlookContactOfTheSameVertecContactIsDeleted()
        {
            var folder = _session.AddFolder("Kontakte");
            var contacts = VertecData.Contacts();
            new ContactSynchronizer(contacts, folder, Job()).Synchronize();
            // A second contact with the same Vertec id is added by hand; the next run deletes it,
            // counts one delete and leaves one item per contact.
            var copy = (ContactItem)folder.Items.Add(OlItemType.olContactItem);
            copy.UserProperties.Add(mineTia.Constants.UserPropertiesVertecId, OlUserPropertyType.olInteger, true).Value = contacts[0].Id;
            copy.Save();

            Assert.Equal((0L, 0L, 1L), Counts(new ContactSynchronizer(contacts, folder, Job()).Synchronize()));
            Assert.Equal(contacts.Count, folder.Items.Count);
        }
}
}
