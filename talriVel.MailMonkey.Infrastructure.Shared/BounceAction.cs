/*
 * Bounce outcomes for a mail. NoBounce and Unknown sit at 998 and 999, apart from the delivery
 * states.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public enum BounceAction
    {
        Failed = 0,
        Delayed = 1,
        Delivered = 2,
        Relayed = 3,
        Expanded = 4,
        NoBounce = 998,
        Unknown = 999
    }
}
