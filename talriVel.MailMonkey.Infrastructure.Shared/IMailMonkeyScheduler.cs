/*
 * Disposable scheduler that reloads its jobs and computes the next fire time for an order.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface IMailMonkeyScheduler : IDisposable
    {
        void Reload();
        void CalculateNextFireTimeForJob(Order order);
    }
}
