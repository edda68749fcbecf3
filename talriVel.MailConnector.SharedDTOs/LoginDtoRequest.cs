/*
 * Carries a username and password; the request types, such as GetContactFolderRequest, inherit it.
 */
namespace talriVel.MailConnector.SharedDTOs
{
    public class LoginDtoRequest
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
