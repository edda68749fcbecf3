/*
 * Mirrors a list of Vertec contacts into one Outlook contacts folder, pairing each Outlook item
 * with a Vertec contact through an integer user property that holds the Vertec id. Synchronize
 * calls SynchronizeContactsFromVertec, which walks the folder through the lazy
 * GetNextOutlookContactItem enumerator and updates matched items via
 * MapContactFromVertecToOutlook. During the walk it queues duplicate and orphaned items for
 * deletion, deletes them once the walk is done, and then creates items for Vertec contacts that
 * were never matched. The mapping stores a hash of the Vertec contact on each item and skips all
 * writes while that hash still matches. The configured ExpressionMapsFromVertec list decides, by
 * position, which extra Outlook field each additional expression fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using talriVel.MailConnector.SharedDTOs;
using System.IO;
using Exception = System.Exception;
using App = mineTia.Globals;

namespace mineTia.Synchronizers
{
    /// <summary>
    /// Synchronizes all VertecContacts with Outlook-Contacts
    /// </summary>
    class ContactSynchronizer : SynchronizerBase
    {
        /// <summary>
        /// Folder that is read, written and deleted from; it also supplies the Application session
        /// and StoreID used to fetch items by entry id when deleting them.
        /// </summary>
        private readonly MAPIFolder _contactFolder;
        /// <summary>
        /// Its ExpressionMapsFromVertec list maps each position in a contact's
        /// AdditionalExpressions to an Outlook field. It must hold more entries than the highest
        /// position of any non-null expression, or the mapping throws.
        /// </summary>
        private readonly ConfigObject _config;
        /// <summary>
        /// The source side of the run: every yielded Outlook item is matched against it by Id, and
        /// each entry left unmatched is created when creation is enabled. It is searched linearly
        /// once per Outlook item, and when several entries share an Id the first one wins.
        /// </summary>
        private readonly List<Contact> _vertecContacts;

        /// <summary>
        /// Create a new instance 
        /// </summary>
        /// <param name="contacts"></param>
        /// <param name="contactFolder"></param>
        /// <param name="config"></param>
        public ContactSynchronizer(List<Contact> contacts, MAPIFolder contactFolder, ConfigObject config)
        {
            // Only references are stored and the list is not copied, so changes the caller makes
            // to it before Synchronize runs are seen by the run.
            _contactFolder = contactFolder;
            _vertecContacts = contacts;
            _config = config;
        }

        /// <summary>
        /// Synchronize contacts from Vertec to Outlook and vice versa 
        /// </summary>
        /// <returns></returns>
        public SyncResult Synchronize()
        {
            // All three flags are true, so a run creates missing items, updates matched ones and
            // deletes orphans; the private method can also run with any of these turned off.
            return SynchronizeContactsFromVertec(true, true, true);
        }

        /// <summary>
        /// Synchronize all contacts from vertec into contact folder
        /// </summary>
        /// <returns></returns>
        private SyncResult SynchronizeContactsFromVertec(bool createItems, bool modifyItems, bool deleteItems)
        {
            var result = new SyncResult();
            // This counts Vertec contacts, not Outlook items, and it is set before any work
            // starts.
            result.RecordsProcessed = _vertecContacts.Count;

            // The folder must define the Vertec id property before GetNextOutlookContactItem
            // filters on it with Restrict. UserProperties.Find returns null when the property is
            // absent, which triggers its creation here.
            if (_contactFolder.UserDefinedProperties.Find(Constants.UserPropertiesVertecId) == null)
            {
                CreateVertecIdUserPropertyForMapiFolder(_contactFolder);
            }

            // Holds the Vertec ids already matched to one Outlook item. It decides both which
            // later Outlook items are duplicates and which Vertec contacts the create loop skips.
            var handledVertecIds = new HashSet<long>();
            // Entry ids are collected here and deleted only after the walk, so items do not vanish
            // from the restricted collection while GetNextOutlookContactItem is still indexing
            // into it.
            var outlookEntryIdsToDelete = new List<string>();
            //modify existing Outlook records
            foreach (var kvp in GetNextOutlookContactItem())
            {
                // Item1 is the Vertec id read from the Outlook item and Item2 is the live contact
                // item, which this loop releases at its end.
                var vertecId = kvp.Item1;
                var ctcItem = kvp.Item2;
                // A linear search over the Vertec list; when no Vertec contact has this id, the
                // Outlook item is an orphan.
                var vertecContact = _vertecContacts.FirstOrDefault(x => x.Id == vertecId);
                var delete = false;
                // Worked case: two Outlook items carry id 42 and Vertec has 42. The first is added
                // to handledVertecIds and updated, the second is queued for deletion, and no new
                // item is created for 42. If Vertec lacks 42, both items are queued when
                // deleteItems is set and both are left untouched otherwise.
                if (vertecContact != null)
                {
                    //please consider, that there could be more then one outlook contact having the same vertec id!
                    if (!handledVertecIds.Contains(vertecId))
                    {
                        handledVertecIds.Add(vertecId);
                    }
                    else
                    {
                        // Later items with an already handled id are queued even when deleteItems
                        // is false, because that flag only governs orphans.
                        outlookEntryIdsToDelete.Add(ctcItem.EntryID);
                        delete = true;
                    }

                    // The id is marked as handled regardless of modifyItems, so with modifyItems
                    // off a matched contact is neither updated nor created again.
                    if (modifyItems && !delete)
                    {
                        // ItemsChanged grows only when the mapping reports a real field
                        // difference. An item whose stored hash still matches counts as unchanged.
                        if (ModifyContactInOutlook(ctcItem, vertecContact))
                            result.ItemsChanged++;
                    }
                }
                else
                {
                    // With deleteItems off, orphans stay in Outlook and appear in none of the
                    // result counters.
                    if (deleteItems)
                    {
                        outlookEntryIdsToDelete.Add(ctcItem.EntryID);
                        delete = true;
                    }
                }
                // Each item is released right after use, so live Outlook references do not pile up
                // with folder size. Queued items are fetched again by entry id before they are
                // deleted.
                ReleaseComObject(ctcItem);
            }

            foreach (var idToDelete in outlookEntryIdsToDelete)
            {
                // The item is looked up again by entry id and store id because the enumerated
                // reference was already released. Using dynamic lets Delete be called without
                // casting to a specific item type.
                dynamic itemToDelete = _contactFolder.Application.Session.GetItemFromID(idToDelete,
                    _contactFolder.StoreID);
                itemToDelete.Delete();
                ReleaseComObject(itemToDelete);
                // Incremented once per queued entry id, so each duplicate and each orphan counts
                // once.
                result.ItemsDeleted++;
            }

            //create remaining vertec contacts
            foreach (var vertecContact in _vertecContacts)
            {
                // Skips every contact matched during the walk, whether it was updated, found
                // unchanged or left alone because modification was off.
                if (handledVertecIds.Contains(vertecContact.Id))
                {
                    continue;
                }

                // With createItems off, unmatched Vertec contacts are skipped and nothing is
                // counted.
                if (createItems)
                {
                    // CreateContactInOutlook has already saved the item through the mapping, so
                    // only the reference remains to release.
                    var ctcItem = CreateContactInOutlook(vertecContact);
                    ReleaseComObject(ctcItem);
                    result.ItemsCreated++;
                }
            }

            // Example: Vertec has ids 1 to 5, Outlook holds items for 1, 2, 2 and 9, and only
            // contact 1 differs. The result is RecordsProcessed 5, ItemsChanged 1, ItemsDeleted 2
            // (the second item with id 2, and id 9), and ItemsCreated 3 (ids 3, 4 and 5).
            return result;
        }

        /// <summary>
        /// Releases the runtime callable wrapper of a COM object through Marshal.ReleaseComObject.
        /// Null is ignored, and any exception from the release is swallowed, so a failed release
        /// never stops the sync.
        /// </summary>
        private static void ReleaseComObject(object alreadyExistingOutlookItem)
        {
            try
            {
                if (alreadyExistingOutlookItem != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(alreadyExistingOutlookItem);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Modify an already existing Contact in Outlook. 
        /// </summary>
        /// <param name="alreadyExistingOutlookItem">The Outlook Object to modify </param>
        /// <param name="vertecContact">The modified Contact from Vertec</param>
        private bool ModifyContactInOutlook(ContactItem alreadyExistingOutlookItem, Contact vertecContact)
        {
            // Delegates fully to the mapping; its result is what the caller counts as a change.
            var result = MapContactFromVertecToOutlook(vertecContact, alreadyExistingOutlookItem);
            return result;
        }

        /// <summary>
        /// Copy all relevant values from a Vertec-Contact to the Item of Outlook and returns if the Contact in outlook was changed as boolean
        /// </summary>
        /// <param name="vertecContact"></param>
        /// <param name="item"></param>
        private bool MapContactFromVertecToOutlook(Contact vertecContact, ContactItem item)
        {
            // Stays false unless some field actually differs. Unless the hash check returns early,
            // the item is still given a new hash and saved at the end either way.
            var changed = false;

            // The stored hash acts as a change marker: it is compared with the value
            // Contact.GetHashCode returns for the current Vertec data. A freshly created item has
            // no such property yet, so it always goes through the full mapping.
            var itemVertecHashProp = item.UserProperties.Find(Constants.UserPropertiesVertecHash);
            if (itemVertecHashProp != null)
            {
                dynamic storedHash = itemVertecHashProp.Value;
                int contactHash = vertecContact.GetHashCode();
                // Equal values end the method here without touching or saving the item, so an
                // unchanged contact costs one property read per run. Using dynamic lets the COM
                // Value be compared with the int directly.
                if (storedHash == contactHash)
                    return changed; //stop processing because contact is unchanged
            }

            // Each base field is compared before it is written, so changed reflects real
            // differences and equal fields are not rewritten.
            if (item.LastName != vertecContact.Name)
            {
                item.LastName = vertecContact.Name;
                changed = true;
            }

            if (item.FirstName != vertecContact.FirstName)
            {
                item.FirstName = vertecContact.FirstName;
                changed = true;
            }

            if (item.CompanyName != vertecContact.CompanyName)
            {
                item.CompanyName = vertecContact.CompanyName;
                changed = true;
            }

            if (item.Email1Address != vertecContact.EmailAddress)
            {
                item.Email1Address = vertecContact.EmailAddress;
                changed = true;
            }

            if (item.BusinessTelephoneNumber != vertecContact.PhoneNo)
            {
                item.BusinessTelephoneNumber = vertecContact.PhoneNo;
                changed = true;
            }

            if (item.BusinessFaxNumber != vertecContact.FaxNo)
            {
                item.BusinessFaxNumber = vertecContact.FaxNo;
                changed = true;
            }

            if (item.BusinessHomePage != vertecContact.Homepage)
            {
                item.BusinessHomePage = vertecContact.Homepage;
                changed = true;
            }

            if (item.MobileTelephoneNumber != vertecContact.MobileNo)
            {
                item.MobileTelephoneNumber = vertecContact.MobileNo;
                changed = true;
            }

            if (item.BusinessAddress != vertecContact.Address)
            {
                item.BusinessAddress = vertecContact.Address;
                changed = true;
            }

            if (item.JobTitle != vertecContact.Position)
            {
                item.JobTitle = vertecContact.Position;
                changed = true;
            }

            // These two checks only flip an existing male or female gender to match isMale. An
            // Outlook item holding any other gender value is left as it is.
            if (item.Gender == OlGender.olFemale && vertecContact.isMale)
            {
                item.Gender = OlGender.olMale;
                changed = true;
            }

            if (item.Gender == OlGender.olMale && !vertecContact.isMale)
            {
                item.Gender = OlGender.olFemale;
                changed = true;
            }

            // When Vertec has a birthday it is copied if it differs. When Vertec has none, the
            // item is set to Constants.EmptyOutlookDateTime unless it already holds that value.
            if (vertecContact.Birthday.HasValue)
            {
                // The lifted comparison between the Outlook DateTime and the nullable Vertec value
                // is true when the dates differ; only then is .Value written.
                if (item.Birthday != vertecContact.Birthday)
                {
                    item.Birthday = vertecContact.Birthday.Value;
                    changed = true;
                }
            }
            else
            {
                if (item.Birthday != Constants.EmptyOutlookDateTime)
                {
                    item.Birthday = Constants.EmptyOutlookDateTime;
                    changed = true;
                }
            }

            //Map Additional values 
            if (vertecContact.AdditionalExpressions != null)
            {
                // Position of the current expression in AdditionalExpressions; it selects the map
                // at the same index in ExpressionMapsFromVertec.
                var counter = 0;
                foreach (var additionalExpression in vertecContact.AdditionalExpressions)
                {
                    // Null expressions are skipped but still advance counter, so later expressions
                    // stay aligned with their maps. Example: expressions [null, "x"] with maps [A,
                    // B] put "x" into B's field and leave A's field untouched.
                    if (additionalExpression == null)
                    {
                        counter++;
                        continue;
                    }

                    // Example: with 3 maps, a non-null expression at position 3 gives 3 > 2 and
                    // throws. Nothing catches it here, so it propagates out of Synchronize. A null
                    // at that position is skipped before this check and does not throw.
                    if (counter > _config.ExpressionMapsFromVertec.Count - 1)
                        throw new Exception("More Expressions supplied the configured.");
                    var map = _config.ExpressionMapsFromVertec[counter];
                    // Picture data arrives as a string. GetBytes turns it into bytes, which are
                    // written to a temporary file because AddPicture takes a file path, and the
                    // file is deleted afterwards. A picture always marks the item changed, since
                    // it is never compared with the current picture.
                    if (map.MapToOutlookField == OutlookField.Picture)
                    {
                        // GetTempFileName creates an empty file, which FileMode.Create then
                        // overwrites with the content.
                        var tempFilename = System.IO.Path.GetTempFileName();
                        var fileContent = GetBytes(additionalExpression);
                        using (var fs = new System.IO.FileStream(tempFilename, System.IO.FileMode.Create))
                        {
                            fs.Write(fileContent, 0, fileContent.Length);
                        }
                        item.AddPicture(tempFilename);
                        System.IO.File.Delete(tempFilename);

                        changed = true;
                    }
                    // Same temporary-file route as the picture, here for the business card logo;
                    // it also always counts as a change.
                    if (map.MapToOutlookField == OutlookField.BusinessCardLogoPicture)
                    {
                        var tempFilename = System.IO.Path.GetTempFileName();
                        var fileContent = GetBytes(additionalExpression);
                        using (var fs = new System.IO.FileStream(tempFilename, System.IO.FileMode.Create))
                        {
                            fs.Write(fileContent, 0, fileContent.Length);
                        }
                        item.AddBusinessCardLogoPicture(tempFilename);
                        System.IO.File.Delete(tempFilename);
                        changed = true;
                    }

                    if (map.MapToOutlookField == OutlookField.Anniversary)
                    {
                    }
                    // From here on, each target is a text property compared and written like the
                    // base fields. The checks are independent ifs, and each compares against a
                    // different OutlookField value, so a single map writes at most one property.
                    if (map.MapToOutlookField == OutlookField.AssistentName)
                    {
                        if (item.AssistantName != additionalExpression)
                        {
                            item.AssistantName = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.AssistantTelephoneNumber)
                    {
                        if (item.AssistantTelephoneNumber != additionalExpression)
                        {
                            item.AssistantTelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.BillingInformation)
                    {
                        if (item.BillingInformation != additionalExpression)
                        {
                            item.BillingInformation = additionalExpression;
                            changed = true;
                        }
                    }
                    // The value is only applied when the expression parses as a date under the
                    // current culture; otherwise the birthday from the base mapping stays. Because
                    // this runs after the base mapping, a parsed date overrides the Vertec
                    // Birthday.
                    if (map.MapToOutlookField == OutlookField.Birthday)
                    {
                        DateTime bDate;
                        if (DateTime.TryParse(additionalExpression, out bDate))
                        {
                            if (item.Birthday != bDate)
                            {
                                item.Birthday = bDate;
                                changed = true;
                            }
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Business2TelephoneNumber)
                    {
                        if (item.Business2TelephoneNumber != additionalExpression)
                        {
                            item.Business2TelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.CallbackTelephoneNumber)
                    {
                        if (item.CallbackTelephoneNumber != additionalExpression)
                        {
                            item.CallbackTelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.CarTelephoneNumber)
                    {
                        if (item.CarTelephoneNumber != additionalExpression)
                        {
                            item.CarTelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Categories)
                    {
                        if (item.Categories != additionalExpression)
                        {
                            item.Categories = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Children)
                    {
                        if (item.Children != additionalExpression)
                        {
                            item.Children = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Companies)
                    {
                        if (item.Companies != additionalExpression)
                        {
                            item.Companies = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.ComputerNetworkName)
                    {
                        if (item.ComputerNetworkName != additionalExpression)
                        {
                            item.ComputerNetworkName = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.CustomerID)
                    {
                        if (item.CustomerID != additionalExpression)
                        {
                            item.CustomerID = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Department)
                    {
                        if (item.Department != additionalExpression)
                        {
                            item.Department = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Email1DisplayName)
                    {
                        if (item.Email1DisplayName != additionalExpression)
                        {
                            item.Email1DisplayName = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Email2DisplayName)
                    {
                        if (item.Email2DisplayName != additionalExpression)
                        {
                            item.Email2DisplayName = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Email3DisplayName)
                    {
                        if (item.Email3DisplayName != additionalExpression)
                        {
                            item.Email3DisplayName = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Email2Address)
                    {
                        if (item.Email2Address != additionalExpression)
                        {
                            item.Email2Address = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Email3Address)
                    {
                        if (item.Email3Address != additionalExpression)
                        {
                            item.Email3Address = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.FTPSite)
                    {
                        if (item.FTPSite != additionalExpression)
                        {
                            item.FTPSite = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.GovernmentIDNumber)
                    {
                        if (item.GovernmentIDNumber != additionalExpression)
                        {
                            item.GovernmentIDNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Hobby)
                    {
                        if (item.Hobby != additionalExpression)
                        {
                            item.Hobby = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeAddress)
                    {
                        if (item.HomeAddress != additionalExpression)
                        {
                            item.HomeAddress = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeTelephoneNumber)
                    {
                        if (item.HomeTelephoneNumber != additionalExpression)
                        {
                            item.HomeTelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeFaxNumber)
                    {
                        if (item.HomeFaxNumber != additionalExpression)
                        {
                            item.HomeFaxNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Home2TelephoneNumber)
                    {
                        if (item.Home2TelephoneNumber != additionalExpression)
                        {
                            item.Home2TelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeAddressCity)
                    {
                        if (item.HomeAddressCity != additionalExpression)
                        {
                            item.HomeAddressCity = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeAddressCountry)
                    {
                        if (item.HomeAddressCountry != additionalExpression)
                        {
                            item.HomeAddressCountry = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeAddressPostalCode)
                    {
                        if (item.HomeAddressPostalCode != additionalExpression)
                        {
                            item.HomeAddressPostalCode = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeAddressPostOfficeBox)
                    {
                        if (item.HomeAddressPostOfficeBox != additionalExpression)
                        {
                            item.HomeAddressPostOfficeBox = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeAddressState)
                    {
                        if (item.HomeAddressState != additionalExpression)
                        {
                            item.HomeAddressState = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.HomeAddressStreet)
                    {
                        if (item.HomeAddressStreet != additionalExpression)
                        {
                            item.HomeAddressStreet = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.ISDNNumber)
                    {
                        if (item.ISDNNumber != additionalExpression)
                        {
                            item.ISDNNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Language)
                    {
                        if (item.Language != additionalExpression)
                        {
                            item.Language = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.MailingAddress)
                    {
                        if (item.MailingAddress != additionalExpression)
                        {
                            item.MailingAddress = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.MailingAddressCity)
                    {
                        if (item.MailingAddressCity != additionalExpression)
                        {
                            item.MailingAddressCity = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.MailingAddressCountry)
                    {
                        if (item.MailingAddressCountry != additionalExpression)
                        {
                            item.MailingAddressCountry = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.MailingAddressPostalCode)
                    {
                        if (item.MailingAddressPostalCode != additionalExpression)
                        {
                            item.MailingAddressPostalCode = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.MailingAddressPostOfficeBox)
                    {
                        if (item.MailingAddressPostOfficeBox != additionalExpression)
                        {
                            item.MailingAddressPostOfficeBox = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.MailingAddressState)
                    {
                        if (item.MailingAddressState != additionalExpression)
                        {
                            item.MailingAddressState = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.MailingAddressStreet)
                    {
                        if (item.MailingAddressStreet != additionalExpression)
                        {
                            item.MailingAddressStreet = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.BusinessAddressCity)
                    {
                        if (item.BusinessAddressCity != additionalExpression)
                        {
                            item.BusinessAddressCity = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.BusinessAddressCountry)
                    {
                        if (item.BusinessAddressCountry != additionalExpression)
                        {
                            item.BusinessAddressCountry = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.BusinessAddressPostalCode)
                    {
                        if (item.BusinessAddressPostalCode != additionalExpression)
                        {
                            item.BusinessAddressPostalCode = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.BusinessAddressPostOfficeBox)
                    {
                        if (item.BusinessAddressPostOfficeBox != additionalExpression)
                        {
                            item.BusinessAddressPostOfficeBox = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.BusinessAddressState)
                    {
                        if (item.BusinessAddressState != additionalExpression)
                        {
                            item.BusinessAddressState = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.BusinessAddressStreet)
                    {
                        if (item.BusinessAddressStreet != additionalExpression)
                        {
                            item.BusinessAddressStreet = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.ManagerName)
                    {
                        if (item.ManagerName != additionalExpression)
                        {
                            item.ManagerName = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Mileage)
                    {
                        if (item.Mileage != additionalExpression)
                        {
                            item.Mileage = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.NickName)
                    {
                        if (item.NickName != additionalExpression)
                        {
                            item.NickName = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OfficeLocation)
                    {
                        if (item.OfficeLocation != additionalExpression)
                        {
                            item.OfficeLocation = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OrganizationalIDNumber)
                    {
                        if (item.OrganizationalIDNumber != additionalExpression)
                        {
                            item.OrganizationalIDNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherAddress)
                    {
                        if (item.OtherAddress != additionalExpression)
                        {
                            item.OtherAddress = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherAddressCity)
                    {
                        if (item.OtherAddressCity != additionalExpression)
                        {
                            item.OtherAddressCity = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherAddressCountry)
                    {
                        if (item.OtherAddressCountry != additionalExpression)
                        {
                            item.OtherAddressCountry = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherAddressPostalCode)
                    {
                        if (item.OtherAddressPostalCode != additionalExpression)
                        {
                            item.OtherAddressPostalCode = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherAddressPostOfficeBox)
                    {
                        if (item.OtherAddressPostOfficeBox != additionalExpression)
                        {
                            item.OtherAddressPostOfficeBox = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherAddressState)
                    {
                        if (item.OtherAddressState != additionalExpression)
                        {
                            item.OtherAddressState = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherAddressStreet)
                    {
                        if (item.OtherAddressStreet != additionalExpression)
                        {
                            item.OtherAddressStreet = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherFaxNumber)
                    {
                        if (item.OtherFaxNumber != additionalExpression)
                        {
                            item.OtherFaxNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.OtherTelephoneNumber)
                    {
                        if (item.OtherTelephoneNumber != additionalExpression)
                        {
                            item.OtherTelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.PagerNumber)
                    {
                        if (item.PagerNumber != additionalExpression)
                        {
                            item.PagerNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.PersonalHomePage)
                    {
                        if (item.PersonalHomePage != additionalExpression)
                        {
                            item.PersonalHomePage = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.PrimaryTelephoneNumber)
                    {
                        if (item.PrimaryTelephoneNumber != additionalExpression)
                        {
                            item.PrimaryTelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Profession)
                    {
                        if (item.Profession != additionalExpression)
                        {
                            item.Profession = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.RadioTelephoneNumber)
                    {
                        if (item.RadioTelephoneNumber != additionalExpression)
                        {
                            item.RadioTelephoneNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.ReferredBy)
                    {
                        if (item.ReferredBy != additionalExpression)
                        {
                            item.ReferredBy = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.TelexNumber)
                    {
                        if (item.TelexNumber != additionalExpression)
                        {
                            item.TelexNumber = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Title)
                    {
                        if (item.Title != additionalExpression)
                        {
                            item.Title = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.User1)
                    {
                        if (item.User1 != additionalExpression)
                        {
                            item.User1 = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.User2)
                    {
                        if (item.User2 != additionalExpression)
                        {
                            item.User2 = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.User3)
                    {
                        if (item.User3 != additionalExpression)
                        {
                            item.User3 = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.User4)
                    {
                        if (item.User4 != additionalExpression)
                        {
                            item.User4 = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.WebPage)
                    {
                        if (item.WebPage != additionalExpression)
                        {
                            item.WebPage = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.Body)
                    {
                        if (item.Body != additionalExpression)
                        {
                            item.Body = additionalExpression;
                            changed = true;
                        }
                    }
                    // Expressions run after the base fields, so a FirstName or LastName map
                    // overwrites the name just copied from the Vertec contact, and Outlook keeps
                    // the expression value.
                    if (map.MapToOutlookField == OutlookField.FirstName)
                    {
                        if (item.FirstName != additionalExpression)
                        {
                            item.FirstName = additionalExpression;
                            changed = true;
                        }
                    }
                    if (map.MapToOutlookField == OutlookField.LastName)
                    {
                        if (item.LastName != additionalExpression)
                        {
                            item.LastName = additionalExpression;
                            changed = true;
                        }
                    }
                    // Advanced here only for non-null expressions; nulls advance it in their own
                    // branch, so each list entry moves counter by exactly one.
                    counter++;
                }
            }

            // Records the contact's current hash so the next run can skip the item. It is stored
            // as olInteger to match the int GetHashCode returns, and it is written even when no
            // field changed.
            SetUserProperty(item, Constants.UserPropertiesVertecHash, OlUserPropertyType.olInteger,
                vertecContact.GetHashCode());
            // Saves all field changes and the hash together; for an item from
            // CreateContactInOutlook this is its first save.
            item.Save();

            return changed;
        }

        /// <summary>
        /// Converts the string from UTF-16 to windows-1252, one byte per character, to produce
        /// picture file content. Characters that windows-1252 cannot represent are replaced by the
        /// encoding's fallback. Returns null for a null string.
        /// </summary>
        private static byte[] GetBytes(string sourceString)
        {
            if (sourceString == null) return null;

            var iso = Encoding.GetEncoding("iso-8859-1");
            var unicode = Encoding.Unicode;
            var unicodeBytes = unicode.GetBytes(sourceString);
            var asciiBytes = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding("windows-1252"), unicodeBytes);
            return asciiBytes;
        }

        /// <summary>
        /// Round-trips the string through ISO-8859-1, so every character outside that set comes
        /// back as the encoding's replacement character. For example, "é" survives while "€"
        /// becomes "?". Null in gives null out.
        /// </summary>
        internal static string ChangeUtf8EncodingToVertecTargetEncoding(string sourceString)
        {
            if (sourceString == null)
                return null;

            var iso = Encoding.GetEncoding("iso-8859-1");
            var unicode = Encoding.Unicode;
            var unicodeBytes = unicode.GetBytes(sourceString);
            var asciiBytes = Encoding.Convert(unicode, iso, unicodeBytes);
            var res = iso.GetString(asciiBytes);
            return res;
        }

        /// <summary>
        /// Create a new Contact in Outlook created from Vertec-Contact supplied
        /// </summary>
        /// <param name="vertecContact">The contact from Vertec to Clone to Outlook</param>
        private ContactItem CreateContactInOutlook(Contact vertecContact)
        {
            // Items.Add creates the item in this folder but does not save it;
            // MapContactFromVertecToOutlook saves it after all fields are set.
            var ctcItem = (ContactItem)_contactFolder.Items.Add(OlItemType.olContactItem);
            // The Vertec id is set before mapping so that the mapping's single save stores it as
            // well, which lets later runs find the item through GetNextOutlookContactItem.
            SetUserProperty(ctcItem, Constants.UserPropertiesVertecId, OlUserPropertyType.olInteger, vertecContact.Id);

            // The change flag is ignored here: a new item has no hash property yet, so every field
            // goes through the mapping.
            MapContactFromVertecToOutlook(vertecContact, ctcItem);
            return ctcItem;
        }

        /// <summary>
        /// Enumerates all Contacts in Outlook having a Vertec id together with that id
        /// </summary>
        /// <returns>The Vertec id and the ContactItem</returns>
        private IEnumerable<Tuple<long, ContactItem>> GetNextOutlookContactItem()
        {
            // Restrict narrows the walk to items whose Vertec id property is greater than zero. It
            // relies on the folder-level property that SynchronizeContactsFromVertec ensures
            // exists.
            var filteredItems = _contactFolder.Items.Restrict("[" + Constants.UserPropertiesVertecId + "] > 0");
            // Outlook collections are 1-based, so i starts at 1 and runs up to Count inclusive.
            // The enumerator is lazy, so the caller's per-item updates and saves run between steps
            // of this loop.
            for (var i = 1; i <= filteredItems.Count; i++)
            {
                object olItem = filteredItems[i];
                // Items that pass the filter but are not contact items are skipped and never
                // yielded.
                if (olItem is ContactItem)
                {
                    var ctcItem = (ContactItem) olItem;
                    var userProperty = ctcItem.UserProperties.Find(Constants.UserPropertiesVertecId);
                    // The property is checked again on the item itself and zero is rejected. The
                    // dynamic Value is cast to long to match the Vertec Id type.
                    if (userProperty != null && userProperty.Value != 0)
                        yield return new Tuple<long, ContactItem>((long) userProperty.Value, ctcItem);
                }
            }
        }

        /// <summary>
        /// Adds the named property with the given type, passing true so that Outlook also adds it
        /// to the folder's fields, then assigns the value. Callers use this for both the Vertec id
        /// and the hash.
        /// </summary>
        private static void SetUserProperty(ContactItem contactItem, string userPropertyName, OlUserPropertyType type, object value)
        {
            var prop = contactItem.UserProperties.Add(userPropertyName, type, true);
            prop.Value = value;
        }
    }
      
}
