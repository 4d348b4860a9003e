namespace BctCore.Models
{
    using BravaRex.Common;

    /// <summary>
    /// Provide services for scheduling the application with the windows task scheduler. Intended as a basic alternative to the RunOnce key that must be updated in various places according to various set of circumstances (InstallShield, BCT)
    /// </summary>
    public class BctRestartManager : IRestartManager
    {
        /// <summary>
        /// The task key under which the restart task is registered; changing it would leave an
        /// existing task in place.
        /// </summary>
        private const string PerfTuneTaskKey = "PTBCT";
        
        private bool applyRestartRequired;
        private TaskScheduler scheduler;

        /// <summary>
        /// Initializes a new instance of the <see cref="BctRestartManager"/> class.
        /// </summary>
        public BctRestartManager()
        {
            this.scheduler = new BravaRex.Common.TaskScheduler(PerfTuneTaskKey);
        }

        /// <summary>
        /// Prepares an app to relaunch when the OS next loads.
        /// In the case that the app should never start again, ensure EndAppRestartOnOsLoad() is called
        /// </summary>
        /// <param name="restartRequiredApply">A value indicating whether a reboot of the system is required when restarting</param>
        public void StartOnReboot(bool restartRequiredApply)
        {
            // Once set, the flag is never cleared, so a later call with false keeps the restart
            // task alive.
            if (restartRequiredApply == true)
            {
                this.applyRestartRequired = true;
            }

            this.scheduler.PrepareAppForRestartOnOsLoad();
        }

        /// <summary>
        /// Cleans up a scheduled reboot (the task on the scheduler)
        /// </summary>
        public void CleanupReboot()
        {
            this.scheduler.EndAppRestartOnOsLoad();
        }

        /// <summary>
        /// Conditionally cleans up a scheduled reboot, based on the system state.
        /// </summary>
        public void CleanupRebootIfNecessary()
        {
            // The task is removed only when no call has asked for a reboot on restart.
            if (this.applyRestartRequired == false)
            {
                this.scheduler.EndAppRestartOnOsLoad();
            }
        }
    }
}
