/*
 * Builds and maintains the active-core ratio buckets for one core type in the manual tuning view.
 * It picks that type's physical cores and ratio control ids, groups consecutive cores into buckets
 * wherever the proposed ratio drops, and links the buckets into a chain of lower and upper
 * neighbours. Adding a bucket either lowers one core's ratio by one step through the tuning
 * manager or splits the topmost bucket directly. Each tuning-state change rebuilds the buckets,
 * trying to keep earlier boundaries, and compares them with a cached baseline to flag buckets
 * whose range changed. The baseline is refreshed on applies, refreshes and active-value changes,
 * and restored on discards and before sleep.
 */
using Intel.Overclocking.SDK;
using Intel.Overclocking.SDK.Event;
using Intel.Overclocking.SDK.Profile;
using Intel.Overclocking.SDK.ServiceInfo;
using BravaRex.Common;
using BravaRex.Core.Client;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// View model for one group of active-core ratio tiles; the tuning control it is built from
    /// only selects the core type through its name.
    /// </summary>
    public class ActiveCoreTileGroupViewModel : ManualControlViewModelBase
    {
        /// <summary>
        /// Ratio control ids for this core type, in helper order, reduced to ids the tuning manager
        /// reports; entry i belongs to the core at architecture index i, and a bucket's high count
        /// indexes it as count - 1.
        /// </summary>
        private List<string> activeCoreRatioControlIds;
        /// <summary>
        /// The TVB offset and temperature id lists are filled only for performance cores and stay
        /// null for efficient cores; they are passed unchanged to every bucket.
        /// </summary>
        private List<string> tvbOffset1Ids;
        private List<string> tvbOffset2Ids;
        private List<string> tvbTemp1Ids;
        private List<string> tvbTemp2Ids;
        /// <summary>
        /// Core count of this type, set on each rebuild and reused when AddActiveCoreBucket creates
        /// a bucket outside a rebuild.
        /// </summary>
        private int _maxNumberOfCores;
        private IManualTuningManager _mtm;
        private IOperationNotifier _operationNotifier;
        /// <summary>
        /// Physical cores of this type, one entry per physical core, reused by every rebuild.
        /// </summary>
        private IEnumerable<CoreInformation> _physicalCores;
        /// <summary>
        /// Baseline layout that rebuilt buckets are compared with to set their applied and dirty
        /// flags; null right after a resort until it is saved again.
        /// </summary>
        private List<BucketViewModel> _activeBucketsCache;

        /// <summary>
        /// The control name decides the core type. LoadCores also assigns _mtm, which the
        /// subscription below needs, and builds the first buckets before the commands exist, so
        /// command refreshes made during that build find null commands and are skipped.
        /// </summary>
        public ActiveCoreTileGroupViewModel(TuningControl ctrl)
        {
            _operationNotifier = IoC.Resolve<IOperationNotifier>();

            // On a locked processor the add command is never enabled, because IsAddBucketEnabled
            // ANDs every assigned value with this flag.
            IsOcEnabled = IoC.Resolve<IClientLibrary>().ServiceInfo.Processor.IsSystemUnlocked();

            if (ctrl.Name.Contains("PCore"))
            {
                LoadCores("P");
            }
            else if (ctrl.Name.Contains("ECore"))
            {
                LoadCores("E");
            }

            __AddActiveCoreBucketCommand = new ParameterlessCommand(() => AddActiveCoreBucket(), () => CanAddActiveCoreBucket());
            __DiscardActiveCoreProposalsCommand = new ParameterlessCommand(() => DiscardActiveCoreProposals(), () => CanDiscardActiveCoreProposals());
            // Resort is always executable; whether its button shows or is enabled comes from
            // ShowResortBucket and IsResortBucketsEnabled.
            ResortActiveCoreBucketCommand = new ParameterlessCommand(() => ResortActiveCoreBucket(), () => true);

            _mtm.OnTuningStateChanged += ManualTuningManager_OnTuningStateChanged;

            IEventBroadcastLibrary evl = IoC.Resolve<IClientLibrary>().EventBroadcastLibrary;
            // Before sleep the displayed buckets are put back to the cached baseline.
            evl.XtuGoingToSleep += EventLibrary_XtuGoingToSleep;

        }

        /// <summary>
        /// True when this core type has more than eight cores; set on each rebuild and passed to
        /// every bucket.
        /// </summary>
        public bool ShouldDisplayBuckets { get; set; }
        public bool IsOcEnabled { get; set; }

        private bool __IsAddBucketEnabled = false;
        public bool IsAddBucketEnabled
        {
            get => __IsAddBucketEnabled;
            set
            {
                // Stored as value AND IsOcEnabled, so a locked system reads false whatever is
                // assigned; the add command's CanExecute reads this property, hence the refresh.
                __IsAddBucketEnabled = value && IsOcEnabled;
                __AddActiveCoreBucketCommand?.InvokeCanExecuteChangedFromNonUIThread();
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The add button shows only in bucketed mode.
        /// </summary>
        private Visibility __ShowAddBucket = Visibility.Collapsed;
        public Visibility ShowAddBucket
        {
            get => __ShowAddBucket;
            set
            {
                __ShowAddBucket = value;
                NotifyPropertyChanged();
                __AddActiveCoreBucketCommand?.InvokeCanExecuteChangedFromNonUIThread();

            }
        }

        /// <summary>
        /// The resort button shows only in bucketed mode; this getter raises no change notification
        /// of its own.
        /// </summary>
        public Visibility ShowResortBucket
        {
            get => ShouldDisplayBuckets ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool CanAddActiveCoreBucket()
        {
            return IsAddBucketEnabled;
        }

        /// <summary>
        /// Returns true when two adjacent buckets, in list order, propose the same ratio. -1 marks
        /// that no earlier bucket has been seen. Example: ratios 50, 48, 48 stop at the third
        /// bucket and return true; 50, 48, 46 return false; a null list returns false.
        /// </summary>
        public bool CanResortActiveCoreBucket()
        {
            bool duplicate = false;
            decimal previousValue = -1;
            if (Buckets is null) return false;
            foreach (var bucket in Buckets)
            {
                if (!previousValue.Equals(-1))
                {
                    duplicate = bucket.RatioControl.ProposedValue.Value.Equals(previousValue);
                    if (duplicate)
                    {
                        break;
                    }
                    else
                        previousValue = bucket.RatioControl.ProposedValue.Value;
                }
                else
                    previousValue = bucket.RatioControl.ProposedValue.Value;

            }
            return duplicate;
        }

        /// <summary>
        /// Bound enable state for resort, recomputed after adds, resorts and each tuning-state
        /// change.
        /// </summary>
        private bool __IsResortBucketsEnabled;

        public bool IsResortBucketsEnabled
        {
            get => __IsResortBucketsEnabled;
            private set
            {
                __IsResortBucketsEnabled = value;
                NotifyPropertyChanged();
            }
        }

        private ParameterlessCommand __AddActiveCoreBucketCommand;
        private ParameterlessCommand __DiscardActiveCoreProposalsCommand;
        /// <summary>
        /// Set while a proposal from AddActiveCoreBucket is pending; the state-change handler
        /// clears it and stops the wait cursor.
        /// </summary>
        private bool __IsProposing = false;

        public System.Windows.Input.ICommand AddActiveCoreBucketCommand
        {
            get
            {
                return __AddActiveCoreBucketCommand;
            }
        }

        public System.Windows.Input.ICommand DiscardActiveCoreProposalsCommand
        {
            get
            {
                return __DiscardActiveCoreProposalsCommand;
            }
        }
        public System.Windows.Input.ICommand ResortActiveCoreBucketCommand { get; set; }

        public void AddActiveCoreBucket()
        {
            try
            {
                // A reversed copy, so the scan starts at the highest active-core counts and picks
                // the first bucket covering more than one core.
                List<BucketViewModel> buckets = Buckets.ToList();
                buckets.Reverse();

                bool multiple = true;

                var targetBucket = buckets.First();
                foreach (var bucket in buckets)
                {
                    if (bucket.LowNumberActiveCores != bucket.HighNumberActiveCores)
                    {
                        targetBucket = bucket;
                        multiple = true;
                        break;
                    }
                    else
                    {
                        multiple = false;
                    }
                }


                // A multi-core bucket was found, so its top core's ratio is proposed one step
                // lower in PossibleValues. The bucket list is not changed here; the lower ratio
                // makes the next rebuild start a new bucket at that core. Example: a bucket of
                // counts 5 to 8 proposes the id at index 7 one value lower, giving buckets 5 to 7
                // and 8.
                if (multiple)
                {
                    string coreIdToPeelOff = activeCoreRatioControlIds[targetBucket.HighNumberActiveCores - 1];
                    var controlToPeelOff = _mtm.GetControls().Where(c => c.Id == coreIdToPeelOff).FirstOrDefault();
                    var newRatioValue = controlToPeelOff.PossibleValues[controlToPeelOff.PossibleValues.IndexOf(controlToPeelOff.ProposedValue) - 1];

                    ProposeControlToValue(coreIdToPeelOff, newRatioValue);
                }
                else
                {

                    // No bucket spans more than one core, so the topmost bucket is the target: its
                    // high count drops by one and a one-count bucket at the old high count is
                    // linked above it and inserted right after it in the list.
                    var binStart = targetBucket.HighNumberActiveCores;

                    //change target bucket's control id and retain its original control value
                    targetBucket.HighNumberActiveCores -= 1;
                    var newBucket = new BucketViewModel(this, _mtm, ShouldDisplayBuckets, binStart, binStart, _maxNumberOfCores, activeCoreRatioControlIds, tvbOffset1Ids, tvbOffset2Ids, tvbTemp1Ids, tvbTemp2Ids, true, true);

                    newBucket.LowerBucket = targetBucket;
                    newBucket.UpperBucket = targetBucket.UpperBucket;
                    targetBucket.UpperBucket.LowerBucket = newBucket;
                    targetBucket.UpperBucket = newBucket;
                    List<BucketViewModel> bucketList = Buckets.ToList();
                    bucketList.Insert(__Buckets.IndexOf(targetBucket) + 1, newBucket);
                    Buckets = bucketList;
                }
            }
            catch (Exception e)
            {
                Log.LogError($"Error adding active core bucket: {e}");
            }

            // Runs even after a logged failure; no more than eight buckets may exist, and the
            // resort and discard states are refreshed for the current layout.
            IsAddBucketEnabled = Buckets.Count() < 8;
            IsResortBucketsEnabled = CanResortActiveCoreBucket();
            __DiscardActiveCoreProposalsCommand?.InvokeCanExecuteChangedFromNonUIThread();

        }

        /// <summary>
        /// Collects every bucket's proposals to revert, puts the cached baseline layout back, then
        /// sends all reverted values in one change list tagged ReapplyManualSettings.
        /// </summary>
        public void DiscardActiveCoreProposals()
        {
            //gather all proposals that need to be undone
            IEnumerable<TuningItem> listOfChanges = new List<TuningItem>();
            foreach (BucketViewModel bucket in Buckets)
            {
                listOfChanges = listOfChanges.Concat(bucket.GenerateListOfProposalsToDiscard());
            }
            // The setter builds a new list, but the bucket objects in it are the ones held by the
            // cache.
            Buckets = _activeBucketsCache;
            //propose v-f points all at once (saves on expensive calls to the set bucket commmand)
            _mtm.ProposeChanges(new XtuTuningChangeList() { ProposedValues = listOfChanges.ToList() }, TuningOperation.ReapplyManualSettings);
        }

        /// <summary>
        /// Rebuilds with resortBuckets set, which groups purely by current ratios, ignores earlier
        /// boundaries and clears the cache, then stores the new layout as the baseline.
        /// </summary>
        public void ResortActiveCoreBucket()
        {
            GenerateBucketViewModels(_mtm, _physicalCores, true);
            IsResortBucketsEnabled = CanResortActiveCoreBucket();
        }

        public bool CanDiscardActiveCoreProposals()
        {
            // Enabled when any bucket reports a pending proposal.
            return Buckets.Any(x => x.IsAnythingProposed);
        }

        /// <summary>
        /// Fills the core list, control ids, display name and visibility for core type "P" or "E",
        /// builds the first buckets and stores them as the baseline.
        /// </summary>
        public void LoadCores(string coreType)
        {
            var _iManualTuningManager = IoC.Resolve<IManualTuningManager>();

            //retrieve cores from info library
            var iServiceInfoLibrary = ServiceInfoLibrary.Instance;
            IEnumerable<CoreInformation> coresInfo = iServiceInfoLibrary.Processor.Cores;
            //remove duplicates
            List<CoreInformation> coresInfoDupRemoved = coresInfo.OrderBy(x => x.LogicalCoreIndex).GroupBy(x => x.PhysicalCoreIndex).Select(group => group.First()).ToList();
            _mtm = _iManualTuningManager;

            List<TuningControl> controls = _iManualTuningManager.GetControls();
            switch (coreType)
            {
                case "P":
                    CoreTypeFullName = "Performance";
                    _physicalCores = coresInfoDupRemoved.Where(x => x.Arch == CoreArchitecture.Performance);
                    // Each helper id list keeps its own order but drops ids missing from the
                    // manager's controls.
                    activeCoreRatioControlIds = ControlIdHelper.CoreMaxTurboRatio.Select(x => x.ToString()).Where(x => controls.Where(c => c.Id == x).Any()).ToList();
                    tvbOffset1Ids = ControlIdHelper.TVBRatioOffset.Select(x => x.ToString()).Where(x => controls.Where(c => c.Id == x).Any()).ToList();
                    tvbOffset2Ids = ControlIdHelper.TVBRatioOffset2.Select(x => x.ToString()).Where(x => controls.Where(c => c.Id == x).Any()).ToList();
                    tvbTemp1Ids = ControlIdHelper.TVBTemperature.Select(x => x.ToString()).Where(x => controls.Where(c => c.Id == x).Any()).ToList();
                    tvbTemp2Ids = ControlIdHelper.TVBTemperature2.Select(x => x.ToString()).Where(x => controls.Where(c => c.Id == x).Any()).ToList();
                    break;

                case "E":
                    CoreTypeFullName = "Efficient";
                    _physicalCores = coresInfoDupRemoved.Where(x => x.Arch == CoreArchitecture.Efficient);
                    // Efficient cores get ratio ids only; their TVB lists remain null, which
                    // collapses both TVB rows below.
                    activeCoreRatioControlIds = ControlIdHelper.EfficientCoreMaxTurboRatio.Select(x => x.ToString()).Where(x => controls.Where(c => c.Id == x).Any()).ToList();
                    break;
                default:
                    break;
            }

            //only enable group if there is at least one control id found for that core type
            IsVisible = activeCoreRatioControlIds.Any() ? Visibility.Visible : Visibility.Collapsed;
            IsControlEnabled = activeCoreRatioControlIds.Any();

            ControlType = ControlType.DYNAMIC_ADDITIVE;

            TVB1ControlsVisible = (tvbOffset1Ids == null || !tvbOffset1Ids.Any()) ? Visibility.Collapsed : Visibility.Visible;
            TVB2ControlsVisible = (tvbOffset2Ids == null || !tvbOffset2Ids.Any()) ? Visibility.Collapsed : Visibility.Visible;
            // The first build has no previous buckets and no cache, so nothing is split against
            // earlier boundaries and no bucket is flagged.
            GenerateBucketViewModels(_iManualTuningManager, _physicalCores);
            SaveActiveBucketCache();
        }

        private void SaveActiveBucketCache()
        {
            // The baseline holds the result of Copy() for each displayed bucket rather than the
            // displayed objects.
            _activeBucketsCache = Buckets.Select(x => x.Copy()).ToList();
        }

        private void ProposeControlToValue(string controlId, TuningValue newValue)
        {
            XtuTuningChangeList changeList = new XtuTuningChangeList();
            changeList.ProposedValues.Add(new TuningItem(controlId, newValue, true));
            // The flag and wait cursor are released by the tuning-state handler on the UI
            // dispatcher.
            __IsProposing = true;
            CursorManager.StartWaitCursor();
            _mtm.ProposeChanges(changeList, TuningOperation.SetActiveValue);
        }

        /// <summary>
        /// Discarding for this group goes through DiscardActiveCoreProposals and the discard branch
        /// of the state handler.
        /// </summary>
        protected override void DiscardChanges()
        {
        }

        private List<BucketViewModel> __Buckets = null;

        public IEnumerable<BucketViewModel> Buckets
        {
            get
            {
                return __Buckets;
            }
            set
            {
                // Always stores a new list built from the value; the value must not be null.
                __Buckets = value.ToList();
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilds Buckets from the current proposed ratios. resortBuckets ignores previous
        /// boundaries and re-baselines the cache; isApply clears every bucket's applied and dirty
        /// flags.
        /// </summary>
        private void GenerateBucketViewModels(
            IManualTuningManager mtm,
            IEnumerable<CoreInformation> archPhysicalCores,
            bool resortBuckets = false,
            bool isApply = false)
        {
            List<List<int>> bucketIndices = new List<List<int>>();

            List<TuningControl> controls = mtm.GetControls();
            // With eight or fewer cores each core gets its own tile and the add button hides.
            ShouldDisplayBuckets = archPhysicalCores.Count() > 8;
            ShowAddBucket = ShouldDisplayBuckets ? Visibility.Visible : Visibility.Collapsed;

            IEnumerable<int> archPhysicalCoreIndices = archPhysicalCores.Select(
                x => x.ArchPhysicalCoreIndex
            );

            decimal prevValue = -1;

            if (ShouldDisplayBuckets)
            {

                List<int> currentList = new List<int>();
                // Walks cores in architecture order and starts a new group whenever a core's
                // proposed ratio is lower than the previous core's; equal or higher ratios join
                // the current group. Example: ratios 55, 55, 53, 53, 53, 50 give groups [0,1],
                // [2,3,4], [5].
                foreach (int coreIndex in archPhysicalCoreIndices)
                {
                    var currentCoreRatio = controls.Where(
                        x => x.Id == activeCoreRatioControlIds[coreIndex]
                    ).FirstOrDefault();

                    if (currentCoreRatio != null)
                    {
                        var currentValue = currentCoreRatio.ProposedValue.Value;

                        if (currentValue < prevValue)
                        {
                            if (currentList.Count() > 0) { bucketIndices.Add(currentList); }
                            currentList = new List<int>();
                        }

                        prevValue = currentValue;

                        currentList.Add(coreIndex);
                    }
                    else
                    {
                        // A core without a ratio control stops the whole rebuild with an
                        // exception.
                        throw new IndexOutOfRangeException($"Attempted to get active core ratio for " +
                            $"index {coreIndex} but its control could not be found.");
                    }
                }

                if (currentList.Count() > 0) { bucketIndices.Add(currentList); }
                // On ordinary rebuilds the ratio groups are further split along the previous
                // layout's boundaries, within the eight-bucket limit.
                if (Buckets != null && resortBuckets == false)
                {
                    //attempt to display as many previous buckets as possible after a M-f point is proposed
                    bucketIndices = SplitNewBucketsToKeepExistingBucketsIfPossible(bucketIndices, Buckets);
                }
                else if (resortBuckets)
                {
                    // Dropping the baseline means the flag step below marks no bucket as applied
                    // or dirty.
                    _activeBucketsCache = null;
                }

                // Counted after any split; add stays enabled only below eight buckets.
                IsAddBucketEnabled = bucketIndices.Count() < 8;
            }
            else
            {
                foreach (int coreIndex in archPhysicalCoreIndices)
                {
                    // One bucket per core when bucketing is off.
                    bucketIndices.Add(new List<int>() { coreIndex });
                }
            }

            _maxNumberOfCores = archPhysicalCoreIndices.Count();

            var listOfBuckets = new List<BucketViewModel>();
            BucketViewModel bucketBelow = null;
            int count = _activeBucketsCache?.Count() ?? 0;

            var _activeBucketLowNumberCache = _activeBucketsCache?.Select(x => x.LowNumberActiveCores).ToList() ?? new List<int>();
            var _activeBucketHighNumberCache = _activeBucketsCache?.Select(x => x.HighNumberActiveCores).ToList() ?? new List<int>();

            foreach (List<int> indices in bucketIndices)
            {
                // Group entries are zero-based positions; +1 turns them into one-based active-core
                // counts, so group [2,3,4] becomes counts 3 to 5.
                var low = indices.First() + 1;
                var high = indices.Last() + 1;

                bool isDirty, isBucketApplied;
                if (isApply)
                {
                    isDirty = isBucketApplied = false;
                }
                else
                {
                    // Outside an apply, a bucket is flagged applied and dirty when a baseline
                    // exists and no cached bucket has the same low and high counts. Example:
                    // baseline 1-3 and 4-8 with new buckets 1-2, 3-3, 4-8 flags 1-2 and 3-3 only.
                    isDirty = isBucketApplied = _activeBucketsCache != null;
                    for (int i = 0; i < count; i++)
                    {
                        if (low == _activeBucketLowNumberCache[i] && high == _activeBucketHighNumberCache[i])
                            isDirty = isBucketApplied = false;
                    }
                }
                var newBucket = new BucketViewModel(
                    this, mtm, ShouldDisplayBuckets, low, high, _maxNumberOfCores,
                    activeCoreRatioControlIds, tvbOffset1Ids, tvbOffset2Ids, tvbTemp1Ids, tvbTemp2Ids, isBucketApplied, isDirty
                );

                // Buckets are created from lowest counts upward, and each is linked both ways to
                // the one below.
                if (bucketBelow != null)
                {
                    newBucket.LowerBucket = bucketBelow;
                    bucketBelow.UpperBucket = newBucket;
                }

                bucketBelow = newBucket;

                listOfBuckets.Add(newBucket);
            }

            Buckets = listOfBuckets;

            // After a resort the new layout becomes the baseline and discard availability is
            // re-evaluated.
            if (resortBuckets)
            {
                SaveActiveBucketCache();
                __DiscardActiveCoreProposalsCommand?.InvokeCanExecuteChanged();
            }
        }

        /// <summary>
        /// Splits each ratio group where the previous layout had a boundary, so earlier boundaries
        /// survive a proposal that would merge them. Groups are taken in order as contiguous
        /// position ranges; each split gets a budget of eight minus the bucket count so far, and
        /// every extra piece raises that count.
        /// </summary>
        private List<List<int>> SplitNewBucketsToKeepExistingBucketsIfPossible(
            List<List<int>> currentBucketIndices,
            IEnumerable<BucketViewModel> previousBuckets)
        {
            List<int> previousCoreIndexToBucketIndex = ConvertListOfBucketsToListOfBucketIndices(previousBuckets);

            // Both layouts must cover the same number of positions, or the per-position lookup
            // would not line up.
            if (currentBucketIndices.Sum(x => x.Count()) != previousCoreIndexToBucketIndex.Count())
            {
                throw new ArgumentException("New buckets contain different number of cores than before. This is impossible.");
            }

            var newList = new List<List<int>>();
            int numberOfBuckets = currentBucketIndices.Count();
            int startingCoreIndex = 0;
            foreach (var mBucket in currentBucketIndices)
            {
                int endCoreIndex = startingCoreIndex + mBucket.Count() - 1;
                var mBucketNew = SplitNewBucketBasedOnPreviousBuckets(
                    previousCoreIndexToBucketIndex, startingCoreIndex, endCoreIndex, 8 - numberOfBuckets
                );
                numberOfBuckets += mBucketNew.Count() - 1;

                newList.AddRange(mBucketNew);
                startingCoreIndex = endCoreIndex + 1;
            }

            return newList;
        }

        /// <summary>
        /// Flattens a layout into one entry per active-core count holding the bucket's ordinal;
        /// buckets marked BucketWasMerged add nothing and do not advance the ordinal. Example:
        /// buckets 1-3, 4-5, 6-8 give [0,0,0,1,1,2,2,2].
        /// </summary>
        private static List<int> ConvertListOfBucketsToListOfBucketIndices(IEnumerable<BucketViewModel> previousBuckets)
        {
            List<int> previousCoreIndexToBucketIndex = new List<int>();
            int currentBucketIndex = 0;
            foreach (BucketViewModel vmBucket in previousBuckets)
            {
                //When using BucketWasMerged hint, we wouldn't want the BucketIndex to increase
                if (vmBucket.RegenerationHint != BucketRegenerationHint.BucketWasMerged)
                {
                    for (int coreIndex = vmBucket.LowNumberActiveCores; coreIndex <= vmBucket.HighNumberActiveCores; ++coreIndex)
                    {
                        previousCoreIndexToBucketIndex.Add(currentBucketIndex);
                    }
                    ++currentBucketIndex;
                }
            }
            return previousCoreIndexToBucketIndex;
        }

        /// <summary>
        /// Splits one contiguous position range into pieces that follow the previous buckets. A cut
        /// is made only between two previous buckets that both lie wholly inside the range, and
        /// only while the budget lasts.
        /// </summary>
        public static List<List<int>> SplitNewBucketBasedOnPreviousBuckets(
            List<int> previousCoreIndexToBucketIndex, int startingCoreIndex, int endCoreIndex, int numberOfAdditionalBuckets
        )
        {
            int previousIndexWhichMustBelongInTheseBuckets = previousCoreIndexToBucketIndex[startingCoreIndex];
            int nextIndexWhichMustBelongInTheseBuckets = previousCoreIndexToBucketIndex[endCoreIndex];

            List<int> previousBucketIndicesWhichMustBeRetained = new List<int>();

            // consider starting core index
            if (startingCoreIndex == 0 || previousCoreIndexToBucketIndex[startingCoreIndex - 1] != previousIndexWhichMustBelongInTheseBuckets)
            {
                // The start's previous bucket counts as wholly inside only when the range begins
                // where that bucket begins.
                previousBucketIndicesWhichMustBeRetained.Add(previousIndexWhichMustBelongInTheseBuckets);
            }

            // consider interior core bins

            for (int nextIndexToAddToList = previousIndexWhichMustBelongInTheseBuckets + 1; nextIndexToAddToList < nextIndexWhichMustBelongInTheseBuckets; ++nextIndexToAddToList)
            {
                // Every previous bucket strictly between the start's and the end's bucket lies
                // wholly inside the range.
                previousBucketIndicesWhichMustBeRetained.Add(nextIndexToAddToList);
            }

            // consider ending core index
            if (endCoreIndex == previousCoreIndexToBucketIndex.Count() - 1 || previousCoreIndexToBucketIndex[endCoreIndex + 1] != nextIndexWhichMustBelongInTheseBuckets)
            {
                // The end's previous bucket counts only when the range ends where that bucket
                // ends.
                previousBucketIndicesWhichMustBeRetained.Add(nextIndexWhichMustBelongInTheseBuckets);
            }

            //at this point, any bucket number NOT found within the list still needs to be properly distributed within the cores
            List<List<int>> newBucketList = new List<List<int>>();

            // Example with map [0,0,0,1,1,2,2,2]: range 0 to 4 retains buckets 0 and 1 and, with
            // budget left, returns [0,1,2] and [3,4]; range 2 to 6 retains only bucket 1, so no
            // change point has both sides retained and [2..6] stays whole.
            List<int> currentList = new List<int>();
            int previousBucketIndex = previousCoreIndexToBucketIndex[startingCoreIndex];
            currentList.Add(startingCoreIndex);
            for (int coreIndex = startingCoreIndex + 1; coreIndex <= endCoreIndex; ++coreIndex)
            {
                int currentBucketIndex = previousCoreIndexToBucketIndex[coreIndex];

                if (previousBucketIndex != currentBucketIndex)
                {
                    if (previousBucketIndicesWhichMustBeRetained.Contains(currentBucketIndex) &&
                        previousBucketIndicesWhichMustBeRetained.Contains(previousBucketIndex) &&
                        numberOfAdditionalBuckets > 0
                    )
                    {
                        //save existing list, start another list
                        newBucketList.Add(currentList);
                        currentList = new List<int>();
                        // Each cut uses one unit of budget, so at most numberOfAdditionalBuckets
                        // extra pieces come out.
                        --numberOfAdditionalBuckets;
                    }

                    // Updated even when no cut is made, so the next comparison is against the
                    // preceding core's bucket.
                    previousBucketIndex = currentBucketIndex;
                }
                currentList.Add(coreIndex);
            }

            newBucketList.Add(currentList);

            return newBucketList;
        }

        /// <summary>
        /// Runs after each tuning operation: refreshes or restores the baseline as the operation
        /// requires, rebuilds the buckets, updates command states and ends any pending wait cursor.
        /// </summary>
        private void ManualTuningManager_OnTuningStateChanged(object sender, EventArgs e)
        {
            bool isApply = _operationNotifier.ActiveOperation.IsApply();

            // For non-apply operations that change active values or refresh, the baseline is taken
            // from the buckets as they stand before this rebuild.
            if (!isApply && (_operationNotifier.ActiveOperation.ChangesActiveValues() || _operationNotifier.ActiveOperation.IsRefresh()))
            {
                SaveActiveBucketCache();
            }
            else if (_operationNotifier.ActiveOperation == TuningOperation.DiscardManualSettings)
            {
                // A discard of manual settings first restores the cached layout, so the rebuild
                // splits against the baseline boundaries.
                Buckets = _activeBucketsCache;
            }

            GenerateBucketViewModels(_mtm, _physicalCores, isApply: isApply);

            __DiscardActiveCoreProposalsCommand?.InvokeCanExecuteChangedFromNonUIThread();
            if (__IsProposing)
            {
                __IsProposing = false;

                // The cursor change is marshalled to the UI thread through the application
                // dispatcher.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    CursorManager.StopWaitCursor();
                });
            }
            IsResortBucketsEnabled = CanResortActiveCoreBucket();

            // After an apply the rebuilt, unflagged buckets become the new baseline.
            if (isApply) { SaveActiveBucketCache(); } //re-set cached data to make active buckets track changes when user press apply
        }

        private void EventLibrary_XtuGoingToSleep()
        {
            // Shows Copy() results of the cached buckets, leaving the cached objects out of the
            // displayed list, unlike DiscardActiveCoreProposals, which assigns the cached list
            // itself.
            Buckets = _activeBucketsCache.Select(x => x.Copy()).ToArray();
        }

        /// <summary>
        /// Whole-group visibility, set in LoadCores from whether any ratio id was found.
        /// </summary>
        private Visibility __IsVisible = Visibility.Collapsed;

        public Visibility IsVisible
        {
            get
            {
                return __IsVisible;
            }
            set
            {
                __IsVisible = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Collapsed when no first-offset TVB ids exist, which includes every efficient-core group.
        /// </summary>
        private Visibility __TVB1ControlsVisible;

        public Visibility TVB1ControlsVisible
        {
            get
            {
                return __TVB1ControlsVisible;
            }
            set
            {
                __TVB1ControlsVisible = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Collapsed when no second-offset TVB ids exist, which includes every efficient-core
        /// group.
        /// </summary>
        private Visibility __TVB2ControlsVisible;

        public Visibility TVB2ControlsVisible
        {
            get
            {
                return __TVB2ControlsVisible;
            }
            set
            {
                __TVB2ControlsVisible = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Display name set in LoadCores: "Performance" or "Efficient".
        /// </summary>
        private string __CoreTypeFullName;

        public string CoreTypeFullName
        {
            get
            {
                return __CoreTypeFullName;
            }
            set
            {
                __CoreTypeFullName = value;
                NotifyPropertyChanged();
            }
        }
    }
}
