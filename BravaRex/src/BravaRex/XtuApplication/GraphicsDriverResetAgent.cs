/*
 * Puts the graphics overclocking controls back to their default values whenever the graphics
 * driver service signals a reset, then raises GraphicsControlsReset. The constructor subscribes
 * OnGraphicsDriverReset to the service's Reset event. The handler discards pending tuning changes,
 * proposes defaults for the listed controls and activates them only if the proposal succeeds
 * without needing a reboot. Any exception is logged and swallowed, and then listeners are not
 * notified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.XtuApplication
{
    public class GraphicsDriverResetAgent : IGraphicsDriverResetAgent
    {
        /// <summary>
        /// Raised after every reset attempt that does not throw, even when the proposal or the
        /// activation failed.
        /// </summary>
        public event EventHandler GraphicsControlsReset = delegate { };

        private readonly IGraphicsDriverService graphicsDriverService;
        private readonly ITuning performanceTuning;

        public GraphicsDriverResetAgent(IGraphicsDriverService graphicsDriverService, ITuning performanceTuning)
        {
            Contract.Assert(graphicsDriverService != null, "graphicsDriverService must not be null");
            Contract.Assert(performanceTuning != null, "performanceTuning must not be null");

            if (graphicsDriverService == null)
            {
                throw new ArgumentNullException("graphicsDriverService");
            }

            this.performanceTuning = performanceTuning;
            this.graphicsDriverService = graphicsDriverService;
            // From here on, each Reset of the driver service runs OnGraphicsDriverReset on this
            // instance.
            this.graphicsDriverService.Reset += OnGraphicsDriverReset;
        }

        private void TriggerGraphicsResetEvent()
        {
            if (this.GraphicsControlsReset != null)
            {
                this.GraphicsControlsReset(this, new EventArgs());
            }
        }

        private void OnGraphicsDriverReset(object sender, EventArgs args)
        {
            Log.LogImportant("Graphics driver reset signaled - resetting graphics OC controls");
            try
            {
                IList<TuningProposalResult> proposalResults;
                // Pending changes are dropped first so that the proposal below carries only the
                // graphics defaults.
                this.performanceTuning.DiscardChanges(SdkClientToken.Default, out proposalResults);
                // Keeps only the available controls whose id is in GraphicsControlsToReset, that
                // are settable and that need no reboot, and proposes each one's Default value;
                // listed ids absent from AvailableControls are skipped.
                var proposals =
                    this.performanceTuning.AvailableControls
                    .Where(c => GraphicsControlsToReset.Any(
                        id => c.ControlId == id) && c.Settable && !c.RebootRequired)
                    .Select(sc => new TuningProposal() { ControlId = sc.ControlId, ProposedValue = sc.Default }).ToList();
                Log.LogImportant("Resetting graphics OC controls");
                bool rebootRequired;
                var proposalResult = this.performanceTuning.ProposeChange(
                    proposals, SdkClientToken.Default, out proposalResults, out rebootRequired, false);
                // A change that would need a reboot is not activated; it only reaches the error
                // log below.
                if (proposalResult && !rebootRequired)
                {
                    var activateResult = this.performanceTuning.ActivateChanges(
                        false, XtuHardwareConstants.XtuTuningDelay, SdkClientToken.Default);
                    if (!activateResult)
                    {
                        Log.LogError("Activation of graphics OC control reset proposal failed.");
                        // Drops the proposal that failed to activate so it does not stay pending.
                        this.performanceTuning.DiscardChanges(SdkClientToken.Default, out proposalResults);
                    }
                }
                else
                {
                    Log.LogError("Proposal to reset graphics OC controls failed or requires a reboot");
                }
                TriggerGraphicsResetEvent();
            }
            catch (Exception e)
            {
                Log.LogError("Exception caught while attempting to reset the graphics OC controls");
                Log.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Used only as a set in an Any membership test, so the order of the ids has no effect.
        /// </summary>
        private static readonly uint[] GraphicsControlsToReset =
        {
            58u,
            55u,
            54u,
            56u,
            59u,
            60u,
            82u,
            83u,
            81u,
            101u,
            98u,
            100u,
            99u
        };
    }
}
