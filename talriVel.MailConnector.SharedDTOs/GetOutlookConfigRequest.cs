/*
 * Requests one stored configuration, selected by its type and name, with login credentials.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class GetOutlookConfigRequest : LoginDtoRequest
    {
        public string Type { get; set; }

        public string Name { get; set; }
    }
}
