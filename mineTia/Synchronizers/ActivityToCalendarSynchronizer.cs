/*
 * Mirrors a list of Activity records into an Outlook calendar folder and reports the counts in a
 * SyncResult. It first collects the folder's appointments into a dictionary keyed by a stored id
 * user property. Each activity then updates its matching appointment or creates a new one.
 * Appointments whose id is absent from the list are deleted, and the COM references of the
 * collected appointments are released. Mapping skips an appointment when its stored hash property
 * equals the activity's GetHashCode. Otherwise it copies title, text, start, end, the all-day flag
 * and the configured extra expressions, then saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.Office.Interop.Outlook;

using talriVel.MailConnector.SharedDTOs;

namespace mineTia.Synchronizers
{
    /// <summary>
    /// Holds one activity list, one calendar folder and one configuration, all fixed by the
    /// constructor; each call to Synchronize reads the folder again.
    /// </summary>
    class ActivityToCalendarSynchronizer : SynchronizerBase
    {
        private readonly MAPIFolder _calendar;
        private readonly ConfigObject _config;
        private readonly List<Activity> _vertecActivitites;
        /// <summary>
        /// A KalenderVon earlier than this counts as unset and start falls back to Termin; a null
        /// KalenderVon also fails the comparison and falls back.
        /// </summary>
        private static DateTime MinimumDate = new DateTime(1900, 1, 1);

        /// <summary>
        /// The folder passed as calendarFolder is used as the calendar.
        /// </summary>
        public ActivityToCalendarSynchronizer(List<Activity> activities, MAPIFolder calendarFolder, ConfigObject config)
        {
            _calendar = calendarFolder;
            _vertecActivitites = activities;
            _config = config;
        }

        public SyncResult Synchronize()
        {
            // Runs creation, modification and deletion together.
            return SynchronizeActivitiesFromVertecToOutlook(createItems: true, modifyItems: true, deleteItems: true);
        }

        private SyncResult SynchronizeActivitiesFromVertecToOutlook(bool createItems, bool modifyItems, bool deleteItems)
        {
            var output = new SyncResult();
            // Counts every activity, including those left unchanged.
            output.RecordsProcessed = _vertecActivitites.Count;
            var existingOutlookItems = PrepareOutlookAppointmentItems();
            AppointmentItem alreadyExistingOutlookItem;
            foreach (var vertecActivity in _vertecActivitites)
            {
                alreadyExistingOutlookItem = null;
                // The dictionary is not updated when appointments are created, so an id that
                // appears twice in the list with no existing appointment creates two appointments.
                if (existingOutlookItems.ContainsKey(vertecActivity.Id))
                {
                    alreadyExistingOutlookItem = existingOutlookItems[vertecActivity.Id];
                }

                if (alreadyExistingOutlookItem != null)
                {
                    if (modifyItems)
                    {
                        // Counts only when mapping reports a difference; a matching stored hash
                        // returns false.
                        if (ModifyAppointmentInOutlook(alreadyExistingOutlookItem, vertecActivity))
                        {
                            output.ItemsChanged += 1;
                        }
                    }
                }
                else
                {
                    if (createItems)
                    {
                        CreateAppointmentInOutlook(vertecActivity);
                        output.ItemsCreated += 1;
                    }
                }
            }

            if (deleteItems)
            {
                foreach (var kvp in existingOutlookItems)
                {
                    // Rescans the whole activity list for each collected appointment.
                    if (!_vertecActivitites.Select(x => x.Id).Contains(kvp.Key))
                    {
                        kvp.Value.Delete();
                        output.ItemsDeleted += 1;
                    }
                }
            }

            // The wrappers of deleted appointments are released too; release failures are ignored.
            foreach (var kvp in existingOutlookItems)
            {
                try
                {
                    Marshal.ReleaseComObject(kvp.Value);
                }
                catch (System.Exception)
                { }
            }
            return output;
        }

        private bool ModifyAppointmentInOutlook(AppointmentItem alreadyExistingOutlookItem, Activity vertecActivity)
        {
            return MapActivityFromVertecToOutlookAppointment(vertecActivity, alreadyExistingOutlookItem);
        }

        private bool MapActivityFromVertecToOutlookAppointment(Activity vertecActivity, AppointmentItem item)
        {
            // Tracks whether a field differed; once past the hash check, the item is saved
            // regardless.
            var writeAndSave = false;

            //statt ganzer Aktvititaey file auf Änderung prüfen Outlook Datenfeld benutzen
            var vertecHash = item.UserProperties.Find(Constants.UserPropertiesVertecHash);
            if (vertecHash != null)
            {
                // An equal hash returns before Save, so the modification time stays untouched and
                // nothing is counted.
                if (vertecHash.Value == vertecActivity.GetHashCode())
                {
                    //Kein save .... Änderungsdatum nicht anfassen und muss auch nicht in Anzahl geänderten gezählt werden.
                    return writeAndSave;
                }
            }

            // Start
            if (item.Subject != vertecActivity.Titel)
            {
                item.Subject = vertecActivity.Titel;
                writeAndSave = true;
            }

            if (item.Body != vertecActivity.Text)
            {
                item.Body = vertecActivity.Text;
                writeAndSave = true;
            }


            // With KalenderVon null or earlier than MinimumDate, Termin supplies the start.
            DateTime? startDate = vertecActivity.KalenderVon >= MinimumDate ? vertecActivity.KalenderVon : vertecActivity.Termin;
            // When Termin is also null, the start comes from Datum.
            if (!startDate.HasValue)
            {
                //Datum ist aus irgendeinem Grund nicht gesetzt von Vertec.
                startDate = vertecActivity.Datum;
                writeAndSave = true;
            }

            if (startDate.HasValue)
            {
                if (vertecActivity.KalenderVon.HasValue)
                {
                    // Keeps the day of startDate and takes the time from KalenderVon; for example,
                    // a Termin day with KalenderVon at 14:30:00 starts at 14:30:00 on that day.
                    // The change flag is set whenever KalenderVon has a value.
                    startDate = new DateTime(startDate.Value.Year, startDate.Value.Month, startDate.Value.Day, vertecActivity.KalenderVon.Value.Hour, vertecActivity.KalenderVon.Value.Minute, vertecActivity.KalenderVon.Value.Second);
                    writeAndSave = true;
                }

                if (item.Start != startDate)
                {
                    item.Start = startDate.Value;
                    writeAndSave = true;
                }

            }

            // End
            DateTime? endDate = null;
            if (startDate.HasValue)
            {
                if (vertecActivity.KalenderDauer.HasValue)
                {
                    // Example: a start of 09:00 with KalenderDauer 90 ends at 10:30.
                    endDate = startDate.Value.AddMinutes(vertecActivity.KalenderDauer.Value);
                    writeAndSave = true;
                }
            }

            bool alldayevent = false; //outlook ends at midnight of next day
            // With no duration, or no start, the appointment becomes an all-day event and End is
            // left as it is.
            if (!endDate.HasValue)
            {
                alldayevent = true;
            }

            if (endDate.HasValue)
            {
                if (item.End != endDate)
                {
                    item.End = endDate.Value;
                    writeAndSave = true;
                }
            }

            if (item.AllDayEvent != alldayevent)
            {
                item.AllDayEvent = alldayevent;
                writeAndSave = true;
            }

            if (vertecActivity.AdditionalExpressions != null)
            {
                var i = 0;
                // Expressions map to ExpressionMapsFromVertec by position. The index advances on
                // null entries too, so positions stay aligned.
                foreach (var expression in vertecActivity.AdditionalExpressions)
                {
                    if (expression != null)
                    {
                        // A non-null expression at a position with no configured map throws and
                        // stops the whole run.
                        if (i > _config.ExpressionMapsFromVertec.Count - 1)
                        {
                            throw new System.Exception("More Expressions supplied the configured.");
                        }

                        ExpressionMapFromVertec expressionMapFromVertec = _config.ExpressionMapsFromVertec[i];
                        // Only Body mappings are applied, and they overwrite the body taken from
                        // Text above.
                        if (expressionMapFromVertec.MapToOutlookField == OutlookField.Body)
                        {
                            if (item.Body != expression)
                            {
                                item.Body = expression;
                                writeAndSave = true;
                            }
                        }
                    }
                    i++;
                }
            }

            // Stores the current hash so the next run can skip an unchanged activity.
            SetUserProperty(item, Constants.UserPropertiesVertecHash, OlUserPropertyType.olInteger, vertecActivity.GetHashCode());
            item.Save();
            return writeAndSave;
        }

        private void CreateAppointmentInOutlook(Activity vertecActivity)
        {
            // The id property is set before mapping, so the Save inside the mapping persists it
            // with the rest of the fields.
            AppointmentItem item = (AppointmentItem)_calendar.Items.Add(OlItemType.olAppointmentItem);
            SetUserProperty(item, Constants.UserPropertiesVertecId, OlUserPropertyType.olInteger, vertecActivity.Id);

            MapActivityFromVertecToOutlookAppointment(vertecActivity, item);
            try
            {
                Marshal.ReleaseComObject(item);
            }
            catch (System.Exception)
            { }
        }

        private Dictionary<long, AppointmentItem> PrepareOutlookAppointmentItems()
        {
            var output = new Dictionary<long, AppointmentItem>();

            // The Restrict filter below names these folder-level properties, so they are created
            // first when missing.
            if (_calendar.UserDefinedProperties.Find(Constants.UserPropertiesVertecId) == null)
            {
                CreateVertecIdUserPropertyForMapiFolder(_calendar);
            }

            if (_calendar.UserDefinedProperties.Find(Constants.UserPropertiesVertecSyncType) == null)
            {
                CreateVertecSyncTypeUserPropertyForMapiFolder(_calendar);
            }

            // Keeps only items with a positive id whose sync type is not 2; the Items collection
            // is indexed from 1.
            var items = _calendar.Items.Restrict("[" + Constants.UserPropertiesVertecId + "] > 0 AND [" + Constants.UserPropertiesVertecSyncType + "] <> 2");
            for (var i = 1; i <= items.Count; i++)
            {
                object o = items[i];
                // Items that are not appointments are skipped and not released.
                if (o is AppointmentItem)
                {
                    var item = (AppointmentItem)o;
                    var vertecId = item.UserProperties.Find(Constants.UserPropertiesVertecId);
                    if (vertecId != null && vertecId.Value != 0)
                    {
                        // When two appointments share an id, only the first is kept; later ones
                        // are never modified, deleted or released here.
                        if (!output.ContainsKey(vertecId.Value))
                        {
                            output.Add(vertecId.Value, item);
                        }
                    }
                }
            }


            return output;
        }

        private static void SetUserProperty(AppointmentItem appointmentItem, string userPropertyName, OlUserPropertyType type, object value)
        {
            // AddToFolderFields also registers the property as a field of the folder.
            var userProperty = appointmentItem.UserProperties.Add(userPropertyName, type, AddToFolderFields: true);
            userProperty.Value = value;
        }
    }
}
