/*
 * Runs stored orders as jobs on an in-memory Quartz scheduler with a pool of ten threads. The
 * constructor starts building the scheduler asynchronously, and Reload and
 * CalculateNextFireTimeForJob block on that task before they touch it. Reload clears every job,
 * then builds one job and one trigger per scheduled order from the data store, keyed by the order
 * name. After each order is scheduled, its next run time is written back to the store. The
 * component context is kept in a static field so that QuartzJob, which Quartz creates without
 * arguments, can resolve services when it fires.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using Autofac;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;

namespace talriVel.MailMonkey.Core.SchedulerImpl
{
    public class MailMonkeyScheduler : IMailMonkeyScheduler, IDisposable
    {
        #region Properties
        private IDataStore _dataStore;
        private ILoggingService _loggingService;
        /// <summary>
        /// Static so QuartzJob.Execute can reach it; each new MailMonkeyScheduler overwrites it, so
        /// jobs use the context of the most recently constructed instance.
        /// </summary>
        internal static IComponentContext _componentContext = null;
        private IScheduler _scheduler = null;
        /// <summary>
        /// If Initialize fails, the exception surfaces as an AggregateException from Wait in Reload
        /// or CalculateNextFireTimeForJob.
        /// </summary>
        private Task _initialization;
        #endregion

        #region Constructor
        public MailMonkeyScheduler(IDataStore dataStore, ILoggingService loggingService, IComponentContext componentContext)
        {
            _dataStore = dataStore;
            _loggingService = loggingService;

            _componentContext = componentContext;

            // Not awaited, so the constructor returns once Initialize reaches its first incomplete
            // await.
            _initialization = Initialize();
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// The constructor may return before the scheduler exists. Reload and
        /// CalculateNextFireTimeForJob wait for this task until _scheduler is set.
        /// </summary>
        private async Task Initialize()
        {
            NameValueCollection properties = new NameValueCollection();
            properties["quartz.serializer.type"] = "binary";
            properties["quartz.scheduler.instanceName"] = "MailMonkeyScheduler";
            // A RAM job store keeps jobs only in memory, so Reload has to rebuild them from the
            // data store after every start.
            properties["quartz.jobStore.type"] = "Quartz.Simpl.RAMJobStore, Quartz";
            // Up to ten jobs can execute at the same time.
            properties["quartz.threadPool.threadCount"] = "10";
            StdSchedulerFactory factory = new StdSchedulerFactory(properties);

            // get a scheduler
            IScheduler sched = await factory.GetScheduler();
            // The scheduler is started before it is assigned, so any caller that waits on
            // _initialization gets a running scheduler.
            await sched.Start();

            _scheduler = sched;
        }

        public void Reload()
        {
            _initialization.Wait();
            // Clear everything
            _loggingService.Log(LogSeverity.Information, $"Scheduler: clearing all orders.");
            // Clear finishes before new jobs are added below.
            _scheduler.Clear().Wait();

            // Reload all orders
            _loggingService.Log(LogSeverity.Information, $"Scheduler: reloading orders.");
            List<talriVel.MailMonkey.Infrastructure.Shared.DataObjects.Order> orderList = _dataStore.GetScheduledOrders();

            int scheduled = 0;

            // Each order gets its own try block, so one failing order does not stop the others
            // from loading.
            foreach (var order in orderList)
            {
                try
                {
                    // define the job and tie it to our QuartzJob class
                    IJobDetail job = JobBuilder.Create<QuartzJob>()
                        .WithIdentity(order.Name, "MailMonkeyJobs")
                        .UsingJobData("Id", order.Id.ToString())
                        .Build();

                    // Trigger the job starting at the order's start time
                    TriggerBuilder triggerBuilder = TriggerBuilder.Create()
                      .WithIdentity(order.Name + "_trigger", "MailMonkeyTriggers")
                      .StartAt(order.SchedulerStartDateTime.ToUniversalTime());

                    // At most one of the six unit blocks below matches. With any other unit no
                    // schedule is set, and Quartz's default simple trigger fires once at the start
                    // time.
                    if (order.SchedulerType == talriVel.MailMonkey.Infrastructure.Shared.DataObjects.SchedulerType.SimpleIntervall)
                    {
                        if (order.SchedulerIntervalType == SchedulerIntervalType.Minutes)
                        {
                            triggerBuilder = triggerBuilder.WithSimpleSchedule(x =>
                            {
                                x.WithIntervalInMinutes(order.SchedulerIntervalValue).RepeatForever();
                            });
                        }
                        if (order.SchedulerIntervalType == SchedulerIntervalType.Hours)
                        {
                            triggerBuilder = triggerBuilder.WithSimpleSchedule(x =>
                            {
                                x.WithIntervalInHours(order.SchedulerIntervalValue).RepeatForever();
                            });
                        }
                        if (order.SchedulerIntervalType == SchedulerIntervalType.Days)
                        {
                            triggerBuilder = triggerBuilder.WithSimpleSchedule(x =>
                            {
                                // Days use a fixed TimeSpan in UTC, so a value of 2 gives a
                                // 48-hour interval, and the local wall-clock time shifts across
                                // daylight-saving changes.
                                x.WithInterval(TimeSpan.FromDays(order.SchedulerIntervalValue)).RepeatForever();
                            });
                        }
                        // Weeks, months and years use calendar intervals, which follow the lengths
                        // of calendar units rather than a fixed span. DoNothing skips missed fires
                        // and waits for the next regular time.
                        if (order.SchedulerIntervalType == SchedulerIntervalType.Weeks)
                        {
                            triggerBuilder = triggerBuilder.WithCalendarIntervalSchedule(x =>
                            {
                                x.WithIntervalInWeeks(order.SchedulerIntervalValue).WithMisfireHandlingInstructionDoNothing();
                            });
                        }
                        if (order.SchedulerIntervalType == SchedulerIntervalType.Months)
                        {
                            triggerBuilder = triggerBuilder.WithCalendarIntervalSchedule(x =>
                            {
                                x.WithIntervalInMonths(order.SchedulerIntervalValue).WithMisfireHandlingInstructionDoNothing();
                            });
                        }
                        if (order.SchedulerIntervalType == SchedulerIntervalType.Years)
                        {
                            triggerBuilder = triggerBuilder.WithCalendarIntervalSchedule(x =>
                            {
                                x.WithIntervalInYears(order.SchedulerIntervalValue).WithMisfireHandlingInstructionDoNothing();
                            });
                        }
                    }

                    // This flag lets an order with a bad cron expression be skipped without
                    // leaving the loop.
                    bool scheduleJob = true;

                    if (order.SchedulerType == talriVel.MailMonkey.Infrastructure.Shared.DataObjects.SchedulerType.Cron)
                    {
                        try
                        {
                            // The expression is parsed here and throws on invalid syntax. StartAt
                            // still applies, so the first fire is the first cron match at or after
                            // the start time.
                            triggerBuilder = triggerBuilder.WithCronSchedule(order.SchedulerCron, x =>
                            {
                                x.WithMisfireHandlingInstructionDoNothing();
                            });
                        }
                        catch (Exception ex)
                        {
                            _loggingService.Log(LogSeverity.Error, $"Error in cron-Expression for order '{order.Name}': {ex}");
                            scheduleJob = false;                            
                        }
                    }

                    if (scheduleJob == true)
                    {
                        ITrigger trigger = triggerBuilder.Build();

                        // ScheduleJob is awaited, so an error it raises, such as a duplicate name
                        // or a trigger that never fires, reaches the catch below and the order is
                        // not counted.
                        _scheduler.ScheduleJob(job, trigger).Wait();
                        // Counts only orders whose ScheduleJob call completed.
                        scheduled++;

                        // The next run time is read back from the scheduler and written to the
                        // stored order.
                        CalculateNextFireTimeForJob(order);
                    }
                }
                catch (Exception)
                {
                    // The order is left out and the count is not raised.
                    _loggingService.Log(LogSeverity.Error, $"Exception while adding Order with Id '{order.Id}' and Name '{order.Name}' to the scheduler.");                    
                }
            }

            // For example, "Added 3 of 5" means two orders failed or had invalid cron expressions.
            _loggingService.Log(LogSeverity.Information, $"Added {scheduled} of {orderList.Count} orders to the scheduler. ");
        }

        /// <summary>
        /// Re-reads the order by Id, finds its job by the stored name, and stores the next fire
        /// time of the job's first trigger in local time. It stores null when no job or trigger
        /// exists. Reload calls it for each order it schedules.
        /// </summary>
        public void CalculateNextFireTimeForJob(Order order)
        {
            _initialization.Wait();
            // A fresh copy is loaded, so the store's version of the other fields is what gets
            // saved back, not the caller's object.
            Order innerOrder = _dataStore.GetOrder(order.Id);

            if (innerOrder != null)
            {
                // The key must match the identity given in Reload: the order name in the
                // "MailMonkeyJobs" group.
                JobKey jobKey = new JobKey(innerOrder.Name, "MailMonkeyJobs");

                // MinValue marks that no fire time was found.
                DateTime nextFireTime = DateTime.MinValue;

                if (_scheduler.CheckExists(jobKey).Result)
                {
                    IJobDetail jobDetail = _scheduler.GetJobDetail(jobKey).Result;

                    var triggers = _scheduler.GetTriggersOfJob(jobKey).Result;

                    if (triggers.Count > 0)
                    {
                        // Reload attaches exactly one trigger to each job, so the first trigger is
                        // that one.
                        var trigger = triggers.FirstOrDefault();

                        if (trigger != null)
                        {
                            DateTimeOffset? nextFireTimeOffset = trigger.GetNextFireTimeUtc();
                            // The DateTime of the UTC offset holds the UTC clock time, and
                            // ToLocalTime converts it. For example, 12:00 UTC on a UTC+2 machine
                            // is stored as 14:00.
                            nextFireTime = TimeZone.CurrentTimeZone.ToLocalTime(nextFireTimeOffset.Value.DateTime);

                            innerOrder.CalculatedNextRunDateTime = nextFireTime;
                        }
                    }
                }

                // Covers a missing job, an empty trigger list and a null trigger.
                if (nextFireTime == DateTime.MinValue)
                    innerOrder.CalculatedNextRunDateTime = null;

                // The order is saved in every case, so a previous next run time is overwritten
                // with null when none was found.
                _dataStore.StoreOrder(innerOrder);
            }
        }

        public void Dispose()
        {
            // Does nothing until Initialize has assigned _scheduler.
            if (_scheduler != null)
                _scheduler.Shutdown();
        }
        #endregion
    }
}
