using System.Threading;
using BravaRex.Common;
using PerfTuneCommon;
using PerfTuneCommon.Interfaces;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// View model for startup window. Determines if the perftuneservice is
    /// ready. If it is not, it instructs the view to show the error dialog.
    /// Otherwise it instructs the view to show the apply errors window, the
    /// watchdog error window or the primary window which hosts the rest of
    /// the app's UI.
    /// </summary>
    public class StartupWindowViewModel
    {
        /// <summary>
        /// Describes the status of the startup window
        /// </summary>
        public enum StartupStatus
        {
            None,
            Starting,
            PrimaryWindow,
            ErrorWindow,
            WatchdogErrorWindow,
            ApplyErrorsWindow,
        }

        public StartupWindowViewModel()
        {
            this.Status = StartupStatus.None;
        }

        public StartupStatus Status { get; set; }

        /// <summary>
        /// Starts the startup process
        /// </summary>
        public void BeginStartup()
        {
            // Status stays Starting for the whole call, so callers polling it only see a window
            // choice once the checks below finish.
            this.Status = StartupStatus.Starting;

            bool startupSucceeded = false;
            IPerfTuneService _perfTuneService = BravaRex.Common.IoC.Resolve<IPerfTuneService>();

            if (AppManager.DirectConnect)
            {
                startupSucceeded = true;
                // Direct connection skips starting the service, so it counts as a successful
                // startup without a status check.
                Thread.Sleep(3);
            }
            else
            {
                // start the perfTuneService
                int tries = 0;
                _perfTuneService.Start();
                // Polls once a second; after 30 tries (about 30 seconds) it gives up even if the
                // service is still initializing.
                while (_perfTuneService.Status == ServiceStatus.Initializing)
                {
                    tries++;
                    Thread.Sleep(1000);

                    // wait at most 30 seconds
                    if (tries >= 30)
                    {
                        // stop waiting for the service
                        break;
                    }
                }

                ServiceStatus tempStatus = _perfTuneService.Status;

                // Only Ready counts as success; a service still Initializing after the wait, or in
                // any other state, leads to the error window.
                if (_perfTuneService.Status == ServiceStatus.Ready)
                {
                    // start up successfully, continue starting other
                    // components
                    startupSucceeded = true;
                }
            }

            if (startupSucceeded)
            {
                PerfTuneCommon.Interfaces.IPerfTuneModel perfTuneModel = BravaRex.Common.IoC.Resolve<PerfTuneCommon.Interfaces.IPerfTuneModel>();

                // A null list is treated the same as an empty one. ApplyErrorsWindow is set here
                // and is kept below unless a watchdog error sets
                // WatchdogErrorWindow.
                if (perfTuneModel.InvalidApplyIds != null && perfTuneModel.InvalidApplyIds.Count > 0)
                {
                    // there are apply settings that have invalid platform configs
                    this.Status = StartupStatus.ApplyErrorsWindow;
                }

                // Runs after the model check and before the watchdog check, and only when startup
                // succeeded.
                AppManager.SetupIoc();

                if (_perfTuneService.WatchdogError)
                {
                    HandleWatchdogError();
                    // A watchdog error takes priority over the primary window.
                    this.Status = StartupStatus.WatchdogErrorWindow;
                }
                else if (this.Status != StartupStatus.ApplyErrorsWindow)
                {
                    this.Status = StartupStatus.PrimaryWindow;
                }
            }
            else
            {
                this.Status = StartupStatus.ErrorWindow;
            }
        }

        private void HandleWatchdogError()
        {
        }
    }
}
