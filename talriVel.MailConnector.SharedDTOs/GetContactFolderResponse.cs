using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    /// <summary>
    /// Returns one batch of contacts. The hasMorePages and restarted flags describe paging, next to
    /// Successful, error text and the inherited login and license flags.
    /// </summary>
    public class GetContactFolderResponse : LoginDtoResponse
    {
        public List<Contact> Contacts { get; set; }

        public bool hasMorePages { get; set; }
        public bool restarted { get; set; }

        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
