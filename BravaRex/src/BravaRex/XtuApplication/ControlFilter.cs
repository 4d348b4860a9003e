namespace BravaRex.XtuApplication
{
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// Class that is used to filter the tuning control list.
    /// </summary>
    public class ControlFilter : IControlFilter
    {
        private readonly IPlatformInformation platformInfo;
        private IOcMailboxAccess mailboxAccess;

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlFilter"/> class based on
        /// the given platform information.
        /// </summary>
        /// <param name="platformInformation">The platform Information object.</param>
        /// <param name="mailboxAccess">IOcMailboxAccess object to talk to driver.</param>
        public ControlFilter(IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            Contract.Assert(platformInformation != null, "platformInformation must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            platformInfo = platformInformation;
            this.mailboxAccess = mailboxAccess;
        }

        /// <summary>
        /// Filters the tuning control list returned from the OC SDK.
        /// </summary>
        /// <param name="controlList">The tuning control list returned by the OC SDK.</param>
        /// <returns>Filtered tuning control list.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Might need a refactor later. As of now, can't think of a way to do that.")]
        public IList<TuningControlData> FilterControlList(IList<TuningControlData> controlList)
        {
            Console.WriteLine("Filtering control list");
            List<TuningControlData> filteredList = controlList.ToList();

            // Read once before any filtering and shared by the ring ratio cap and the minimum
            // ratio step. If the control is missing, both steps skip the part that depends on it.
            TuningControlData core1Ratio = filteredList.FirstOrDefault(v => v.ControlId == ControlIdHelper.CoreMaxTurboRatio[0]);

            // The two caps and the minimum ratio step only narrow SupportedValues on controls that
            // stay in the list. Controls are removed only by the steps that follow.
            EnforceMaximumTVBOffsetValue(filteredList);
            EnforceMaximumRingRatioValue(filteredList, core1Ratio);

            RemoveValuesBelowMntr(filteredList, core1Ratio);

            // Filter out Turbo enable/disable control if read/write is not supported.
            TuningControlData turboEnabled = filteredList.FirstOrDefault(v => v.ControlId == 46u);
            // Removed only when all three conditions hold: turbo is off, the control exists, and
            // it cannot be set. A settable control stays so the user can turn turbo back on.
            if (!platformInfo.TurboIsEnabled && turboEnabled != null && !turboEnabled.Settable)
            {
                FilterList(filteredList, 46u, "it is not settable");
            }

            // Filter out VF point values that are 0, which basically means it is not being used
            // or that the ratio is a duplicate
            if (platformInfo.ProcessorConstants.SupportsPerPointVoltageOffset)
            {
                decimal prevValue = -1;
                bool isFilteringNonUnique = false;
                // Walks the per-point ratio controls in index order, so a point is compared only
                // with the nearest earlier point that is still present. Indexes missing from the
                // list are skipped and leave the previous value unchanged.
                for (int i = 0; i < 15; i++)
                {
                    var voltagePointRatio = filteredList.FirstOrDefault(p => p.ControlId == ControlIdHelper.CoreVFPointRatio[i]);
                    if (voltagePointRatio == null)
                    {
                        continue;
                    }

                    if (voltagePointRatio.Active.Equals(prevValue))
                    {
                        // This flag is never reset. Once one ratio equals the one before it, every
                        // later point is also filtered, including points whose ratio differs.
                        isFilteringNonUnique = true;
                    }

                    if (isFilteringNonUnique || voltagePointRatio.Active.Equals(0m))
                    {
                        var reason = "active value is 0";
                        if (isFilteringNonUnique)
                        {
                             reason = "the ratio is non-unique";
                        }

                        // A point is removed as a unit: the ratio, its core voltage offset and its
                        // cache voltage offset share the same index.
                        FilterList(filteredList, ControlIdHelper.CoreVFPointRatio[i], reason);
                        FilterList(filteredList, ControlIdHelper.CoreVFPointVoltageOffset[i], reason);
                        FilterList(filteredList, ControlIdHelper.CacheVFPointVoltageOffset[i], reason);
                    }

                    // Set even when the point was just removed, so the next point is compared with
                    // this point's value. With ratios 40, 45, 45, 50, the third and fourth points
                    // are both dropped.
                    prevValue = voltagePointRatio.Active;
                }
            }

            // In locked parts, only allow-listed controls are kept.
            if (!platformInfo.IsUnlockedPart)
            {
                Dictionary<string, List<uint>> allowList = ControlIdHelper.GetLockedPartControlsAllowlist();
                List<uint> controlsToFilter = new List<uint>();
                // IDs are collected first and removed afterwards, because removing from
                // filteredList while enumerating it would throw.
                foreach (var tc in filteredList)
                {
                    // Both "Tunable" and "ReadOnly" keys must exist in the allow list, or the
                    // indexer throws. A control is kept if it appears under either key.
                    if (!allowList["Tunable"].Contains(tc.ControlId) &&
                        !allowList["ReadOnly"].Contains(tc.ControlId))
                    {
                        controlsToFilter.Add(tc.ControlId);
                    }
                }

                foreach (var controlId in controlsToFilter)
                {
                    FilterList(filteredList, controlId, "part is locked");
                }
            }

            // Handle AVX overrides:
            if (platformInfo.ProcessorConstants.SupportsAVXDisable)
            {
                // When AVX is disabled as a whole, the AVX512 check below is not reached; the AVX3
                // controls are already removed here.
                if (platformInfo.IsAVXDisabled)
                {
                    FilterList(filteredList, 114u, "AVX2 is disabled");
                    FilterList(filteredList, 287u, "AVX2 is disabled");
                    FilterList(filteredList, 115u, "AVX3 is disabled");
                    FilterList(filteredList, 288u, "AVX3 is disabled");
                    FilterList(filteredList, 10010u, "AMX is disabled");
                }
                else if (platformInfo.ProcessorConstants.SupportsAVX512Disable)
                {
                    if (platformInfo.IsAVX512Disabled)
                    {
                        FilterList(filteredList, 115u, "AVX512 is disabled.");
                        FilterList(filteredList, 288u, "AVX512 is disabled.");
                    }
                }
            }

            return filteredList;
        }

        /// <summary>
        /// Function to filter out/remove a given control ID from a list of controls.
        /// </summary>
        /// <param name="list">The list of controls.</param>
        /// <param name="controlId">The control ID to be removed from the list.</param>
        private static void FilterList(List<TuningControlData> list, uint controlId, string reason)
        {
            // Removes only the first control with this ID. A duplicate ID would stay in the list.
            // Nothing is logged when the ID is absent.
            int index = list.FindIndex(x => x.ControlId == controlId);
            if (index >= 0)
            {
                list.RemoveAt(index);
                Log.LogInformation($"  Filtering {controlId} because {reason}.");
            }
        }

        private static void FilterList(List<TuningControlData> list, IEnumerable<uint> controlIds, string reason)
        {
            foreach (var controlId in controlIds)
            {
                FilterList(list, controlId, reason);
            }
        }

        /// <summary>
        /// Remove turbo ratio values below MNTR, cap a read-only MNTR at the core 1 ratio
        /// </summary>
        /// <param name="filteredList">The filtered tuning control list .</param>
        /// <param name="core1Ratio">The core 1 ratio read back from OC SDK.</param>
        private static void RemoveValuesBelowMntr(List<TuningControlData> filteredList, TuningControlData core1Ratio)
        {
            // Cache conservative operating control
            TuningControlData cooControlData = filteredList.FirstOrDefault(v => v.ControlId == 0u);

            // Enforce MNTR on read-only controls
            if (cooControlData != null && core1Ratio != null && !cooControlData.Settable && cooControlData.Active > core1Ratio.Active)
            {
                cooControlData.AtBoot = core1Ratio.AtBoot;
                cooControlData.Active = core1Ratio.Active;
            }

            // Enforce supported values on turbo limit controls
            if (cooControlData != null && cooControlData.Settable)
            {
                // Find all TL1 - TL5
                List<TuningControlData> turboLimitControls = filteredList.Where(v => ControlIdHelper.IsTurboRatioControl(v.ControlId)).ToList();
                foreach (TuningControlData turboControl in turboLimitControls)
                {
                    decimal mntr_min = cooControlData.SupportedValues.Min();
                    // Enforce R >= MNTR for ratio controls
                    List<decimal> updatedSupportedValuesList = turboControl.SupportedValues.ToList();
                    // Example: with a smallest supported value of 8 and turbo values 4 through 50,
                    // values 4 to 7 are removed. If every value is below the minimum, the list
                    // ends up empty.
                    updatedSupportedValuesList.RemoveAll(v => v < mntr_min);
                    turboControl.SupportedValues = updatedSupportedValuesList;
                }
            }
        }

        /// <summary>
        /// Remove any supported TVB offset value greater than 20
        /// </summary>
        /// <param name="filteredList">The filtered tuning control list.</param>
        private static void EnforceMaximumTVBOffsetValue(List<TuningControlData> filteredList)
        {
            // The inclusive limit is 20, so a supported value of exactly 20 is kept.
            decimal maxOffsetVoltageMillivolts = 20.0m;

            List<TuningControlData> turboRatioOffsets = filteredList.Where(x => ControlIdHelper.TVBRatioOffset.Contains(x.ControlId)).ToList();
            foreach (TuningControlData turboVfOffset in turboRatioOffsets)
            {
                List<decimal> updatedSupportedValuesList = new List<decimal>();
                foreach (var tvbOffset in turboVfOffset.SupportedValues)
                {
                    if (tvbOffset <= maxOffsetVoltageMillivolts)
                    {
                        updatedSupportedValuesList.Add(tvbOffset);
                    }
                }
                
                turboVfOffset.SupportedValues = updatedSupportedValuesList;
            }
        }

        /// <summary>
        /// Max ring ratio can not exceed Single Core 1 ratio
        /// </summary>
        /// <param name="filteredList">The filtered tuning control list .</param>
        /// <param name="core1Ratio">The core 1 ratio read back from OC SDK.</param>
        private static void EnforceMaximumRingRatioValue(List<TuningControlData> filteredList, TuningControlData core1Ratio)
        {
            TuningControlData ringRatio = filteredList.FirstOrDefault(v => v.ControlId == ControlIdHelper.RingRatioLimit);
            if (ringRatio != null)
            {
                List<decimal> updatedRingRatioSupportedValuesList = ringRatio.SupportedValues.ToList();

                if (core1Ratio != null)
                {
                    // Filter out any supported ring ratio values that are greater than 1C ratio supported values
                    decimal maxRatio = core1Ratio.SupportedValues.Max();
                    updatedRingRatioSupportedValuesList.RemoveAll(v => v > maxRatio);
                }

                // Written back even when core 1 is missing, so SupportedValues always becomes a
                // new list.
                ringRatio.SupportedValues = updatedRingRatioSupportedValuesList;
            }
        }
    }
}
