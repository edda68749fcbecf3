/*
 * Base of the response types, reporting whether login succeeded and whether the license is valid.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class LoginDtoResponse
    {
        public bool LoginSuccessful { get; set; }

        public bool LicenseIsValid { get; set; }
    }
}
