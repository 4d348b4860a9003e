using BravaRex.Common;

namespace PerfTune.Managers
{
    /// <summary>
    /// Deals with handling of restarts if necessary
    /// </summary>
    public class RestartManager : IRestartManager
    {
        /// <summary>
        /// Key passed to TaskScheduler; the relaunch scheduled and removed by this class are both
        /// found under it, so changing it leaves an older scheduled relaunch behind.
        /// </summary>
        private const string PerfTuneTaskKey = "PTUI";

        private TaskScheduler scheduler;

        /// <summary>
        /// Set only by StartOnReboot and never cleared here, so once set, CleanupRebootIfNecessary
        /// keeps the scheduled relaunch for the rest of this instance's life.
        /// </summary>
        private bool isApplyRestartRequired = false;

        public RestartManager()
        {
            this.scheduler = new TaskScheduler(PerfTuneTaskKey);
        }

        /// <summary>
        /// Start PerfTune on os reboot, optionally
        /// an apply was just performed that will require
        /// a reboot to be fuly applied, so don't allow 
        /// this restart to occur without user consent
        /// </summary>
        /// <param name="isRetartRequiredApply">
        /// True if the last apply will need a reboot to be fully applied
        /// </param>
        public void StartOnReboot(bool isRetartRequiredApply)
        {
            if(isRetartRequiredApply)
            {
                // This restart will be processed in the main loop and a prompt shown to the 
                // user asking if the process should be restarted
                isApplyRestartRequired = true;
            }
            // Scheduled whether or not the apply needs a reboot; the flag only decides whether
            // CleanupRebootIfNecessary may remove it later.
            scheduler.PrepareAppForRestartOnOsLoad();
        }

        public void CleanupReboot()
        {
            scheduler.EndAppRestartOnOsLoad();
        }

        public void CleanupRebootIfNecessary()
        {
            // Late in the session, this should be cleaned up if an apply that would need a restart
            // was not performed. If a reboot was about to happen when an app starts,
            // something is very wrong, remove the restart just in case as we don't
            // know what the user is expecting to happen in that case
            if (!isApplyRestartRequired)
            {
                // Skipped when a reboot-requiring apply was recorded, so that relaunch survives
                // until CleanupReboot is called.
                scheduler.EndAppRestartOnOsLoad();
            }
        }
    }
}
