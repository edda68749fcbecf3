/*
 * Quartz creates this job through its parameterless constructor when a trigger fires. The job
 * reads the order Id that Reload put in the job data and passes it to the executing engine, which
 * it resolves from MailMonkeyScheduler's static component context. Any exception is logged and not
 * rethrown.
 */
using System;
using System.Threading.Tasks;
using talriVel.MailMonkey.Infrastructure.Shared;
using Autofac;
using Quartz;

namespace talriVel.MailMonkey.Core.SchedulerImpl
{
    class QuartzJob : IJob
    {
        #region Constructor
        public QuartzJob()
        {
        }
        #endregion

        #region Public methods
        public async Task Execute(IJobExecutionContext context)
        {
            IComponentContext _componentContext = MailMonkeyScheduler._componentContext;
            ILoggingService _loggingService = _componentContext.Resolve<ILoggingService>();

            try
            {
                _loggingService.Log(LogSeverity.Information, $"Job gestartet.");

                IExecutingEngine _executingEngine = _componentContext.Resolve<IExecutingEngine>();
                // "Id" holds the Guid string written by Reload; Guid.Parse throws on any other
                // format, and the catch below logs it.
                Guid orderId = Guid.Parse(context.JobDetail.JobDataMap.GetString("Id"));

                _executingEngine.ExecuteOrder(orderId);
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Error, $"Exception while executing MailMonkey Scheduled Job: {ex}");
            }
        }
        #endregion
    }
}
