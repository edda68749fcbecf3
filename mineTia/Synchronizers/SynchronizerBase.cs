/*
 * Each helper adds one integer user-defined field, named by a constant, to the given Outlook
 * folder: one holds the Vertec id, the other the sync type.
 */
using Microsoft.Office.Interop.Outlook;

namespace mineTia.Synchronizers
{
    /// <summary>
    /// Creates the folder fields that the synchronizers' Restrict filters name.
    /// </summary>
    internal abstract class SynchronizerBase
    {
        protected void CreateVertecIdUserPropertyForMapiFolder(MAPIFolder folder)
        {
            folder.UserDefinedProperties.Add(Constants.UserPropertiesVertecId, OlUserPropertyType.olInteger);
        }

        protected void CreateVertecSyncTypeUserPropertyForMapiFolder(MAPIFolder folder)
        {
            folder.UserDefinedProperties.Add(Constants.UserPropertiesVertecSyncType, OlUserPropertyType.olInteger);
        }
    }
}
