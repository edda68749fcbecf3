/*
 * One run of an order: start and finish times, status, the log file path, an optional TestMode,
 * the sent mail count, and the same bounce flag and progress that BounceStatus carries.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class OrderLog
    {
        public Guid Id { get; set; }
        public Guid OrderId { get; set; }
        public DateTime OrderStartedAt { get; set; }
        public DateTime OrderFinishedAt { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public string PathToLogfile { get; set; }
        public TestMode? TestMode { get; set; }
        public long SentMails { get; set; }
        public bool BounceRecognitionIsRunning { get; set; }
        public int BounceRecognitionProgress { get; set; }
    }
}
