/*
 * Returns the list of configuration names for a type, with a success flag and error text.
 */
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class GetOutlookConfigsResponse : LoginDtoResponse
    {
        public List<string> Names { get; set; }

        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
