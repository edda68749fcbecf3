/*
 * Public fields pairing an optional numeric UserId with an Email.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class VertecUser
    {
        public long? UserId;
        public string Email;
    }
}
