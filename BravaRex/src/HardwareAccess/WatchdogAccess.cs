using System;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The tuning watchdog over the hardware services' IWatchdogService: present when the
    /// watchdog is enabled (never with the Null watchdog that stands in when no driver opens).
    /// The timer is armed for Timeout, kept within what the watchdog allows. A watchdog error is
    /// logged, not thrown, so that tuning goes on without it.
    /// </summary>
    public class WatchdogAccess : IWatchdogAccess
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

        private readonly IWatchdogService watchdog;

        public WatchdogAccess(IWatchdogService watchdog)
        {
            this.watchdog = watchdog;
        }

        public bool WatchdogPresent => Query(() => watchdog.IsEnabled);

        public bool Running => Query(() => watchdog.IsRunning);

        public bool Failed => Query(() => watchdog.Failed);

        public void StartWatchdogTimer()
        {
            Command(() => watchdog.Start(ClampedTimeout()));
        }

        public void StartWatchdogTimerDuringNextBoot()
        {
            Command(() => watchdog.StartAtBoot(ClampedTimeout()));
        }

        public void DisArmWatchdogTimer()
        {
            Command(() => watchdog.Stop());
        }

        private TimeSpan ClampedTimeout()
        {
            TimeSpan timeout = Timeout < watchdog.MinimumTimeoutPeriod ? watchdog.MinimumTimeoutPeriod : Timeout;
            return watchdog.MaximumTimeoutPeriod > TimeSpan.Zero && timeout > watchdog.MaximumTimeoutPeriod ? watchdog.MaximumTimeoutPeriod : timeout;
        }

        private void Command(Action command)
        {
            if (WatchdogPresent)
            {
                try
                {
                    command();
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Watchdog command failed");
                }
            }
        }

        private static bool Query(Func<bool> query)
        {
            try
            {
                return query();
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Watchdog query failed");
                return false;
            }
        }
    }
}
