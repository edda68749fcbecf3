/*
 * Declares three test modes; SingleTestEmail is value 0, the default when unset.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public enum TestMode
    {
        SingleTestEmail,
        AllTestEmails,
        OnlyListOfRecipients
    }
}
