/*
 * The contract for the manual tuning workflow: callers propose control values, compare the
 * proposed profile with the active one, and then apply or discard the changes. Per-category step
 * sizes, availability flags and events let the UI track changes. ApplyValid, RebootRequired and
 * ForceRebootAllowed report whether ApplyChanges can proceed and how.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Interfaces
{
    public interface IManualTuningManager
    {
        bool ApplyChanges(bool isRestartRequired, bool forceRestart);
        bool ApplyValid { get; }
        bool BclkControlAvailable { get; }
        /// <summary>
        /// Each step-size category pairs a settable current step with a list of valid steps.
        /// UserChangedStepSize is settable as well, and OnStepValueChanged is the related event.
        /// </summary>
        List<decimal> BclkPossibleValidStepSize { get; }
        decimal BclkStepSize { get; set; }
        bool CurrentControlsAvailable { get; }
        List<decimal> CurrentPossibleValidStepSize { get; }
        decimal CurrentStepSize { get; set; }
        void DisableVFCurveControls();
        void DiscardChanges();
        List<Drive> Drives { get; }
        bool EnableBootPersistence { get; set; }
        void EnableVFCurveControls();
        bool ForceRebootAllowed { get; }
        XtuTuningChangeList GetActiveProfile();
        List<TuningControl> GetAllControls();
        List<TuningControl> GetControls();
        int GetProposedChangesCount();
        XtuTuningChangeList GetProposedProfile();
        List<TuningControl> GetRealTimeMemoryControls();
        TuningControl GetTuningControlForControlId(uint controlid);
        bool HasCoreRatioChanged();
        bool HasUvpVoltageModeChanged(bool isAdaptive = false);
        bool IsCustomMemoryProposed { get; }
        bool IsDefaultProfileActive(bool ignoreCoreRatios = false);
        bool LoadDefaultProfile();
        event EventHandler OnStepValueChanged;
        event EventHandler OnTuningStateChanged;
        event Action OnTuningModeChanged;
        PerfTune.Managers.ManualTuningMode TuningMode { get; }
        bool PowerControlsAvailable { get; }
        List<decimal> PowerPossibleValidStepSize { get; }
        decimal PowerStepSize { get; set; }
        /// <summary>
        /// Both propose methods default operationOverride to TuningOperation.ControlChanges, so
        /// callers pass it only when another operation applies.
        /// </summary>
        bool ProposeChange(TuningControl control, TuningValue newValue, TuningOperation operationOverride = TuningOperation.ControlChanges);
        bool ProposeChanges(XtuTuningChangeList changes, TuningOperation operationOverride = TuningOperation.ControlChanges);
        /// <summary>
        /// Unlike ProposeChanges, this returns a TuningResult rather than a bool.
        /// </summary>
        TuningResult ProposeProfile(XtuTuningChangeList profile);
        bool RebootRequired { get; }
        void RefreshActiveValues();
        TuningResult RestoreRatiosAfterCharacterization();
        /// <summary>
        /// Named as a pair with RestoreRatiosAfterCharacterization. Both return a TuningResult, and
        /// only this one takes a ratio and an isFirstRatio flag.
        /// </summary>
        TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio);
        bool TimeControlsAvailable { get; }
        decimal TimeDurationStepSize { get; set; }
        List<decimal> TimePossibleValidStepSize { get; }
        Thread UIThread { get; }
        bool UserChangedStepSize { get; set; }
        bool VoltageControlsAvailable { get; }
        List<decimal> VoltagePossibleValidStepSize { get; }
        decimal VoltageStepSize { get; set; }
    }
}
