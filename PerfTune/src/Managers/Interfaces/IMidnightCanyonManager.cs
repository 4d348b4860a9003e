/*
 * Pairs processes with profiles, one for AC power and one for battery, and lets callers add,
 * update, enable or remove each pair. Start and Stop control the manager, and hotkey pairing has
 * its own start and stop. Events signal changes to the lists, the active process, battery state
 * and support.
 */
using System;
using System.Collections.Generic;
using Intel.Overclocking.SDK.Profile;

namespace PerfTune.Managers.Interfaces
{
    public interface IMidnightCanyonManager
    {
        /// <summary>
        /// Add and update take the process name plus the AC and battery profile names. Add, update,
        /// enable and remove all report success as a bool.
        /// </summary>
        bool AddProcessProfile(string processName, string acProfileName, string batteryProfileName);
        bool BatteryMonitorOpt { get; set; }
        bool BatteryOptionAvailable { get; }
        bool BatteryCritical { get; }
        bool CheckHotkeyProfilePairLegalWarning();
        bool DoesProcessExist(string processName);
        bool EnableProcessProfile(string processName, bool enable);
        string GetProcessName(string appName);
        IList<ProcessProfilePair> GetProcessProfileList();
        bool HavePairsBeenRemoved();
        bool IsHotkeyPairingRunning { get; }
        bool MidnightCanyonAvailable { get; set; }
        bool MidnightCanyonRunning { get; }
        event UpdateActiveProcess OnActiveProcessChanged;
        event Action OnAppProfilePairingRunningChanged;
        event Action OnBatteryMonitorOpt;
        event Action OnHotkeyPairingListChanged;
        event Action OnMidnightCanyonSupportChanged;
        event Action OnPowerOnline;
        event Action OnProcessProfileListChanged;
        event Action OnProfileListChanged;
        /// <summary>
        /// PercentageValue is a settable string rather than a number.
        /// </summary>
        string PercentageValue { get; set; }
        IDictionary<string, string> ProfileList { get; }
        IEnumerable<string> RefreshApplicationList();
        bool RemoveProcessProfile(string processName);
        void Start();
        void StartHotkeyPairing();
        void Stop(bool manualTrigger = false);
        void StopHotkeyPairing();
        bool UpdateProfilePaired(string processName, string newAcProfileName, string newBatteryProfileName);
    }
}
