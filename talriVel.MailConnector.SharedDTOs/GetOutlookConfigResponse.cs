/*
 * Returns one stored configuration as a string, with a success flag and error text.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class GetOutlookConfigResponse : LoginDtoResponse
    {
        public string Configuration { get; set; }

        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
