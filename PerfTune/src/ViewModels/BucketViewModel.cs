using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Intel.Overclocking.SDK.Profile;
using PerfTune.Interfaces;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// One range of active-core counts, from LowNumberActiveCores to HighNumberActiveCores (both
    /// one-based), whose turbo ratio controls share one ratio. The ranges of a core type are linked
    /// from fewest to most active cores through LowerBucket and UpperBucket.
    /// </summary>
    public class BucketViewModel : INotifyPropertyChanged
    {
        private readonly ActiveCoreTileGroupViewModel group;
        private readonly IManualTuningManager manualTuningManager;
        private readonly List<string> ratioControlIds;
        private readonly List<string> tvbOffset1Ids;
        private readonly List<string> tvbOffset2Ids;
        private readonly List<string> tvbTemp1Ids;
        private readonly List<string> tvbTemp2Ids;
        private int lowNumberActiveCores;
        private int highNumberActiveCores;

        public BucketViewModel(
            ActiveCoreTileGroupViewModel group,
            IManualTuningManager manualTuningManager,
            bool shouldDisplayBuckets,
            int lowNumberActiveCores,
            int highNumberActiveCores,
            int maxNumberOfCores,
            List<string> ratioControlIds,
            List<string> tvbOffset1Ids,
            List<string> tvbOffset2Ids,
            List<string> tvbTemp1Ids,
            List<string> tvbTemp2Ids,
            bool isApplied,
            bool isDirty)
        {
            this.group = group;
            this.manualTuningManager = manualTuningManager;
            ShouldDisplayBuckets = shouldDisplayBuckets;
            this.lowNumberActiveCores = lowNumberActiveCores;
            this.highNumberActiveCores = highNumberActiveCores;
            MaxNumberOfCores = maxNumberOfCores;
            this.ratioControlIds = ratioControlIds;
            this.tvbOffset1Ids = tvbOffset1Ids;
            this.tvbOffset2Ids = tvbOffset2Ids;
            this.tvbTemp1Ids = tvbTemp1Ids;
            this.tvbTemp2Ids = tvbTemp2Ids;
            IsApplied = isApplied;
            IsDirty = isDirty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool ShouldDisplayBuckets { get; private set; }

        public int MaxNumberOfCores { get; private set; }

        public bool IsApplied { get; private set; }

        public bool IsDirty { get; private set; }

        public BucketRegenerationHint RegenerationHint { get; set; }

        public BucketViewModel LowerBucket { get; set; }

        public BucketViewModel UpperBucket { get; set; }

        public int LowNumberActiveCores
        {
            get { return lowNumberActiveCores; }
            set
            {
                lowNumberActiveCores = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LowNumberActiveCores)));
            }
        }

        public int HighNumberActiveCores
        {
            get { return highNumberActiveCores; }
            set
            {
                highNumberActiveCores = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HighNumberActiveCores)));
            }
        }

        /// <summary>
        /// The ratio control of the range's first active-core count; the range's other ratio
        /// controls hold the same ratio.
        /// </summary>
        public TuningControl RatioControl
        {
            get { return ControlsOf(ratioControlIds).FirstOrDefault(); }
        }

        /// <summary>
        /// The range's proposed ratio; choosing one proposes it for every active-core count of the
        /// range.
        /// </summary>
        public TuningValue Ratio
        {
            get { return RatioControl?.ProposedValue; }
            set
            {
                if (value == null)
                {
                    return;
                }

                var changes = new XtuTuningChangeList();
                changes.ProposedValues.AddRange(ControlsOf(ratioControlIds).Select(c => new TuningItem(c.Id, value, true)));
                manualTuningManager.ProposeChanges(changes);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ratio)));
            }
        }

        /// <summary>
        /// True when a control of the range has a proposal that differs from its active value.
        /// </summary>
        public bool IsAnythingProposed
        {
            get { return AllControls().Any(c => c.ProposedValue != c.ActiveValue); }
        }

        /// <summary>
        /// The changes that put each proposed control of the range back to its active value.
        /// </summary>
        public IEnumerable<TuningItem> GenerateListOfProposalsToDiscard()
        {
            return AllControls()
                .Where(c => c.ProposedValue != c.ActiveValue)
                .Select(c => new TuningItem(c.Id, new TuningValue(c.ActiveValue), true))
                .ToList();
        }

        /// <summary>
        /// A range with the same bounds and controls, unlinked from its neighbours.
        /// </summary>
        public BucketViewModel Copy()
        {
            return new BucketViewModel(
                group, manualTuningManager, ShouldDisplayBuckets, LowNumberActiveCores, HighNumberActiveCores, MaxNumberOfCores,
                ratioControlIds, tvbOffset1Ids, tvbOffset2Ids, tvbTemp1Ids, tvbTemp2Ids, IsApplied, IsDirty)
            {
                RegenerationHint = RegenerationHint
            };
        }

        private IEnumerable<TuningControl> AllControls()
        {
            return new[] { ratioControlIds, tvbOffset1Ids, tvbOffset2Ids, tvbTemp1Ids, tvbTemp2Ids }.SelectMany(ControlsOf);
        }

        /// <summary>
        /// The range's controls of one list, which is indexed by active-core count less one; a
        /// list that is missing or shorter than the range gives what it has.
        /// </summary>
        private IEnumerable<TuningControl> ControlsOf(List<string> ids)
        {
            if (ids == null)
            {
                return Enumerable.Empty<TuningControl>();
            }

            List<string> rangeIds = ids.Skip(LowNumberActiveCores - 1).Take(HighNumberActiveCores - LowNumberActiveCores + 1).ToList();
            return manualTuningManager.GetControls().Where(c => rangeIds.Contains(c.Id)).OrderBy(c => rangeIds.IndexOf(c.Id));
        }
    }
}
