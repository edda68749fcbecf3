/*
 * Stores orders in the fixture's data store, runs one scheduler Reload, and reads back the next
 * run time that the reload wrote to each order. The scheduler is created and disposed inside a
 * using block with an empty Autofac container. Reload is its only call, so each test checks only
 * the computed CalculatedNextRunDateTime.
 */
using System;
using System.Linq;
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

        /// <summary>
        /// Gives the order a new id and name and marks it scheduled and valid before storing it,
        /// then returns the next run that the reload stored, or null.
        /// </summary>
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
            // The start is two days ahead at 07:00, still in the future. The first run is
            // therefore the start itself, not the start plus the 2-hour interval.
            var start = DateTime.Today.AddDays(2).AddHours(7);

            var nextRun = NextRunAfterReload(new Order { SchedulerType = SchedulerType.SimpleIntervall, SchedulerIntervalType = SchedulerIntervalType.Hours, SchedulerIntervalValue = 2, SchedulerStartDateTime = start });

            Assert.Equal(start, nextRun);
        }

        [Theory]
        [InlineData("0 0 6 ? * MON", true)]
        [InlineData("not a cron expression", false)]
        public void A_cron_order_fires_by_its_expression_and_a_bad_one_is_not_scheduled(string cron, bool scheduled)
        {
            // An expression that cannot be parsed leaves CalculatedNextRunDateTime empty.
            var nextRun = NextRunAfterReload(new Order { SchedulerType = SchedulerType.Cron, SchedulerCron = cron, SchedulerStartDateTime = DateTime.Now });

            Assert.Equal(scheduled, nextRun.HasValue);
            if (scheduled)
            {
                Assert.Equal(DayOfWeek.Monday, nextRun.Value.DayOfWeek);
                Assert.Equal(6, nextRun.Value.Hour);
            }
        }

        [Fact]
        public void Of_two_orders_with_one_name_only_the_scheduled_one_gets_a_next_run()
        {
            var name = "Twin " + Guid.NewGuid();
            // Both orders share one name and start 3 and 4 days ahead. After one reload, exactly
            // one of them is expected to have a next run.
            var orders = new[] { 3, 4 }.Select(days => new Order { Id = Guid.NewGuid(), Name = name, IsScheduled = true, IsValid = true, SchedulerType = SchedulerType.SimpleIntervall, SchedulerIntervalType = SchedulerIntervalType.Days, SchedulerIntervalValue = 1, SchedulerStartDateTime = DateTime.Today.AddDays(days) }).ToList();
            orders.ForEach(_f.DataStore.StoreOrder);
            using (var scheduler = new MailMonkeyScheduler(_f.DataStore, _f.Logging, new ContainerBuilder().Build()))
            {
                scheduler.Reload();
            }
            var nextRuns = orders.Select(o => _f.DataStore.GetOrder(o.Id).CalculatedNextRunDateTime).ToList();
            // Unschedules both orders before asserting, so later reloads in the shared fixture
            // skip them even if the assertion fails.
            orders.ForEach(o => { o.IsScheduled = false; _f.DataStore.StoreOrder(o); });

            Assert.Single(nextRuns, n => n.HasValue);
        }
    }
}
