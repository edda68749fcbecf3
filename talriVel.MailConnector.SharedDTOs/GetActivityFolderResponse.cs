/*
 * Returns a folder's activities with a success flag and error text, alongside the inherited login
 * and license flags.
 */
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class GetActivityFolderResponse : LoginDtoResponse
    {
        public List<Activity> Activities { get; set; }

        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
