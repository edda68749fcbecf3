/*
 * Requests one activity's content by id, with a REST API URL and expressions for the file name and
 * file content.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class GetActivityContentRequest : LoginDtoRequest
    {
        public long ActivityId { get; set; }
        public string RestApiUrl { get; set; }
        public string FileNameExpression { get; set; }
        public string FileContentExpression { get; set; }
    }
}
