namespace mineTia
{
    /// <summary>
    /// The kind of a sync job; the values index ConfigTypes.ObjectTypesHumanReadable.
    /// </summary>
    public enum SyncObjectType
    {
        VertecAddress_OutlookContact = 0,
        VertecActivity_OutlookCalendar = 1,
        VertecAbsence_OutlookCalendar = 2,
        VertecActivity_OutlookTasks = 3
    }

    public enum SyncType
    {
        VertecToOutlook = 0
    }

    public enum SyncState
    {
        Waiting,
        Running
    }

    public enum ErrorState
    {
        Successful,
        Error
    }

    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// The Outlook field an additional expression is mapped to; the values index
    /// OutlookFields.OutlookFieldsHumanReadable.
    /// </summary>
    public enum OutlookField
    {
        Picture = 0,
        Anniversary = 1,
        AssistentName = 2,
        AssistantTelephoneNumber = 3,
        BillingInformation = 4,
        Birthday = 5,
        Body = 6,
        Business2TelephoneNumber = 7,
        CallbackTelephoneNumber = 8,
        CarTelephoneNumber = 9,
        Categories = 10,
        Children = 11,
        Companies = 12,
        ComputerNetworkName = 13,
        CustomerID = 14,
        Department = 15,
        Email2Address = 16,
        Email3Address = 17,
        FTPSite = 18,
        GovernmentIDNumber = 19,
        Hobby = 20,
        HomeAddress = 21,
        HomeTelephoneNumber = 22,
        HomeFaxNumber = 23,
        Home2TelephoneNumber = 24,
        ISDNNumber = 25,
        Language = 26,
        MailingAddress = 27,
        ManagerName = 28,
        Mileage = 29,
        NickName = 30,
        OfficeLocation = 31,
        OrganizationalIDNumber = 32,
        OtherAddress = 33,
        OtherFaxNumber = 34,
        OtherTelephoneNumber = 35,
        PagerNumber = 36,
        PersonalHomePage = 37,
        PrimaryTelephoneNumber = 38,
        Profession = 39,
        RadioTelephoneNumber = 40,
        ReferredBy = 41,
        TelexNumber = 42,
        Title = 43,
        User1 = 44,
        User2 = 45,
        User3 = 46,
        User4 = 47,
        WebPage = 48,
        Email1DisplayName = 49,
        Email2DisplayName = 50,
        Email3DisplayName = 51,
        FirstName = 52,
        LastName = 53,
        BusinessAddressCity = 54,
        BusinessAddressCountry = 55,
        BusinessAddressPostalCode = 56,
        BusinessAddressPostOfficeBox = 57,
        BusinessAddressState = 58,
        BusinessAddressStreet = 59,
        HomeAddressCity = 60,
        HomeAddressCountry = 61,
        HomeAddressPostalCode = 62,
        HomeAddressPostOfficeBox = 63,
        HomeAddressState = 64,
        HomeAddressStreet = 65,
        MailingAddressCity = 66,
        MailingAddressCountry = 67,
        MailingAddressPostalCode = 68,
        MailingAddressPostOfficeBox = 69,
        MailingAddressState = 70,
        MailingAddressStreet = 71,
        OtherAddressCity = 72,
        OtherAddressCountry = 73,
        OtherAddressPostalCode = 74,
        OtherAddressPostOfficeBox = 75,
        OtherAddressState = 76,
        OtherAddressStreet = 77,
        BusinessCardLogoPicture = 78,
        Subject = 79
    }
}
