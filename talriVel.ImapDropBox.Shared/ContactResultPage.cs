/*
 * Holds one page of contacts from IVertecConnection.GetContacts, plus flags telling whether more
 * pages follow.
 */
using talriVel.MailConnector.SharedDTOs;
using System.Collections.Generic;

namespace talriVel.ImapDropBox.Shared
{
    public class ContactResultPage
    {
        public List<Contact> Contacts;
        public bool hasMorePages;
        public bool restarted;
    }
}
