using System.Collections.Generic;
using System.ServiceModel;

namespace BravaRex.Common
{
    /// <summary>
    /// The server's tuning endpoint (net.pipe://localhost/ExtremeTuningUtility/Tuning). Changes
    /// are proposed first, then applied or discarded.
    /// </summary>
    [ServiceContract]
    public interface IXtuTuning
    {
        [OperationContract]
        bool Connect();

        [OperationContract]
        List<uint> GetControlIds();

        [OperationContract]
        XtuTuningControl GetControl(uint id);

        /// <summary>
        /// proposalDelta lists the controls the proposal changed; requiresReboot is set when one
        /// of them takes effect only after a restart. The result names the error of each refused
        /// value; isProfile marks the values of a saved profile.
        /// </summary>
        [OperationContract]
        TuningResult ProposeChange(List<XtuTuningProposal> proposals, out List<XtuTuningProposalResult> proposalDelta, out bool requiresReboot, bool isProfile);

        [OperationContract]
        TuningResult ApplyChanges(bool forceRestart);

        /// <summary>
        /// changeList reports the controls whose proposals were dropped.
        /// </summary>
        [OperationContract]
        void DiscardChanges(out List<XtuTuningProposalResult> changeList);

        /// <summary>
        /// One list of control proposals per XMP memory profile.
        /// </summary>
        [OperationContract]
        List<List<XtuTuningProposal>> GetXmpProfiles();

        [OperationContract]
        List<CoreDrive> GetDrives();

        [OperationContract]
        void Restart();

        [OperationContract]
        decimal GetCoreVoltageValue();

        [OperationContract]
        TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio);

        [OperationContract]
        TuningResult RestoreRatiosAfterCharacterization();

        [OperationContract]
        bool GetDoRestoreUserValuesAtBoot();

        [OperationContract]
        void SetDoRestoreUserValuesAtBoot(bool restore);

        [OperationContract]
        void RefreshActiveValuesFromHardwareAccess();

        /// <summary>
        /// The values the speed optimizer of that IsoType would propose; empty when it has none.
        /// </summary>
        [OperationContract]
        List<XtuTuningProposal> GetSpeedOptimizerValues(int isoType);

        /// <summary>
        /// Turns the speed optimizer of that IsoType on, or only reads whether one is on; a
        /// SPEED_OPTIMIZER_RESULT.
        /// </summary>
        [OperationContract]
        int PerformSpeedOptimization(bool optimizedCheckOnly, int isoType);

        /// <summary>
        /// Turns the speed optimizer off, first proposing the values from before it when asked; a
        /// SPEED_OPTIMIZER_RESULT.
        /// </summary>
        [OperationContract]
        int TurnOffSpeedOptimization(bool restorePreviousSettings);
    }
}
