/*
 * Returns a folder's absences with a success flag and error text, plus the inherited login and
 * license flags.
 */
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class GetAbsencesFolderResponse : LoginDtoResponse
    {
        public List<Absence> Absences { get; set; }

        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
