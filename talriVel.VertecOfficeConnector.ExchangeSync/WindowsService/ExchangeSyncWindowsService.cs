using System;
using System.ServiceProcess;
using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using talriVel.VertecOfficeConnector.ExchangeSync.Sync;

namespace talriVel.VertecOfficeConnector.ExchangeSync.WindowsService
{
    internal partial class ExchangeSyncWindowsService : InstallableServiceBase
    {
        private LoggingService _loggingService;
        private ConfigManager _configManager;
        private System.Timers.Timer _timer;
        private bool _stopped;

        public ExchangeSyncWindowsService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An exception from LoadConfig propagates out of OnStart, so the service fails to start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _loggingService = new LoggingService();
            _loggingService.Log(LogSeverity.Information, "talriVel VertecOfficeConnector Exchange-Sync service started.");
            _configManager = new ConfigManager();
            var config = _configManager.LoadConfig();
            _loggingService.Log(LogSeverity.Information, "Configuration loaded successfully.");

            // set up a timer that triggers every 'SyncEveryMins' minutes
            InitializeTimer(config);
        }

        /// <summary>
        /// Converts minutes to milliseconds, e.g. 15 gives 900000. Below 5, including unset, no
        /// timer is created and no sync ever runs. The first sync starts at once on its own thread,
        /// and the interval is read only here, so a changed SyncEveryMins needs a restart.
        /// </summary>
        private void InitializeTimer(Dtos.Configuration config)
        {
            if (config.SyncEveryMins >= 5)
            {
                _timer = new System.Timers.Timer(1000 * 60 * config.SyncEveryMins);
                _stopped = false;
                // Without auto-reset the timer fires once per Start. Each next run is therefore
                // scheduled only after the previous one finishes, and runs never overlap.
                _timer.AutoReset = false;
                _timer.Elapsed += _timer2_Elapsed;
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.TimerIsCalled));
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
            }
            else
            {
                _loggingService.Log(LogSeverity.Warning, "Timer not started because configuration parameter 'SyncEveryMins' not set or smaller than 5 Minutes.");
            }
        }

        private void _timer2_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            TimerIsCalled();
        }

        /// <summary>
        /// Refreshes and reloads the configuration on every run, so settings other than the
        /// interval apply without a restart. Errors are logged, and the finally block restarts the
        /// timer so a failed sync does not end the schedule, unless the service was stopped meanwhile.
        /// </summary>
        private void TimerIsCalled()
        {
            try
            {
                _loggingService.Log(LogSeverity.Debug, "Sync Timer fired.");
                _configManager.FetchVertecSyncConfig();
                var config = _configManager.LoadConfig();

                var syncManager = SyncManagerFactory.GetSyncManager(_loggingService, config);
                syncManager.Sync(false);
                _loggingService.Log(LogSeverity.Debug, "Sync Timer finished.");
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Error, "Unknown error in ExchangeSyncWindowsService.TimerIsCalled.", ex);
            }
            finally
            {
                lock (_timer)
                {
                    if (!_stopped)
                        _timer.Start();
                }
            }
        }

        /// <summary>
        /// Disposing the timer stops further Elapsed events. A sync already in progress is not
        /// waited for; it does not start the timer again when it ends.
        /// </summary>
        protected override void OnStop()
        {
            if (_timer != null)
            {
                lock (_timer)
                {
                    _stopped = true;
                    _timer.Dispose();
                }
            }

            _loggingService.Log(LogSeverity.Information, "talriVel VertecOfficeConnector Exchange-Sync service stopped.");
        }
    }
}
