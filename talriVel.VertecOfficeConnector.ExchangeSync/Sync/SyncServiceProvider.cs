using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Timers;
using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using talriVel.VertecOfficeConnector.ExchangeSync.GraphAPI;
using talriVel.VertecOfficeConnector.ExchangeSync.SecureCredentials;
using talriVel.VertecOfficeConnector.ExchangeSync.Utils;
using CredentialManagement;
using Microsoft.Exchange.WebServices.Data;
using TimeZoneConverter;

namespace talriVel.VertecOfficeConnector.ExchangeSync.Sync
{
    /// <summary>
    /// Holds the timeslot (hour in day and minutes) that have to be checked for start or end sync
    /// </summary>
    class HourMinute
    {
        /// <summary>
        /// Hour in day
        /// </summary>
        public int Hour { get; set; }
        /// <summary>
        /// Minutes in the hour
        /// </summary>
        public int Minute { get; set; }
    }

    /// <summary>
    /// Contains a block holding exchange objects and the whole folder object where the objects orginated from
    /// </summary>
    class ExchangeInfoBlock<T>
    {
        /// <summary>
        /// The folder holding the exchange objects
        /// </summary>
        public Folder Folder { get; internal set; }
        /// <summary>
        /// The exchange objects taken from {Folder}
        /// </summary>
        public List<T> ExchangeItems { get; internal set; }
    }
}
