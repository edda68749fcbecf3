/*
 * Display model for one order. It holds the raw audit, owner, scheduler and status fields, and
 * computes German display strings from them each time they are read.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels
{
    public class OrderViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }

        // Erstellt
        public Guid CreatedBy { get; set; }
        public string CreatedByHumanReadable { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Recomputed on every read against the current clock, so "today" and "yesterday" change as
        /// days pass.
        /// </summary>
        public string CreatedAtHumanReadable { get { return GetDateAsHumanReadable(CreatedAt); } }

        // Modifiziert
        public Guid ModifiedBy { get; set; }
        public string ModifiedByHumanReadable { get; set; }

        public DateTime ModifiedAt { get; set; }
        public string ModifiedAtHumanReadable { get { return GetDateAsHumanReadable(ModifiedAt); } }

        /// <summary>
        /// Null means no explicit owner, and GetOwner then falls back to the creator.
        /// </summary>
        public Guid? Owner { get; set; }
        public string OwnerHumanReadable { get; set; }

        /// <summary>
        /// Compares calendar dates with DateTime.Now, with no time zone conversion, so the value
        /// must be in local time to match. Example: today at 14:05 gives "heute, 14:05", the day
        /// before gives "gestern, 14:05", and any other day gives "dd.MM.yyyy, 14:05".
        /// </summary>
        private string GetDateAsHumanReadable(DateTime dateTime)
        {
            if (dateTime.Date == DateTime.Now.Date)
            {
                return $"heute, {dateTime.ToString("HH:mm")}";
            }
            else if (dateTime.Date == DateTime.Now.Date.AddDays(-1))
            {
                return $"gestern, {dateTime.ToString("HH:mm")}";
            }
            else
            {
                return $"{dateTime.ToString("dd.MM.yyyy")}, {dateTime.ToString("HH:mm")}";
            }
        }

        public bool IsScheduled { get; set; }
        public SchedulerType SchedulerType { get; set; }
        public DateTime SchedulerStartDateTime { get; set; }
        public DateTime? CalculatedNextRunDateTime { get; set; }
        public string SchedulerCron { get; set; }
        public SchedulerIntervalType SchedulerIntervalType { get; set; }
        public int SchedulerIntervalValue { get; set; }
        /// <summary>
        /// Example: interval type Minutes with value 15 and no next run gives "alle 15 Minuten". A
        /// cron order gives "cron: " plus the expression, and a known next run adds ", nächster
        /// Lauf: " with a short day name in the current culture.
        /// </summary>
        public string SchedulerHumanReadable
        {
            get
            {
                var human = string.Empty;

                if (this.SchedulerType == SchedulerType.Cron)
                {
                    human += $"cron: {SchedulerCron}";
                }
                else
                {
                    human += $"alle {this.SchedulerIntervalValue} {TranslateSchedulerIntervalType(this.SchedulerIntervalType)}";
                }

                if (CalculatedNextRunDateTime.HasValue)
                {
                    human += $", nächster Lauf: {CalculatedNextRunDateTime.Value.ToString("ddd, dd.MM.yyyy HH:mm")}";
                }

                return human;
            }
        }
        public OrderStatus OrderStatus { get; set; }
        public int RunningCurrentMessage { get; set; }
        public int RunningMessageCount { get; set; }
        public string OrderStatusHumanReadable
        {
            get
            {
                // Example: Running at entry 3 of 10 gives "Running, Dateneintrag 3 von 10.". The
                // enum name is used as it is, and any status not listed here shows "Unbekannter
                // OrderStatus".
                if (OrderStatus == OrderStatus.Running)
                    return $"{OrderStatus}, Dateneintrag {RunningCurrentMessage} von {RunningMessageCount}.";
                else if (OrderStatus == OrderStatus.Pending)
                    return $"{OrderStatus}.";
                else if (OrderStatus == OrderStatus.Error)
                    return "--FEHLER--";
                else if (OrderStatus == OrderStatus.Warning)
                    return "--WARNUNG--";
                else
                    return "Unbekannter OrderStatus";
            }
        }

        /// <summary>
        /// The effective owner is the explicit Owner if it is set, otherwise the creator.
        /// </summary>
        public Guid GetOwner()
        {
            if (Owner.HasValue)
            {
                return Owner.Value;
            }
            else
            {
                return CreatedBy;
            }
        }

        #region Private methods
        /// <summary>
        /// Turns the interval unit into its German plural, and any value not listed here gives
        /// "unbekannt".
        /// </summary>
        private string TranslateSchedulerIntervalType(SchedulerIntervalType schedulerIntervalType)
        {
            switch (schedulerIntervalType)
            {
                case SchedulerIntervalType.Minutes:
                    return "Minuten";
                case SchedulerIntervalType.Days:
                    return "Tage";
                case SchedulerIntervalType.Hours:
                    return "Stunden";
                case SchedulerIntervalType.Months:
                    return "Monate";
                case SchedulerIntervalType.Weeks:
                    return "Wochen";
                case SchedulerIntervalType.Years:
                    return "Jahre";
                default:
                    return "unbekannt";
            }
        }
        #endregion
    }
}
