/*
 * Declares order states; Pending is value 0, so an unset status reads Pending.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public enum OrderStatus
    {
        Pending,
        Running,
        Error,
        Warning
    }
}
