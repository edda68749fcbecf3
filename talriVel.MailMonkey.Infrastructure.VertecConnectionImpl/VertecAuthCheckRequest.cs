/*
 * Holds a login name, password and two-factor code as settable string properties.
 */
namespace talriVel.MailMonkey.Infrastructure.VertecConnectionImpl
{
    public class VertecAuthCheckRequest
    {
        public string loginname { get; set; }
        public string password { get; set; }
        public string twofactorCode { get; set; }
    }
}
