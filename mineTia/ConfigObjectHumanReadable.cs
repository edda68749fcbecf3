/*
 * Extends the configuration entry with display texts that read and write the underlying enums
 * through the arrays in ConfigTypes, where an array index equals the enum's underlying value. It
 * also holds a folder name that is filled in when configuration is loaded.
 */
using System;

namespace mineTia
{
    public class ConfigObjectHumanReadable : ConfigObject
    {
        public string OutlookFolderName { get; set; }

        public string SyncObjectTypeHumanReadable {
            get => ConfigTypes.ObjectTypesHumanReadable[(int)SyncObjectType];
            // Example: "Aktivitäten zu Outlook-Kalender" is found at index 1, so SyncObjectType
            // becomes the member with value 1. An unknown text leaves the enum unchanged.
            set
            {
                var index = Array.IndexOf(ConfigTypes.ObjectTypesHumanReadable, value);
                if (index != -1)
                {
                    var res = (SyncObjectType) Enum.Parse(typeof(SyncObjectType), index.ToString());
                    SyncObjectType = res;
                }
            }
        }

        public string SyncTypeHumanReadable
        {
            get => ConfigTypes.SyncTypesHumanReadable[(int)SyncType];
            set
            {
                var index = Array.IndexOf(ConfigTypes.SyncTypesHumanReadable, value);
                if (index != -1)
                {
                    var res = (SyncType)Enum.Parse(typeof(SyncType), index.ToString());
                    SyncType = res;
                }
            }
        }

        /// <summary>
        /// Gives a new row a fresh Id and a waiting, successful status.
        /// </summary>
        internal static ConfigObjectHumanReadable CreateNewEntry()
        {
            return new ConfigObjectHumanReadable
            {
                Id = Guid.NewGuid(),
                SyncObjectType = SyncObjectType.VertecAddress_OutlookContact,
                SyncType = SyncType.VertecToOutlook,
                SyncState = SyncState.Waiting,
                ErrorState = ErrorState.Successful
            };
        }
    }
}
