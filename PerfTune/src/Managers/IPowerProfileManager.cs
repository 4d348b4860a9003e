/*
 * Declares the contract for AC/DC power switching. It has events for power state and switching
 * mode changes, and flags for whether switching is possible, set up and enabled. It also has calls
 * to enable the mode, begin AC or DC tuning, cancel tuning or complete setup.
 */
using System;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Managers
{
    public interface IPowerProfileManager
    {
        event Action OnPowerStateChanged;
        event Action OnAcDcSwitchingModeChanged;

        bool IsPowerSwitchingPossible
        { get; set; }

        PowerState CurrentPowerState
        { get; set; }

        bool IsAcDcSwitchingModeEnabled
        { get; set; }

        bool IsPowerSwitchingSetup 
        { get; } 

        bool EnableAcDcSwitchingMode(bool isEnabled);

        bool BeginACTuning();

        bool BeginDCTuning();

        void CancelPowerTuning();

        bool CompletePowerTuningSetup();
    }
}
