/*
 * Stores the list of sync configuration entries as one JSON string in a registry value under the
 * current user's key, and reads it back. Saving first gives every entry that lacks an Id a new
 * Guid, so later updates can find entries by Id. Status updates reload the stored list, copy the
 * status fields onto the entry with the same Id and save the whole list again. The generic value
 * helpers can protect data with Windows DPAPI for the current user, but the configuration itself
 * is stored unprotected.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace mineTia
{
    internal class ConfigPersister
    {
        internal static void SaveConfig(List<ConfigObjectHumanReadable> dataSource)
        {
            string json = GetConfigAsJson(dataSource);
            PersistValue(json, Constants.RegistryKeySyncConfig, false);
        }

        /// <summary>
        /// Changes the list that is passed in: entries without an Id get one before serializing, so
        /// the caller's objects hold the same Ids as the stored JSON.
        /// </summary>
        internal static string GetConfigAsJson(List<ConfigObjectHumanReadable> dataSource)
        {
            // Ids setzen falls noch nicht vorhanden (neue Zeilen)
            foreach (var configObjectHumanReadable in dataSource)
            {
                if(!configObjectHumanReadable.Id.HasValue)
                    configObjectHumanReadable.Id = Guid.NewGuid();
            }

            string json = JsonConvert.SerializeObject(dataSource);
            return json;
        }

        /// <summary>
        /// Works on the stored copy, not on the caller's list. Only SyncState, ErrorState and
        /// LogMessage of matching entries change, and the list is saved even when no Id matches.
        /// </summary>
        internal static void UpdateSpecifiedConfigEntryWithErrorFields(ConfigObjectHumanReadable configObject)
        {
            var dataSource = LoadConfig();
            foreach (var c in dataSource)
            {
                if (c.Id == configObject.Id)
                {
                    c.SyncState = configObject.SyncState;
                    c.ErrorState = configObject.ErrorState;
                    c.LogMessage = configObject.LogMessage;
                }
            }
            SaveConfig(dataSource);
        }

        /// <summary>
        /// A missing registry value gives an empty list. With updateMAPIFolderNames, each entry's
        /// folder name is looked up in the running Outlook session. A null folder or any exception
        /// from the lookup sets a marker text instead, so one missing folder does not stop loading.
        /// </summary>
        internal static List<ConfigObjectHumanReadable> LoadConfig(bool updateMAPIFolderNames=false)
        {
            string json = RestoreValue(Constants.RegistryKeySyncConfig, false);
            if (json != null)
            {
                var res =
                    JsonConvert.DeserializeObject<List<ConfigObjectHumanReadable>>(json);
                if (updateMAPIFolderNames)                
                {
                    foreach (var configObjectHumanReadable in res)
                    {
                        Microsoft.Office.Interop.Outlook.MAPIFolder MAPIFolder = null;
                        try
                        {
                            MAPIFolder =
                                 Globals.ThisAddIn.Application.Session.GetFolderFromID(
                                        configObjectHumanReadable.OutlookFolderId,
                                        configObjectHumanReadable.OutlookFolderStoreId);
                            if (MAPIFolder == null)
                            {
                                configObjectHumanReadable.OutlookFolderName = "***GELÖSCHT***";
                            }
                            else
                            {
                                configObjectHumanReadable.OutlookFolderName = MAPIFolder.Name;
                            }
                        }
                        catch
                        {
                            configObjectHumanReadable.OutlookFolderName = "*** GELÖSCHT ***";
                        }
                    }
                }
                return res;
            }
            else
                return new List<ConfigObjectHumanReadable>();
        }

        /// <summary>
        /// Returns null when the key or the value is missing. The encrypt flag must match how the
        /// value was written: protected values are stored as bytes and decoded with the system
        /// default code page, which PersistValue also uses.
        /// </summary>
        internal static string RestoreValue(string registryKey, bool encrypt)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(Constants.RegistryFolderName, true);
            
            if (rk != null)
            {
                object value = rk.GetValue(registryKey);
                rk.Close();
                if (value != null)
                {
                    if (!encrypt)
                    {
                        return value.ToString();
                    }
                    else
                    {
                        var dataToRead = (byte[]) value;
                        var unprotected = ProtectedData.Unprotect(dataToRead, null,
                            DataProtectionScope.CurrentUser);

                        string strValue = Encoding.Default.GetString(unprotected);
                        return strValue;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the key when it is absent and overwrites any existing value of that name.
        /// </summary>
        internal static void PersistValue(string value, string registryKey, bool encrypt)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(Constants.RegistryFolderName, true);
            if (rk == null)
                rk = Registry.CurrentUser.CreateSubKey(Constants.RegistryFolderName, true);

            byte[] encryptedValue = null;
            if (encrypt)
            {
                byte[] dataToEncrypt = Encoding.Default.GetBytes(value);
                encryptedValue = ProtectedData.Protect(dataToEncrypt, null,
                    DataProtectionScope.CurrentUser);
            }

            if (rk != null)
            {
                if (!encrypt)
                {
                    rk.SetValue(registryKey, value);
                }
                else
                {
                    rk.SetValue(registryKey, encryptedValue);
                }
                rk.Close();
            }
        }
    }
}
