/*
 * Wraps one additional expression string sent with folder requests.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class AdditionalExpressionDto
    {
        public string Expression { get; set; }

        public AdditionalExpressionDto()
        {
        }
    }
}
