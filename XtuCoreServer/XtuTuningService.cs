/*
 * Forwards remote tuning requests to the engine's ITuning and IXmpDataAccess, translating between
 * the wire types (XtuTuningControl, XtuTuningProposal, XtuTuningProposalResult) and the engine's
 * own. A single instance serves every client, so every call that proposes, applies, discards or
 * sets ratios passes the same client token. Each method only maps and forwards; the engine keeps
 * all pending and active values.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.XtuApplication;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// The tuning endpoint over the engine's ITuning. Its clients' requests carry one client token
    /// of their own, apart from the engine's own changes (SdkClientToken.Default).
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    internal class XtuTuningService : IXtuTuning
    {
        private readonly ITuning tuning;
        private readonly IXmpDataAccess xmp;
        /// <summary>
        /// Created once per service object, and InstanceContextMode.Single makes that one token for
        /// every client of this endpoint.
        /// </summary>
        private readonly SdkClientToken clientToken = new SdkClientToken();

        public XtuTuningService(ITuning tuning, IXmpDataAccess xmp)
        {
            this.tuning = tuning;
            this.xmp = xmp;
        }

        public bool Connect()
        {
            return true;
        }

        public List<uint> GetControlIds()
        {
            return tuning.AvailableControls.Select(c => c.ControlId).ToList();
        }

        public XtuTuningControl GetControl(uint id)
        {
            // Single throws when no control has this id, or when more than one does, and the
            // exception leaves the call.
            ProposableTuningControl control = tuning.AvailableControls.Single(c => c.ControlId == id);
            // SupportedValues stays null when the control lists none; ReadOnly is the inverse of
            // Settable.
            return new XtuTuningControl
            {
                Id = control.ControlId,
                ActiveValue = control.Active,
                DefaultValue = control.Default,
                ProposedValue = control.Proposed,
                BootValue = control.AtBoot,
                SupportedValues = control.SupportedValues?.ToList(),
                RequiresReboot = control.RebootRequired,
                ReadOnly = !control.Settable,
                Enabled = control.Enabled,
                IsFavoredCore = control.IsFavoredCore
            };
        }

        /// <summary>
        /// The valid rest of a proposal with a refused value is still proposed; the delta is null
        /// when nothing valid was left.
        /// </summary>
        public TuningResult ProposeChange(List<XtuTuningProposal> proposals, out List<XtuTuningProposalResult> proposalDelta, out bool requiresReboot, bool isProfile)
        {
            // Wire proposals are mapped field by field to TuningProposal, and the engine fills in
            // both the delta and requiresReboot.
            TuningResult result = tuning.ProposeChange(proposals.Select(p => new TuningProposal { ControlId = p.Id, ProposedValue = p.Value }).ToList(),
                clientToken, out IList<TuningProposalResult> delta, out requiresReboot, isProfile);
            // Results passes a null delta through as null.
            proposalDelta = Results(delta);
            return result;
        }

        public TuningResult ApplyChanges(bool forceRestart)
        {
            // Activation always passes XtuHardwareConstants.XtuTuningDelay; the caller chooses
            // only forceRestart.
            return tuning.ActivateChanges(forceRestart, XtuHardwareConstants.XtuTuningDelay, clientToken);
        }

        public void DiscardChanges(out List<XtuTuningProposalResult> changeList)
        {
            tuning.DiscardChanges(clientToken, out IList<TuningProposalResult> changes);
            changeList = Results(changes);
        }

        /// <summary>
        /// The values of the memory modules' first and second XMP profiles.
        /// </summary>
        public List<List<XtuTuningProposal>> GetXmpProfiles()
        {
            // Index 0 holds profile 1 and index 1 holds profile 2; each value is sent as its
            // FormattedValue.
            return new[] { xmp.Profile1Values, xmp.Profile2Values }
                .Select(p => p.Select(v => new XtuTuningProposal { Id = v.ControlId, Value = v.FormattedValue }).ToList())
                .ToList();
        }

        /// <summary>
        /// The engine has no drive access (nothing registers IAtaAccess), so no drive has controls.
        /// </summary>
        public List<CoreDrive> GetDrives()
        {
            return new List<CoreDrive>();
        }

        public void Restart()
        {
            // The reboot goes through the engine without the client token, unlike the value
            // changes.
            tuning.Reboot();
        }

        public decimal GetCoreVoltageValue()
        {
            return tuning.GetCoreVoltageValue();
        }

        public TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio)
        {
            return tuning.SetRatiosBeforeCharacterization(ratio, isFirstRatio, clientToken);
        }

        public TuningResult RestoreRatiosAfterCharacterization()
        {
            return tuning.RestoreRatiosAfterCharacterization(clientToken);
        }

        public bool GetDoRestoreUserValuesAtBoot()
        {
            // Reads and writes go straight to the engine property, so every client sees the same
            // setting.
            return tuning.DoRestoreUserValuesAtBoot;
        }

        public void SetDoRestoreUserValuesAtBoot(bool restore)
        {
            tuning.DoRestoreUserValuesAtBoot = restore;
        }

        public void RefreshActiveValuesFromHardwareAccess()
        {
            tuning.RefreshActiveValuesFromHardwareAccess();
        }

        public List<XtuTuningProposal> GetSpeedOptimizerValues(int isoType)
        {
            // The int from the wire is cast to IsoType here, while PerformSpeedOptimization below
            // passes its int on unchanged.
            return tuning.GetSpeedOptimizerValues((IsoType)isoType).Select(p => new XtuTuningProposal { Id = p.ControlId, Value = p.ProposedValue }).ToList();
        }

        public int PerformSpeedOptimization(bool optimizedCheckOnly, int isoType)
        {
            return tuning.PerformSpeedOptimization(optimizedCheckOnly, isoType, clientToken);
        }

        public int TurnOffSpeedOptimization(bool restorePreviousSettings)
        {
            return tuning.TurnOffSpeedOptimization(restorePreviousSettings, clientToken);
        }

        private static List<XtuTuningProposalResult> Results(IEnumerable<TuningProposalResult> results)
        {
            // Null in, null out; each result keeps its id, proposed value, Enabled and
            // RebootRequired.
            return results?.Select(r => new XtuTuningProposalResult { Id = r.ControlId, Value = r.ProposedValue, Enabled = r.Enabled, RebootRequired = r.RebootRequired }).ToList();
        }
    }
}
