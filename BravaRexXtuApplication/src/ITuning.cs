/*
 * Declares a proposal-based tuning contract: callers propose values for controls identified by
 * uint ids, get per-control results back, and then activate or discard the pending changes.
 * TuningProposal pairs a control id with a requested value, and TuningProposalResult adds flags
 * for whether the control is enabled and whether a reboot is required. The reset and
 * proposal-change events carry an SdkClientToken that identifies a client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Helper Struct for Proposing Tuning Changes
    /// </summary>
    [SuppressMessage(
            "Microsoft.Performance",
            "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
            Justification = "Structs are currently not compared")]
    public struct TuningProposal
    {
        public uint ControlId;
        public decimal ProposedValue;
    }
    [SuppressMessage(
            "Microsoft.Performance",
            "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
            Justification = "Structs are currently not compared")]
    public struct TuningProposalResult
    {
        public uint ControlId;
        public decimal ProposedValue;
        public bool Enabled;
        public bool RebootRequired;
    }

    public interface ITuning
    {
        event Action<SdkClientToken> XtuTuningControlReset;
        event Action RefreshActiveValues;
        event Action<IEnumerable<TuningProposalResult>, SdkClientToken> OnTuningProposalChanged;

        IEnumerable<ProposableTuningControl> AvailableControls {get;}
        List<uint> RestoreExcludeControlList { get; }
        List<uint> RestoreControlList { get; }
        bool DoRestoreAtSuspend { get; }
        /// <summary>
        /// Unlike the read-only DoRestoreAtSuspend, these two boot restore flags have setters on
        /// the interface.
        /// </summary>
        bool DoRestoreUserValuesAtBoot { get; set; }
        bool DoRestoreISOAtBoot { get; set; }
        TuningResult ActivateChanges(bool forceReboot, int tuningDelay, SdkClientToken clientToken);
        decimal GetTuningControlByID(uint controlID);
        int GetProcessorFamily();
        /// <summary>
        /// changeList is an out parameter, so an implementation must assign it even when nothing is
        /// pending.
        /// </summary>
        void DiscardChanges(SdkClientToken clientToken, out IList<TuningProposalResult> changeList);
        /// <summary>
        /// proposalDelta and requiresReboot are out parameters, so every implementation must assign
        /// both on every return path, including failing ones; isProfile defaults to false.
        /// </summary>
        TuningResult ProposeChange(IList<TuningProposal> proposal, SdkClientToken clientToken, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot, bool isProfile = false);
        bool DownloadLatestManifest(int checkEveryNDays = 0);
        List<TuningProposal> GetSpeedOptimizerValues();
        List<TuningProposal> GetAiOptimizerBaseValues();
        List<TuningProposal> GetSpeedOptimizerValues(IsoType isoType);
        /// <summary>
        /// isoType is passed as an int here, whereas GetSpeedOptimizerValues takes the IsoType
        /// enum.
        /// </summary>
        int PerformSpeedOptimization(bool optimizedCheckOnly, int isoType, SdkClientToken clientToken);
        int TurnOffSpeedOptimization(bool restorePreviousSettings, SdkClientToken clientToken);
        UInt32 GetMailBoxActiveValue(UInt32 id);
        decimal GetCoreVoltageValue();
        TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio, SdkClientToken clientToken, bool forceAcRatios = false);
        TuningResult RestoreRatiosAfterCharacterization(SdkClientToken clientToken);
        void Reboot();
        void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> restoreExcludeControlList);
        /// <summary>
        /// This overload adds restoreControlList to the exclude list that the shorter overload
        /// accepts.
        /// </summary>
        void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> restoreExcludeControlList, List<uint> restoreControlList);
        void RefreshActiveValuesFromHardwareAccess();
    }
}
