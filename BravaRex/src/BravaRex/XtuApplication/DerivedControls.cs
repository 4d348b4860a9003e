/*
 * Computes read-only derived tuning controls, each the product of two source controls found by id,
 * taken separately for the Proposed, Active, Default and AtBoot values. UpdateDerivedControls runs
 * every generator in list order, drops the null results, and returns only those generated controls
 * that differ from the previously cached set. It then replaces the cache that AvailableControls
 * exposes. The generators are static and keep no state, so the cached list is the only state
 * carried between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;

namespace BravaRex.XtuApplication
{
    public class DerivedControls : IDerivedControls
    {
        /// <summary>
        /// Cache of the last generated set; it starts empty, so the first update reports every
        /// generated control as changed.
        /// </summary>
        private List<ProposableTuningControl> derivedControls = new List<ProposableTuningControl>();

        /// <summary>
        /// Each generator returns null when its inputs are absent; this list's order fixes the
        /// order of the generated and returned controls.
        /// </summary>
        private List<Func<IEnumerable<ProposableTuningControl>, IPlatformInformation, ProposableTuningControl>> derivedGenerators = new List<Func<IEnumerable<ProposableTuningControl>, IPlatformInformation, ProposableTuningControl>>
        {
            MaximumNonTurboClockSpeed,
            MaxTurboFrequency,
            MaxGraphicsTurboFrequency
        };

        public IEnumerable<ProposableTuningControl> AvailableControls
        {
            get { return this.derivedControls; }
        }

        public IEnumerable<ProposableTuningControl> UpdateDerivedControls(IEnumerable<ProposableTuningControl> tuningControls, IPlatformInformation platformInfo)
        {
            Contract.Assert(tuningControls != null, "tuningControls parameter must not be null");
            Contract.Assert(this.derivedGenerators != null, "derivedGenerators must not be null");

            List<ProposableTuningControl> generatedControls = new List<ProposableTuningControl>();

            // Every generator gets the whole input sequence, so each does its own lookups by id.
            this.derivedGenerators.ForEach(v => generatedControls.Add(v(tuningControls, platformInfo)));
            // remove all elements where the delegate did not return elements
            generatedControls.RemoveAll(v => v == null);

            var changedValues = new List<ProposableTuningControl>();

            foreach (ProposableTuningControl ctrl in generatedControls)
            {
                // A match needs the same id and all four values equal, so a change in any one
                // value counts as a change; e.g. an Active moving from 3600 to 3700 finds no match
                // and is reported.
                ProposableTuningControl c = this.derivedControls
                    .FirstOrDefault(v => v.ControlId == ctrl.ControlId && v.Proposed.Equals(ctrl.Proposed)
                        && v.Active.Equals(ctrl.Active) && v.Default.Equals(ctrl.Default)
                        && v.AtBoot.Equals(ctrl.AtBoot));
                if (c == null)
                {
                    changedValues.Add(ctrl);
                }
            }

            // Only counts are compared, so a control that vanishes while another appears still
            // passes.
            Contract.Assert(generatedControls.Count >= this.derivedControls.Count, "After updating the derived controls, one or more control has disappeared. This is not supported.");

            // The cache is replaced rather than merged, so AvailableControls shows only this
            // call's results.
            this.derivedControls = generatedControls;

            return changedValues;
        }

        /// <summary>
        /// Settable is always false, marking every derived control as not directly settable.
        /// </summary>
        static internal ProposableTuningControl CreateDerivedControlData(uint controlId, decimal proposedValue, decimal activeValue, decimal defaultValue, decimal bootValue)
        {
            return new ProposableTuningControl
            {
                Settable = false,
                ControlId = controlId,
                Proposed = proposedValue,
                Active = activeValue,
                Default = defaultValue,
                AtBoot = bootValue
            };
        }

        /// <summary>
        /// Multiplies control 0x7D05 by control 0x3B field by field (Proposed 20 and 50 give 1000);
        /// returns null if either control is missing.
        /// </summary>
        static internal ProposableTuningControl MaxGraphicsTurboFrequency(IEnumerable<ProposableTuningControl> tuningControls, IPlatformInformation platformInfo)
        {
            //return the constant maximum value of the max unslice frequency
            //ratio * bus clock speed
            ProposableTuningControl maxGPUFreqRatio = tuningControls.FirstOrDefault(v => v.ControlId == 0x7D05);
            ProposableTuningControl busClockSpeed = tuningControls.FirstOrDefault(v => v.ControlId == 0x3B);

            if (maxGPUFreqRatio != null && busClockSpeed != null)
            {
                return CreateDerivedControlData(0xD0000004u, maxGPUFreqRatio.Proposed * busClockSpeed.Proposed,
                    maxGPUFreqRatio.Active * busClockSpeed.Active, maxGPUFreqRatio.Default * busClockSpeed.Default, maxGPUFreqRatio.AtBoot * busClockSpeed.AtBoot);
            }
            return null;
        }

        /// <summary>
        /// Needs platformInfo.TurboIsEnabled, control 0x1 and the first id in
        /// ControlIdHelper.CoreMaxTurboRatio; if any is missing it returns null, which drops the
        /// control from the generated set.
        /// </summary>
        static internal ProposableTuningControl MaxTurboFrequency(IEnumerable<ProposableTuningControl> tuningControls, IPlatformInformation platformInfo)
        {
            bool isTurboSupported = platformInfo.TurboIsEnabled;
            ProposableTuningControl busClockSpeed = tuningControls.FirstOrDefault(v => v.ControlId == 0x1);
            ProposableTuningControl turboRatio = tuningControls.FirstOrDefault(v => v.ControlId == ControlIdHelper.CoreMaxTurboRatio[0]);

            if (isTurboSupported && busClockSpeed != null && turboRatio != null)
            {
                return CreateDerivedControlData(0xD0000002u, busClockSpeed.Proposed * turboRatio.Proposed,
                    busClockSpeed.Active * turboRatio.Active, busClockSpeed.Default * turboRatio.Default, busClockSpeed.AtBoot * turboRatio.AtBoot);
            }
            return null;
        }

        /// <summary>
        /// Multiplies control 0x1 by control 0x0 field by field, returning null when either control
        /// is absent.
        /// </summary>
        static internal ProposableTuningControl MaximumNonTurboClockSpeed(IEnumerable<ProposableTuningControl> tuningControls, IPlatformInformation platformInfo)
        {
            ProposableTuningControl busClockSpeed = tuningControls.FirstOrDefault(v => v.ControlId == 0x1);
            ProposableTuningControl maxNonTurboRatio = tuningControls.FirstOrDefault(v => v.ControlId == 0x0);

            if (busClockSpeed == null || maxNonTurboRatio == null)
            {
                return null;
            }

            return CreateDerivedControlData(0xD0000000u, busClockSpeed.Proposed * maxNonTurboRatio.Proposed,
                    busClockSpeed.Active * maxNonTurboRatio.Active, busClockSpeed.Default * maxNonTurboRatio.Default, busClockSpeed.AtBoot * maxNonTurboRatio.AtBoot);
        }
    }
}
