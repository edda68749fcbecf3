/*
 * Requests the names of stored configurations of one type, with login credentials.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class GetOutlookConfigsRequest : LoginDtoRequest
    {
        public string Type { get; set; }
    }
}
