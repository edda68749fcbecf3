/*
 * Requests contacts of one folder by id, with extra expressions. The nullable PageNo and
 * LastElementIdLastPage let a request carry paging position or leave it out.
 */
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class GetContactFolderRequest : LoginDtoRequest
    {
        public long ContactFolderId { get; set; }
        public List<AdditionalExpressionDto> AdditionalExpressionDtos { get; set; }
        public int? PageNo { get; set; }
        public long? LastElementIdLastPage { get; set; }
    }
}
