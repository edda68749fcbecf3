/*
 * Holds one static list of 80 contact field labels for a frontend. Most are English property-style
 * names, and two are German labels, "Kontaktbild" and "Notizen". The class has no methods, so any
 * lookup or ordering is done by the code that reads the list.
 */
namespace mineTia
{
    public static class OutlookFields
    {
        #region Frontend Fields
        /// <summary>
        /// Entries are kept exactly as written, casing included. Index 0 is "Kontaktbild" and index
        /// 79 is "Subject". The address parts come in four blocks of six (Business, Home, Mailing,
        /// Other), each ordered City, Country, PostalCode, PostOfficeBox, State, Street, so
        /// BusinessAddressCity is at index 54. static readonly fixes only the array reference, and
        /// the elements stay writable through this public field, so changing one affects every
        /// reader.
        /// </summary>
        public static readonly string[] OutlookFieldsHumanReadable = new string[]
        {
            "Kontaktbild",
            "Anniversary",
            "AssistentName",
            "AssistentTelephone",
            "BillingInformation",
            "Birthday",
            "Notizen",
            "Business2TelephoneNumber",
            "CallbackTelephoneNumber",
            "CarTelephoneNumber",
            "Categories",
            "Children",
            "Companies",
            "ComputerNetworkName",
            "CustomerId",
            "Department",
            "Email2Address",
            "Email3Address",
            "FTPSite",
            "GovernmentIDNumber",
            "Hobby",
            "HomeAddress",
            "HomeTelephoneNumber",
            "HomeFaxNumber",
            "Home2Telephonenumber",
            "ISDNNUmber",
            "Language",
            "MailingAdress",
            "ManagerName",
            "Mileage",
            "Nickname",
            "OfficeLocation",
            "OrganizationalIDNumber",
            "OtherAddress",
            "OtherFaxNumber",
            "OtherTelephoneNumber",
            "PagerNumber",
            "PersonalHomepage",
            "PrimaryTelephoneNumber",
            "Profession",
            "RadioTelephoneNumber",
            "ReferredBy",
            "TelexNumber",
            "Title",
            "User1",
            "User2",
            "User3",
            "User4",
            "Webpage",
            "Email1Displayname",
            "Email2Displayname",
            "Email3Displayname",
            "FirstName",
            "LastName",
            "BusinessAddressCity",
            "BusinessAddressCountry",
            "BusinessAddressPostalCode",
            "BusinessAddressPostOfficeBox",
            "BusinessAddressState",
            "BusinessAddressStreet",
            "HomeAddressCity",
            "HomeAddressCountry",
            "HomeAddressPostalCode",
            "HomeAddressPostOfficeBox",
            "HomeAddressState",
            "HomeAddressStreet",
            "MailingAddressCity",
            "MailingAddressCountry",
            "MailingAddressPostalCode",
            "MailingAddressPostOfficeBox",
            "MailingAddressState",
            "MailingAddressStreet",
            "OtherAddressCity",
            "OtherAddressCountry",
            "OtherAddressPostalCode",
            "OtherAddressPostOfficeBox",
            "OtherAddressState",
            "OtherAddressStreet",
            "BusinessCardLogoPicture",
            "Subject",
        };
        #endregion Frontend Fields
    } 
}
