/*
 * Requests the activities of one folder by id, with extra expressions and inherited login
 * credentials.
 */
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class GetActivityFolderRequest : LoginDtoRequest
    {
        public long ActivityFolderId { get; set; }
        public List<AdditionalExpressionDto> AdditionalExpressionDtos { get; set; }
    }
}
