/*
 * Declares two authentication modes; Vertec is value 0 and so the default.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public enum MailMonkeyAuthenticationMode
    {
        Vertec,
        Integrated
    }
}
