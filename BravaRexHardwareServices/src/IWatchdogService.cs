using System;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Service responsible for interfacing with the EC Watchdog.
    /// Assume any EC call can will throw an Exception if it timesout
    /// or the underlying hardware service cannot be created.
    /// </summary>
    public interface IWatchdogService
    {
        bool IsEnabled { get; }
        bool IsRunning { get; }
        bool IsPostSupportEnabled { get; }
        bool Failed { get; }
        /// <summary>
        /// Timeouts given to Start and StartAtBoot are expected to lie between MinimumTimeoutPeriod
        /// and MaximumTimeoutPeriod in steps of TimeoutResolution.
        /// </summary>
        TimeSpan CurrentCountdownTime { get; }
        TimeSpan MaximumTimeoutPeriod { get; }
        TimeSpan MinimumTimeoutPeriod { get; }
        TimeSpan TimeoutResolution { get; }

        /// <summary>
        /// Disable the Watchdog timer.
        /// </summary>
        void Clear();

        /// <summary>
        /// Restart the countdown if the watchdog is enabled.
        /// Should be called before enabling the Watchdog and periodically to continue running.
        /// </summary>
        void Ping();

        /// <summary>
        /// Enable Watchdog with given timeout.
        /// </summary>
        void Start(TimeSpan timeout);

        /// <summary>
        /// Enable Watchdog with given timeout at boot.
        /// </summary>
        void StartAtBoot(TimeSpan timeout);

        /// <summary>
        /// Disable Watchdog
        /// </summary>
        void Stop();
    }
}
