/*
 * Works out the order in which proposed tuning control changes are applied. OrderActivation ranks
 * the change list with a chain of LINQ sort keys for particular control ids. It then splits the
 * list into groups (performance, per-core voltage override and offset, TVB, memory point and all
 * remaining controls) and concatenates those groups around three new controls with fixed ids.
 * Which of two group orders it uses depends on whether performance values mostly rise or fall.
 * Helpers rank TVB threshold settings and base clock controls inside their groups, and
 * CountIncreasingId supplies the rise/fall direction that SortId turns into a sort key.
 */
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// This class picks the order in which controls should be activated.
    /// </summary>
    public class ActivationOrdering : IActivationOrdering
    {
        /// <summary>
        /// Returns every change from changeList plus three added controls. Only existingControls'
        /// Active values, read by the TVB helpers, are used from the second list.
        /// </summary>
        public IEnumerable<ProposableTuningControl> OrderActivation(IEnumerable<ProposableTuningControl> changeList,
            IEnumerable<ProposableTuningControl> existingControls)
        {
            // Only performance controls are counted; a control whose Proposed equals Active adds
            // to neither count.
            var increasingCount = GetIncreasingControlCount(changeList);
            var decreasingCount = GetDecreasingControlCount(changeList);
            // True when a solo voltage override goes from an Active of 0 to a non-zero proposal;
            // this forces the voltage-first order below.
            var hasDefaultOverrideChange = HasDefaultVoltageOverrideChange(changeList);

            // Sort Global controls
            var sortChanges = from v in changeList orderby v.ControlId >= 0 ? 0 : 1 select v;

            // Sort by ID with increasing or decreasing value
            sortChanges = SortId(sortChanges, 86u, 0);
            // Each SortId adds a ThenBy key, which only breaks ties left by earlier keys, so the
            // placement of id 86 outranks that of 87 and 88. With order 0 a rising id moves behind
            // the others and a falling id moves in front.
            sortChanges = SortId(sortChanges, 87u, 0);
            sortChanges = SortId(sortChanges, 88u, 0);

            // Put the Core Override Modes adjustments before the performance settings
            foreach (var controlId in ControlIdHelper.ProcessorCoreVoltageMode.Concat(ControlIdHelper.EfficientCoreVoltageModes))
            {
                // Same rule for each core voltage mode id, ranked in the order the two id sets are
                // concatenated.
                sortChanges = SortId(sortChanges, controlId, 0);
            }

            // Put the Core Override Voltages adjustments before the performance settings
            sortChanges = SortId(sortChanges, 46u, 1);
            // Order 1 flips the rule: a rising id moves in front and a falling id moves behind.
            sortChanges = SortId(sortChanges, 2u, 1);
           
            // Put the Core Override Voltages adjustments before the performance settings
            foreach (var controlId in ControlIdHelper.ProcessorCoreVoltageOverride.Concat(ControlIdHelper.EfficientCoreVoltageOverrides))
            {
                // The direction is computed from changeList, which holds the same elements as
                // sortChanges.
                sortChanges = SortId(sortChanges, controlId, CountIncreasingId(changeList, controlId), 1);
            }

            // Put the Core adaptive voltage overrides before the performance settings
            sortChanges = SortId(sortChanges, 190u, 1);
            // An id with no change in value (direction 0) adds no key and leaves the order
            // untouched.
            sortChanges = SortId(sortChanges, 191u, 1);
            sortChanges = SortId(sortChanges, 10002u, 1);

            // These filters keep the ThenBy order inside each group, so the id placements above
            // survive the split.
            var performanceControls = from v in sortChanges where ControlIdHelper.IsPerformanceControl(v.ControlId) select v;
            var coreVoltageOverrideControls = from v in sortChanges where ControlIdHelper.IsPerCoreVoltageOverrideControl(v.ControlId) select v;
            var coreVoltageAdaptiveOffsetControls = from v in sortChanges where ControlIdHelper.IsPerCoreVoltageOffsetControl(v.ControlId) select v;

            // Controls whose id equals MemoryPointSelector form this group.
            var psysDroopControls = from v in sortChanges where v.ControlId == ControlIdHelper.MemoryPointSelector select v;
            var msrPointTimingControls = from v in sortChanges where ControlIdHelper.IsMemoryPointTimingControl(v.ControlId) select v;

            // The TVB group is reordered by its own rules using the Active values in
            // existingControls.
            var tvbChanges = SortTvbChangesToBeLegal(from v in sortChanges where ControlIdHelper.IsTvbControl(v.ControlId) select v, existingControls);

            // Everything not taken by the filters above falls into this group.
            var globalControls =
                from v in sortChanges
                where
                    !ControlIdHelper.IsPerformanceControl(v.ControlId)
                    && !ControlIdHelper.IsPerCoreVoltageOverrideControl(v.ControlId)
                    && !ControlIdHelper.IsPerCoreVoltageOffsetControl(v.ControlId)
                    && !ControlIdHelper.IsTvbControl(v.ControlId)
                    && v.ControlId != ControlIdHelper.MemoryPointSelector
                    && !ControlIdHelper.IsMemoryPointTimingControl(v.ControlId)
                select v;

            // The three added controls only have ControlId set. In both orders
            // overrideVoltageEnable comes first and dynamicVfGuardband last, with dynamicVfOffset
            // between groups.
            var dynamicVfOffset = new ProposableTuningControl();
            dynamicVfOffset.ControlId = 3758096387u;

            var overrideVoltageEnable = new ProposableTuningControl();
            overrideVoltageEnable.ControlId = 3758096386u;

            var dynamicVfGuardband = new ProposableTuningControl();
            dynamicVfGuardband.ControlId = 3758096388u;

            // Order the base clock controls within the performance controls
            performanceControls = SortHcfPerformanceTuningControls(performanceControls);

            IEnumerable<ProposableTuningControl> sortedList;
            // Example: 3 rising and 1 falling performance control take the first branch; 2 rising,
            // 2 falling and no default override change take the second.
            if (increasingCount > decreasingCount || hasDefaultOverrideChange)
            {
                // Voltage, global and memory settings are applied before the TVB and performance
                // changes.
                sortedList =
                    new[] { overrideVoltageEnable }
                        .Concat(globalControls)
                        .Concat(coreVoltageOverrideControls)
                        .Concat(coreVoltageAdaptiveOffsetControls)
                        .Concat(msrPointTimingControls)
                        .Concat(psysDroopControls)
                        .Concat(new[] { dynamicVfOffset })
                        .Concat(tvbChanges)
                        .Concat(performanceControls)
                        .Concat(new[] { dynamicVfGuardband })
                        .OrderBy(v => 1);
            }
            else
            {
                // TVB and performance changes are applied before the voltage, global and memory
                // settings.
                sortedList =
                    new[] { overrideVoltageEnable }
                        .Concat(tvbChanges)
                        .Concat(performanceControls)
                        .Concat(new[] { dynamicVfOffset })
                        .Concat(globalControls)
                        .Concat(coreVoltageOverrideControls)
                        .Concat(coreVoltageAdaptiveOffsetControls)
                        .Concat(msrPointTimingControls)
                        .Concat(psysDroopControls)
                        .Concat(new[] { dynamicVfGuardband })
                        .OrderBy(v => 1);
            }
            // OrderBy with a constant key is a stable sort, so the concatenated order is returned
            // unchanged.
            return sortedList;
        }

        /// <summary>
        /// Reorders the TVB changes: first the group of global and P-core threshold ids, then the
        /// E-core group, with the EnhancedTVB change placed before or after both.
        /// </summary>
        private IEnumerable<ProposableTuningControl> SortTvbChangesToBeLegal(
            IEnumerable<ProposableTuningControl> tvbChanges, IEnumerable<ProposableTuningControl> existingControls)
        {
            // Only the first EnhancedTVB change is used; FirstOrDefault yields null when none is
            // present.
            var tvbActivate = tvbChanges.FirstOrDefault(x => x.ControlId == ControlIdHelper.EnhancedTVB);

            IEnumerable<ProposableTuningControl> nonTvbActivateControls = tvbChanges;
            if (tvbActivate != null)
            {
                // The EnhancedTVB change is taken out so the threshold sorts do not place it.
                nonTvbActivateControls = tvbChanges.Where(x => x.ControlId != ControlIdHelper.EnhancedTVB).ToList();
            }

            // Order Threshold 1
            var threshold1List =
                SortTvbControlsInSameLimitSelect(
                    nonTvbActivateControls,
                    existingControls,
                    ControlIdHelper.TVBTemperature.Concat(ControlIdHelper.ProcessorCoreTVBTemperature).ToList(),
                    ControlIdHelper.TVBTemperature2.Concat(ControlIdHelper.ProcessorCoreTVBTemperature2).ToList(),
                    ControlIdHelper.TVBTemperature
                        .Concat(ControlIdHelper.TVBRatioOffset)
                        .Concat(ControlIdHelper.ProcessorCoreTVBTemperature)
                        .Concat(ControlIdHelper.ProcessorCoreTVBRatioOffset),
                    ControlIdHelper.TVBTemperature2
                        .Concat(ControlIdHelper.TVBRatioOffset2)
                        .Concat(ControlIdHelper.ProcessorCoreTVBTemperature2)
                        .Concat(ControlIdHelper.ProcessorCoreTVBRatioOffset2));

            // The E-core temperature and ratio offset ids are ordered by the same rules,
            // independently of the first group.
            var threshold2List =
                SortTvbControlsInSameLimitSelect(
                    nonTvbActivateControls,
                    existingControls,
                    ControlIdHelper.ProcessorECoreTVBTemperature.ToList(),
                    ControlIdHelper.ProcessorECoreTVBTemperature2.ToList(),
                    ControlIdHelper.ProcessorECoreTVBTemperature
                        .Concat(ControlIdHelper.ProcessorECoreTVBRatioOffset),
                    ControlIdHelper.ProcessorECoreTVBTemperature2
                        .Concat(ControlIdHelper.ProcessorECoreTVBRatioOffset2));

            // A TVB change whose id is in neither group's id lists does not appear in this list.
            var sortedList = threshold1List.Concat(threshold2List);
            if (tvbActivate != null)
            {
                // A proposed value of exactly 1 puts EnhancedTVB after the threshold settings; any
                // other value puts it before them.
                if (tvbActivate.Proposed == 1)
                {
                    return sortedList.Concat(new List<ProposableTuningControl>() { tvbActivate });
                }

                return new List<ProposableTuningControl>() { tvbActivate }.Concat(sortedList);
            }
            
            return sortedList;
        }

        /// <summary>
        /// Splits the changes into the threshold-1 and threshold-2 id sets and decides which set is
        /// applied first.
        /// </summary>
        private static IEnumerable<ProposableTuningControl> SortTvbControlsInSameLimitSelect(
            IEnumerable<ProposableTuningControl> nonGlobalChanges,
            IEnumerable<ProposableTuningControl> existingControls,
            List<uint> threshold1TemperatureIds,
            List<uint> threshold2TemperatureIds,
            IEnumerable<uint> threshold1AllIds,
            IEnumerable<uint> threshold2AllIds)
        {
            // Decreasing temperatures -->  Always two controls proposed for temperature thresholds (Threshold 1). So they're checked one by one.
            var thresholdOneDecreasing = false;
            // Stops at the first temperature change that sets the flag, so one such change is
            // enough.
            foreach (var change in nonGlobalChanges)
            {
                // The index pairs each threshold-1 temperature id with the threshold-2 id at the
                // same position.
                var temp1Index = threshold1TemperatureIds.IndexOf(change.ControlId);

                if (temp1Index >= 0) // If it is a temperature setting
                {
                    // Example: Active 100, Proposed 90 sets the flag; a proposal of 0 is never
                    // counted as decreasing here.
                    if (change.Proposed < change.Active && !change.Proposed.Equals(0m)) // If it is decreasing --> want to set both 1 and 2 at once so that 2 is not < than 1
                    {
                        thresholdOneDecreasing = true;
                        break;
                    }

                    // Check to see if both exist and are 0 (Because we are actually symplifying from -> 0, 0    &    2, 2---to---> 2, 2)
                    var activeCurrent =
                        existingControls.FirstOrDefault(x => x.ControlId == change.ControlId);
                    // Relies on threshold2TemperatureIds lining up with threshold1TemperatureIds
                    // and being at least as long.
                    var activeOther =
                        existingControls.FirstOrDefault(
                            x =>
                                x.ControlId == threshold2TemperatureIds[temp1Index]);

                    // The flag is also set when the existing controls for both ids are found with
                    // Active 0; if either is missing, this check does not apply.
                    if (activeCurrent != null
                        && activeOther != null
                        && activeCurrent.Active == 0
                        && activeOther.Active == 0)
                    {
                        thresholdOneDecreasing = true;
                        break;
                    }
                }
            }
            // Now sort and put everything in order

            var threshold1Changes = new List<ProposableTuningControl>();
            var threshold2Changes = new List<ProposableTuningControl>();

            // Sorting TVB temperatures
            foreach (var currentProp in nonGlobalChanges)
            {
                // Threshold-1 ids are checked first, so an id in both sets goes to threshold 1; an
                // id in neither set is left out.
                var containsAll = threshold1AllIds.Contains(currentProp.ControlId);
                if (containsAll)
                {
                    threshold1Changes.Add(currentProp);
                    continue;
                }

                containsAll = threshold2AllIds.Contains(currentProp.ControlId);
                if (containsAll)
                {
                    threshold2Changes.Add(currentProp);
                }
            }

            IEnumerable<ProposableTuningControl> sortedList;
            // Threshold 1 controls go first when it drops, threshold 2 controls first otherwise.
            if (thresholdOneDecreasing)
            {
                sortedList = threshold1Changes.Concat(threshold2Changes);
            }
            else
            {
                sortedList = threshold2Changes.Concat(threshold1Changes);
            }

            return sortedList;
        }

        /// <summary>
        /// Counts performance controls whose proposal is below their Active value.
        /// </summary>
        private static int GetDecreasingControlCount(IEnumerable<ProposableTuningControl> changeList)
        {
            return changeList.Where(
                    v =>
                        ControlIdHelper.IsPerformanceControl(v.ControlId) &&
                        v.Proposed < v.Active)
                .Count();
        }

        /// <summary>
        /// Counts performance controls whose proposal is above their Active value.
        /// </summary>
        private static int GetIncreasingControlCount(IEnumerable<ProposableTuningControl> changeList)
        {
            return changeList.Where(
                    v =>
                        ControlIdHelper.IsPerformanceControl(v.ControlId) &&
                        v.Proposed > v.Active)
                .Count();
        }

        /// <summary>
        /// Example: a solo voltage override with Active 0 and Proposed 1.25 makes this true.
        /// </summary>
        private static bool HasDefaultVoltageOverrideChange(IEnumerable<ProposableTuningControl> changeList)
        {
            return changeList.Where(
                    v =>
                        ControlIdHelper.IsSoloVoltageOverrideControl(v.ControlId) &&
                        v.Active.Equals(0m) && !v.Proposed.Equals(0m))
                .Count() > 0;
        }

        /// <summary>
        /// Places base clock ids 1 and then 32005 at the front or back of the performance group.
        /// </summary>
        private IEnumerable<ProposableTuningControl> SortHcfPerformanceTuningControls(
            IEnumerable<ProposableTuningControl> performanceControls)
        {
            performanceControls = OrderControlsForBclk(performanceControls, 1u);

            // OrderBy is stable, so this second pass keeps id 1's placement among the rest.
            // Example: both rising gives [..., 1, 32005]; id 1 rising and 32005 falling gives
            // [32005, ..., 1].
            performanceControls = OrderControlsForBclk(performanceControls, 32005u);

            return performanceControls;
        }

        /// <summary>
        /// Orders a base clock control relative to the other performance controls, depending on
        /// whether its value is increasing or decreasing.
        /// </summary>
        /// <param name="performanceControls">Performance tuning controls.</param>
        /// <param name="bclkId">The id of the base clock control.</param>
        /// <returns>Sorted <seealso cref="ProposableTuningControl"/> elements list.</returns>
        private static IEnumerable<ProposableTuningControl> OrderControlsForBclk(
            IEnumerable<ProposableTuningControl> performanceControls, uint bclkId)
        {
            // Direction comes from the first control with this id, but every control with the id
            // moves.
            ProposableTuningControl bclk = performanceControls.FirstOrDefault(v => v.ControlId == bclkId);
            if (bclk != null)
            {
                // A value that does not change counts as not increasing, so the control goes
                // first.
                bool increasing = bclk.Active < bclk.Proposed;
                if (increasing)
                {
                    // Rising base clock goes last and falling goes first; other controls keep
                    // their relative order.
                    performanceControls = performanceControls.OrderBy(v => v.ControlId == bclkId ? 1 : 0);
                }
                else
                {
                    performanceControls = performanceControls.OrderBy(v => v.ControlId == bclkId ? 0 : 1);
                }
            }

            return performanceControls;
        }

        private IOrderedEnumerable<ProposableTuningControl> SortId(
            IOrderedEnumerable<ProposableTuningControl> sortList,
            uint id,
            int order
            )
        {
            // Takes the direction from the list being sorted.
            return SortId(sortList, id, CountIncreasingId(sortList, id), order);
        }

        private IOrderedEnumerable<ProposableTuningControl> SortId(
            IOrderedEnumerable<ProposableTuningControl> sortList,
            uint id,
            int increasing,
            int order
            )
        {
            // ThenBy sorts keys ascending, so key 0 comes before key 1.
            var first = 1;
            var second = 0;

            if (order == 1)
            {
                // Flip
                first = 0;
                second = 1;
            }

            // Example: order 0 with a rising id gives the id key 1, placing it behind its ties.
            if (increasing > 0)
            {
                return sortList.ThenBy(v => v.ControlId == id ? first : second);
            }
            if (increasing < 0)
            {
                return sortList.ThenBy(v => v.ControlId == id ? second : first);
            }

            // Direction 0 adds no key, so the caller's order is kept.
            return sortList;
        }

        /// <summary>
        /// Checks to see if there is a proposed control whose value has been increased than active value.
        /// </summary>
        /// <param name="changeList"></param>
        /// <param name="id"></param>
        /// <returns>returns 1 in case value of the proposed control is increased than active</returns>
        /// <returns>returns -1 in case value of the proposed control is decreased than active</returns>
        /// <returns>returns 0 in case proposed and active value remains same</returns>
        private int CountIncreasingId(
            IEnumerable<ProposableTuningControl> changeList,
            uint id
            )
        {
            // Check for the increasing proposed control
            if (changeList.Any(v => v.ControlId == id && v.Proposed > v.Active))
            {
                // A rise wins even when another control with the same id falls.
                return 1;
            }

            // No increasing proposed control found, check for decreasing
            if (changeList.Any(v => v.ControlId == id && v.Proposed < v.Active))
            {
                // Returns 0 when no control has this id or none of them changes value.
                return -1;
            }

            // No proposed control found with decreasing value than active
            // Also no proposed control found with increasing value than active
            return 0;
        }
    }
}
