/*
 * Declares interval units from Minutes up to Years and two scheduler kinds, a simple interval or a
 * cron expression.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public enum SchedulerIntervalType
    {
        Minutes,
        Hours,
        Days,
        Weeks,
        Months,
        Years
    }

    public enum SchedulerType
    {
        SimpleIntervall,
        Cron
    }
}
