using System;
using System.Collections.Generic;
using talriVel.MailConnector.SharedDTOs;

namespace OutlookAddIn.Tests
{
    internal static class VertecData
    {
        internal static List<Contact> Contacts() => new List<Contact>
        {
            new Contact { Id = 11, Name = "Muster", FirstName = "Hans", EmailAddress = "hans@mail.test", isMale = true, AdditionalExpressions = new List<string>() },
            new Contact { Id = 12, Name = "Meier", FirstName = "Anna", EmailAddress = "anna@mail.test", Birthday = new DateTime(1980, 5, 1), AdditionalExpressions = new List<string>() },
            new Contact { Id = 13, Name = "Firma AG", AdditionalExpressions = new List<string>() },
        };

        internal static List<Activity> Activities() => new List<Activity>
        {
            new Activity { Id = 21, Titel = "Offerte", Text = "Offerte schreiben", Datum = new DateTime(2024, 3, 4), Termin = new DateTime(2024, 3, 8), AdditionalExpressions = new List<string>() },
            new Activity { Id = 22, Titel = "Sitzung", Datum = new DateTime(2024, 3, 5), KalenderVon = new DateTime(2024, 3, 6, 14, 30, 0), KalenderDauer = 90, AdditionalExpressions = new List<string>() },
            new Activity { Id = 23, Titel = "Erledigt", Datum = new DateTime(2024, 3, 1), Erledigt = true, ErledigtDatum = new DateTime(2024, 3, 2), AdditionalExpressions = new List<string>() },
        };

        internal static List<Absence> Absences() => new List<Absence>
        {
            new Absence { Id = 31, Typ = "Ferien", Beschreibung = "Sommer", Datum = new DateTime(2024, 7, 1), BisDatum = new DateTime(2024, 7, 12), MinutenAbwesend = 480, AdditionalExpressions = new List<string>() },
            new Absence { Id = 32, Typ = "Krank", Datum = new DateTime(2024, 3, 4), AdditionalExpressions = new List<string>() },
        };
    }
}
