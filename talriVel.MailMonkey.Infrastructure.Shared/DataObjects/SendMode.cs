/*
 * Declares four sending channels; Smtp is value 0 and therefore the default.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public enum SendMode
    {
        Smtp,
        Sendgrid,
        SendEmailWithGraph,
        SendChatToTeamsChannel
    }
}
