/*
 * Declares watchdog timer control: presence and state flags, plus arming now, arming at next boot,
 * and disarming.
 */
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;

namespace BravaRex.HardwareAccess
{
    public interface IWatchdogAccess
    {
        bool WatchdogPresent { get; }
        bool Running { get; }
        bool Failed { get; }
        void StartWatchdogTimer();
        void StartWatchdogTimerDuringNextBoot();
        void DisArmWatchdogTimer();
    }
}
