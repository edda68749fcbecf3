using System;
using Autofac;
using talriVel.MailMonkey.Core.SchedulerImpl;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using Xunit;

namespace MailOrder.Tests
{
    [Collection("MailOrder")]
    public class SchedulerTests
    {
        private readonly MailOrderFixture _f;

        public SchedulerTests(MailOrderFixture fixture)
        {
            _f = fixture;
        }

        private DateTime? NextRunAfterReload(Order order)
        {
            order.Id = Guid.NewGuid();
            order.Name = "Scheduled " + order.Id;
            order.IsScheduled = true;
            order.IsValid = true;
            _f.DataStore.StoreOrder(order);
            using (var scheduler = new MailMonkeyScheduler(_f.DataStore, _f.Logging, new ContainerBuilder().Build()))
            {
                scheduler.Reload();
            }
            return _f.DataStore.GetOrder(order.Id).CalculatedNextRunDateTime;
        }

        [Fact]
        public void The_scheduler_loads_a_scheduled_order_and_computes_its_next_run()
        {
            var start = DateTime.Today.AddDays(2).AddHours(7);

            var nextRun = NextRunAfterReload(new Order { SchedulerType = SchedulerType.SimpleIntervall, SchedulerIntervalType = SchedulerIntervalType.Hours, SchedulerIntervalValue = 2, SchedulerStartDateTime = start });

            Assert.Equal(start, nextRun);
        }

        [Theory]
        [InlineData("0 0 6 ? * MON", true)]
        [InlineData("not a cron expression", false)]
        public void A_cron_order_fires_by_its_expression_and_a_bad_one_is_not_scheduled(string cron, bool scheduled)
        {
            var nextRun = NextRunAfterReload(new Order { SchedulerType = SchedulerType.Cron, SchedulerCron = cron, SchedulerStartDateTime = DateTime.Now });

            Assert.Equal(scheduled, nextRun.HasValue);
            if (scheduled)
            {
                Assert.Equal(DayOfWeek.Monday, nextRun.Value.DayOfWeek);
                Assert.Equal(6, nextRun.Value.Hour);
            }
        }
    }
}
