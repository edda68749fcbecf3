/*
 * Requests the absences of one folder by id, with extra expressions, on top of the inherited login
 * credentials.
 */
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class GetAbsencesFolderRequest : LoginDtoRequest
    {
        public long AbsencesFolderId { get; set; }
        public List<AdditionalExpressionDto> AdditionalExpressionDtos { get; set; }
    }
}
