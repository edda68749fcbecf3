/*
 * Reports whether storing a configuration succeeded, with error text and the inherited login and
 * license flags.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class StoreOutlookConfigResponse : LoginDtoResponse
    {
        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
