/*
 * Declares a login from a user name, a password and a two-factor value that returns a User.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;

namespace talriVel.MailMonkey.UI.WebInterface
{
    public interface IVertecUserMapper
    {
        User Login(string Username, string Password, string twoFactor);
    }
}
