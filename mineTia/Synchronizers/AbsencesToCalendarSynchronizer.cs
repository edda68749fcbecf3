/*
 * Writes a list of absence records into an Outlook calendar folder as out-of-office appointments
 * and removes calendar entries whose absence is gone. Synchronize first collects the folder's
 * existing absence appointments (sync type 2) into a dictionary keyed by their stored id user
 * property. For each absence it then either updates the matching appointment through
 * MapAbsenceFromVertecToOutlookAppointment or creates a new one, counting the outcome in a
 * SyncResult. Collected appointments whose id no longer appears among the absences are deleted,
 * and every collected COM reference is released at the end. A hash of each source record is stored
 * on its appointment so unchanged appointments can be skipped without rewriting; the Activity
 * methods follow the same pattern for appointments of other sync types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using talriVel.MailConnector.SharedDTOs;
using Newtonsoft.Json;
using Microsoft.Office.Interop.Outlook;

namespace mineTia.Synchronizers
{
    /// <summary>
    /// One instance serves a synchronization pass over the absence list and folder given to its
    /// constructor; both are kept as references, not copied.
    /// </summary>
    internal class AbsencesToCalendarSynchronizer : SynchronizerBase
    {
        /// <summary>
        /// Every lookup, creation and deletion goes through this folder's Items collection.
        /// </summary>
        private readonly MAPIFolder _calendar;
        /// <summary>
        /// ExpressionMapsFromVertec is read by position: entry i names the appointment field that
        /// additional expression i overwrites.
        /// </summary>
        private readonly ConfigObject _config;
        /// <summary>
        /// Decides what survives: ids found here are updated or created, collected appointment ids
        /// missing here are deleted.
        /// </summary>
        private readonly List<Absence> _vertecAbsences;

        /// <summary>
        /// No argument is checked; a null list fails at the first Count in Synchronize.
        /// </summary>
        public AbsencesToCalendarSynchronizer(List<Absence> absences, MAPIFolder calendarFolder, ConfigObject config)
        {
            // The folder passed as calendarFolder is the calendar where absences are written.
            _calendar = calendarFolder;
            _vertecAbsences = absences;
            _config = config;
        }

        public SyncResult Synchronize()
        {
            // Runs with creation, modification and deletion all enabled.
            return SynchronizeAbsencesFromVertecToOutlook(true, true, true);
        }

        private SyncResult SynchronizeAbsencesFromVertecToOutlook(bool createItems, bool modifyItems, bool deleteItems)
        {
            var result = new SyncResult();
            // Counts every source absence, including those whose appointment turns out unchanged.
            result.RecordsProcessed = _vertecAbsences.Count;
            // If two appointments carry the same stored id, only the first enumerated one is
            // collected, so the other is neither updated, deleted nor released in this pass.
            var outlookItems = this.PrepareOutlookAppointmentAbsencesItems();
            
            foreach (var vertecAbsence in _vertecAbsences)
            {
                AppointmentItem alreadyExistingOutlookItem = null;
                if (outlookItems.ContainsKey(vertecAbsence.Id))
                {
                    alreadyExistingOutlookItem = outlookItems[vertecAbsence.Id];
                }
                if (alreadyExistingOutlookItem != null) //modify
                {
                    if (modifyItems)
                    {
                        // Counted only when the mapper reports a change; a matching stored hash
                        // makes it return false before touching anything.
                        if (this.ModifyAppointmentAbsenceInOutlook(alreadyExistingOutlookItem, vertecAbsence))
                        {
                            result.ItemsChanged++;
                        }
                    }
                }
                else  //create
                {
                    if (createItems)
                    {
                        // Counted whatever the mapper reports, since a new item always gets
                        // written.
                        CreateAppointmentAbsenceInOutlook(vertecAbsence);
                        result.ItemsCreated++;
                    }
                }
            }

            //Remove old Items in Outlook which are no longer present in Vertec
            if (deleteItems)
            {
                foreach (var outlookItemPair in outlookItems)
                {
                    // The id projection is rebuilt for each appointment, so 200 appointments
                    // against 300 absences make up to 60,000 comparisons.
                    if (!_vertecAbsences.Select(x => x.Id).Contains(outlookItemPair.Key))
                    {
                        //das gibt es nicht mehr in Vertec
                        outlookItemPair.Value.Delete();
                        result.ItemsDeleted++;
                    }
                }
            }
            // Releases the COM references to every item collected, including deleted ones. Items
            // created in this run are not in this dictionary; they are released when created.
            foreach (var outlookItemPair in outlookItems)
            {
                try
                {
                    // Errors here are swallowed so one failing release neither stops the remaining
                    // releases nor loses the result.
                    Marshal.ReleaseComObject(outlookItemPair.Value);
                }
                catch (Exception) {}
            }
            return result;
        }

        /// <summary>
        /// Returns whether mapping changed any field of the appointment.
        /// </summary>
        private bool ModifyAppointmentInOutlook(AppointmentItem alreadyExistingOutlookItem, Activity vertecActivity)
        {
            var modified = this.MapActivityFromVertecToOutlookAppointment(vertecActivity, alreadyExistingOutlookItem);
            return modified;
        }

        private bool ModifyAppointmentAbsenceInOutlook(AppointmentItem alreadyExistingOutlookItem, Absence vertecAbsence)
        {
            var modified = this.MapAbsenceFromVertecToOutlookAppointment(vertecAbsence, alreadyExistingOutlookItem);
            return modified;
        }

        /// <summary>
        /// Start is taken from KalenderVon when set and not before 1900-01-01, else from Termin,
        /// else from Datum; with a KalenderVon the chosen day gets KalenderVon's time of day. End
        /// is start plus KalenderDauer minutes; without a duration the appointment becomes all-day
        /// and End is left as is. The hash is saved with the item.
        /// </summary>
        private bool MapActivityFromVertecToOutlookAppointment(Activity vertecActivity, AppointmentItem item)
        {
            bool modified = false;

            // Vergleiche den bestehenden UserProperty Hash, falls hashes gleich sind, muss der Task nicht geändert werden.
            var userProperty = item.UserProperties.Find(Constants.UserPropertiesVertecHash);
            // The stored value is compared with the record's int hash; equality returns false with
            // the item neither changed nor saved.
            if (userProperty != null && (userProperty.Value == vertecActivity.GetHashCode()))
            {
                return modified;
            }
            if (item.Subject != vertecActivity.Titel)
            {
                item.Subject = vertecActivity.Titel;
                modified = true;
            }
            if (item.Body != vertecActivity.Text)
            {
                item.Body = vertecActivity.Text;
                modified = true;
            }
            DateTime? dt;

            // Beginn des Termin
            if (vertecActivity.KalenderVon != null && vertecActivity.KalenderVon >= MinimumDate)
            {
                dt = vertecActivity.KalenderVon;
            }
            else
            {
                dt = vertecActivity.Termin;
            }
            if (!dt.HasValue)
            {
                // Falls kein Termin angegeben, benutze Datum.
                dt = vertecActivity.Datum;
                modified = true;
            }
            if (dt != null)  // Falls Termin von Activity angegeben ist...
            {
                if (vertecActivity.KalenderVon != null)
                {
                    // Keeps the day already chosen and only takes hour, minute and second from
                    // KalenderVon, e.g. that day at 14:30 for a KalenderVon at 14:30.
                    dt = new DateTime(dt.Value.Year, dt.Value.Month, dt.Value.Day, vertecActivity.KalenderVon.Value.Hour,
                        vertecActivity.KalenderVon.Value.Minute, vertecActivity.KalenderVon.Value.Second);
                    modified = true;
                }
                if (item.Start != dt)
                {
                    item.Start = dt.Value;
                    modified = true;
                }
            }

            // Ende des Termin
            DateTime? kalenderEnde = null;
            if (dt != null)
            {
                // Wenn Kalender Dauer angegeben, dann berechne den Ende Zeitpunkt.
                if (vertecActivity.KalenderDauer != null)
                {
                    // KalenderDauer is in minutes: a 14:30 start with a duration of 90 gives an
                    // end of 16:00.
                    kalenderEnde = dt.Value.AddMinutes((double)vertecActivity.KalenderDauer);
                    modified = true;
                }
            }

            bool closeWholeDay = false;
            // Wenn Ende nicht angegeben, setze den Termin auf "ganz" Tag.
            if (kalenderEnde == null)
            {
                closeWholeDay = true;
            }

            if (kalenderEnde != null)
            {
                if (item.End != kalenderEnde)
                {
                    item.End = kalenderEnde.Value;
                    modified = true;
                }
            }

            // All-day exactly when no end could be computed, which also covers a missing start.
            if (item.AllDayEvent != closeWholeDay)
            {
                item.AllDayEvent = closeWholeDay;
                modified = true;
            }

            if (vertecActivity.AdditionalExpressions != null)
            {
                var i = 0;
                foreach (var additionalExpression in vertecActivity.AdditionalExpressions)
                {
                    if (additionalExpression != null)
                    {
                        // With two configured maps, a non-null third expression (i == 2) throws;
                        // null expressions are skipped but still advance i, so every later
                        // expression keeps its configured slot.
                        if (i > this._config.ExpressionMapsFromVertec.Count - 1) // this would mean that there are more Expressions supplied in Vertec than configured in the App
                        {
                            throw new Exception("More Expressions supplied the configured.");
                        }
                        var specifiedExpression = this._config.ExpressionMapsFromVertec[i];
                        if (specifiedExpression.MapToOutlookField == OutlookField.Body)
                        {
                            if (item.Body != additionalExpression)
                            {
                                item.Body = additionalExpression;
                                modified = true;
                            }
                        }
                        if (specifiedExpression.MapToOutlookField == OutlookField.Subject)
                        {
                            if (item.Subject != additionalExpression)
                            {
                                item.Subject = additionalExpression;
                                modified = true;
                            }
                        }
                    }
                    i++;
                }
            }
            // Reached only past the early return, so the hash is rewritten and Save runs even when
            // no field differed.
            SetUserProperty(item, Constants.UserPropertiesVertecHash, OlUserPropertyType.olInteger, vertecActivity.GetHashCode());

            item.Save();
            return modified;
        }

        /// <summary>
        /// Gives the appointment the subject "Typ: Beschreibung" (just Typ when the description is
        /// empty), the description as body, out-of-office status, a start at 08:00 on Datum and an
        /// end derived from MinutenAbwesend and BisDatum. Configured expressions may then replace
        /// subject or body before the hash is stored and the item saved.
        /// </summary>
        private bool MapAbsenceFromVertecToOutlookAppointment(Absence vertecAbsence, AppointmentItem item)
        {
            bool modified = false;

            // Vergleiche den bestehenden UserProperty Hash, falls hashes gleich sind, muss der Task nicht geändert werden.
            var userProperty = item.UserProperties.Find(Constants.UserPropertiesVertecHash);
            // An equal stored hash ends the method with no write and no Save, so the appointment
            // keeps whatever it holds.
            if (userProperty != null && (userProperty.Value == vertecAbsence.GetHashCode()))
            {
                return modified;
            }
            if ( item.Subject != vertecAbsence.Beschreibung)
            {
                item.Subject = vertecAbsence.Beschreibung;
                modified = true;
            }

            string subject;
            if (String.IsNullOrEmpty(vertecAbsence.Beschreibung))
            {
                subject = vertecAbsence.Typ;
            }
            else
            {
                // For Typ A and description B the subject becomes "A: B".
                subject = vertecAbsence.Typ + ": " + vertecAbsence.Beschreibung;
            }
            if (item.Subject != subject)
            {
                item.Subject = subject;
                modified = true;
            }

            // Assigned on every pass but does not by itself mark the item as modified.
            item.BusyStatus = OlBusyStatus.olOutOfOffice;

            if (item.Body != vertecAbsence.Beschreibung)
            {
                item.Body = vertecAbsence.Beschreibung;
                modified = true;
            }

            // Only the date part of Datum is used, so an absence always begins at 08:00 in the
            // calendar.
            var outlookStart = new DateTime(vertecAbsence.Datum.Year, vertecAbsence.Datum.Month, vertecAbsence.Datum.Day, 8, 0, 0);
            if (item.Start != outlookStart)
            {
                item.Start = outlookStart;
                modified = true;
            }

            int minutenAbwesend = 9 * 60; // 9 hours by default

            // A null MinutenAbwesend keeps the default.
            if (vertecAbsence.MinutenAbwesend != null)
            {
                if (vertecAbsence.MinutenAbwesend > 0)
                {
                    // Zero or negative values keep the default of 9 hours.
                    minutenAbwesend = (int)vertecAbsence.MinutenAbwesend;
                }
            }

            // Always replaced by one of the two branches below.
            var outlookEnd = new DateTime();

            if (vertecAbsence.BisDatum == null)
            {
                // Every absence starts at 08:00, so the end is 08:00 plus the minutes absent. With
                // the default of 9 hours it ends at 17:00, 240 minutes ends at 12:00 and 90 minutes
                // at 09:30; 960 minutes and more run past midnight into the next day.
                outlookEnd = new DateTime(vertecAbsence.Datum.Year, vertecAbsence.Datum.Month, vertecAbsence.Datum.Day, 8, 0, 0).AddMinutes(minutenAbwesend);
            }
            else
            {
                // The end lies on BisDatum at 08:00 plus the minutes, so a three-day absence with
                // the default ends at 17:00 on its last day.
                outlookEnd = new DateTime(vertecAbsence.BisDatum.Value.Year, vertecAbsence.BisDatum.Value.Month, vertecAbsence.BisDatum.Value.Day, 8, 0, 0).AddMinutes(minutenAbwesend);
            }
            // For example, a BisDatum one day before Datum with the default gives 17:00 on that
            // earlier day, which is before the 08:00 start, so the end is recomputed as 17:00 on
            // Datum.
            if (outlookEnd < outlookStart) // ist kleiner Anfang als start (weil "bis" neuer Tag), dann setze bis auf den gleichen wenn nicht hätte man drei Tage im Kalender
            {
                outlookEnd = new DateTime(vertecAbsence.Datum.Year, vertecAbsence.Datum.Month, vertecAbsence.Datum.Day, 8, 0, 0).AddMinutes(minutenAbwesend);
            }
            if (item.End != outlookEnd)
            {
                item.End = outlookEnd;
                modified = true;
            }

            // Runs after subject and body are set, so a configured expression overrides them; the
            // index rule and the exception match the activity variant.
            if (vertecAbsence.AdditionalExpressions != null)
            {
                var i = 0;
                foreach (var additionalExpression in vertecAbsence.AdditionalExpressions)
                {
                    if (additionalExpression != null)
                    {
                        if (i > this._config.ExpressionMapsFromVertec.Count - 1) // this would mean that there are more Expressions supplied in Vertec than configured in the App
                        {
                            throw new Exception("More Expressions supplied the configured.");
                        }
                        var specifiedExpression = this._config.ExpressionMapsFromVertec[i];
                        if (specifiedExpression.MapToOutlookField == OutlookField.Body)
                        {
                            if (item.Body != additionalExpression)
                            {
                                item.Body = additionalExpression;
                                modified = true;
                            }
                        }
                        if (specifiedExpression.MapToOutlookField == OutlookField.Subject)
                        {
                            if (item.Subject != additionalExpression)
                            {
                                item.Subject = additionalExpression;
                                modified = true;
                            }
                        }
                    }
                    i++;
                }
            }
            // Stored on every full pass, so the next run skips this absence while its hash stays
            // the same.
            SetUserProperty(item, Constants.UserPropertiesVertecHash, OlUserPropertyType.olInteger, vertecAbsence.GetHashCode());

            item.Save();
            return modified;
        }

        private void CreateAppointmentInOutlook(Activity vertecActivity)
        {
            // Items.Add creates the appointment in this folder; the id is attached before mapping
            // and persisted by the mapper's Save.
            var item = (AppointmentItem)this._calendar.Items.Add(OlItemType.olAppointmentItem);
            SetUserProperty(item, Constants.UserPropertiesVertecId, OlUserPropertyType.olInteger, vertecActivity.Id);
            MapActivityFromVertecToOutlookAppointment(vertecActivity, item);
        }

        private void CreateAppointmentAbsenceInOutlook(Absence vertecAbsence)
        {
            // The new item is written by the Save inside the mapper, then its COM reference is
            // released here because it never enters the dictionary.
            var item = (AppointmentItem)this._calendar.Items.Add(OlItemType.olAppointmentItem);
            SetUserProperty(item, Constants.UserPropertiesVertecId, OlUserPropertyType.olInteger, vertecAbsence.Id);
            // Sync type 2 is the value PrepareOutlookAppointmentAbsencesItems filters on; an item
            // without it would not be found on the next run and would be created again.
            SetUserProperty(item, Constants.UserPropertiesVertecSyncType, OlUserPropertyType.olInteger, 2);
            MapAbsenceFromVertecToOutlookAppointment(vertecAbsence, item);
            try
            {
                Marshal.ReleaseComObject(item);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Collects id-carrying appointments whose sync type is not 2, keyed by their stored id.
        /// </summary>
        private Dictionary<long, AppointmentItem> PrepareOutlookAppointmentItems()
        {
            var result = new Dictionary<long, AppointmentItem>();

            // Both properties are defined on the folder first so that the Restrict filter below
            // can name them.
            if (this._calendar.UserDefinedProperties.Find(Constants.UserPropertiesVertecId) == null)
            {
                this.CreateVertecIdUserPropertyForMapiFolder(this._calendar);
            }
            if (this._calendar.UserDefinedProperties.Find(Constants.UserPropertiesVertecSyncType) == null)
            {
                this.CreateVertecSyncTypeUserPropertyForMapiFolder(this._calendar);
            }
            var outlookItems = _calendar.Items.Restrict($"[{Constants.UserPropertiesVertecId}] > 0 AND [{Constants.UserPropertiesVertecSyncType}] <> 2");  // 2 => talriVel.MailConnector.SharedDTOs.SyncType.Absence
            // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (var i = 1; i <= outlookItems.Count; i++)
            {
                var item = outlookItems[i];
                if (item is AppointmentItem)
                {
                    var appointmentItem = (AppointmentItem)item;
                    var vertecId = appointmentItem.UserProperties.Find(Constants.UserPropertiesVertecId);
                    // The stored value is cast to int and widened to the long key; an id of 0 is
                    // skipped.
                    if (vertecId != null && (int)vertecId.Value != 0)
                    {
                        if (!result.ContainsKey((int)vertecId.Value))
                        {
                            result.Add((int)vertecId.Value, appointmentItem);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Collects appointments whose stored id is positive and whose sync type equals 2; these
        /// are the only candidates for update or deletion in Synchronize.
        /// </summary>
        private Dictionary<long, AppointmentItem> PrepareOutlookAppointmentAbsencesItems()
        {
            var result = new Dictionary<long, AppointmentItem>();

            if (this._calendar.UserDefinedProperties.Find(Constants.UserPropertiesVertecId) == null)
            {
                this.CreateVertecIdUserPropertyForMapiFolder(this._calendar);
            }
            if (this._calendar.UserDefinedProperties.Find(Constants.UserPropertiesVertecSyncType) == null)
            {
                this.CreateVertecSyncTypeUserPropertyForMapiFolder(this._calendar);
            }
            var outlookItems = _calendar.Items.Restrict($"[{Constants.UserPropertiesVertecId}] > 0 AND [{Constants.UserPropertiesVertecSyncType}] = 2");  // 2 => talriVel.MailConnector.SharedDTOs.SyncType.Absence
            for (var i = 1; i <= outlookItems.Count; i++)
            {
                var item = outlookItems[i];
                if (item is AppointmentItem)
                {
                    var appointmentItem = (AppointmentItem)item;
                    var vertecId = appointmentItem.UserProperties.Find(Constants.UserPropertiesVertecId);
                    if (vertecId != null && (int)vertecId.Value != 0)
                    {
                        if (!result.ContainsKey((int)vertecId.Value))
                        {
                            result.Add((int)vertecId.Value, appointmentItem);
                        }
                    }
                }
            }
            return result;
        }

        private static void SetUserProperty(AppointmentItem appointmentItem, string userPropertyName, OlUserPropertyType type, object value)
        {
            // Add with true also adds the property to the folder's fields; the value is only
            // persisted by a later Save on the item.
            var userProperty = appointmentItem.UserProperties.Add(userPropertyName, type, true);
            userProperty.Value = value;
        }

        /// <summary>
        /// KalenderVon values before this date are treated as missing and fall back to Termin.
        /// </summary>
        private static DateTime MinimumDate = new DateTime(1900, 1, 1);
    }
}
