/*
 * Merges a selection of CoreViewModel instances into one ICoreViewModel that a view binds to as if
 * it were a single core. The constructor snapshots the cores, computes every property once through
 * UpdateValues, then hooks each core's ValuesUpdated so later changes rebuild the composite;
 * Dispose unhooks those handlers. Flag, text and id setters raise PropertyChanged only when the
 * value really changes, while the per-setting controls are rebuilt as new objects on each pass and
 * so always notify. The prefix shapes automation ids, and the tuning manager is handed unchanged
 * to every CompositeCoreControlViewModel.
 */
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using IntelOverclockingSDK.Common;
using PerfTune.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// Groups the selected CoreViewModel instances. Enable flags must hold for every core,
    /// visibility and undervolt protection come from the first core, each setting gets its own
    /// CompositeCoreControlViewModel, and the title is a range or a list.
    /// </summary>
    public class CompositeCoreViewModel : ICoreViewModel, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Snapshot of the selection taken once in the constructor. UpdateValues reads it on every
        /// rebuild, and Dispose walks it to remove the ValuesUpdated handlers.
        /// </summary>
        private List<CoreViewModel> _cores;
        /// <summary>
        /// Prepended to the container automation id and to the shared undervolt icon id used when
        /// more than one core is selected.
        /// </summary>
        private string _prefix;
        /// <summary>
        /// Not used directly here; it is passed to each CompositeCoreControlViewModel built in
        /// UpdateValues.
        /// </summary>
        private IManualTuningManager _mtm;

        private static TuningValue _undefinedValue = new TuningValue() { Display = Constants.TuningControlUndefinedDisplayValue, Value = Constants.TuningControlUndefinedValue };

        /// <summary>
        /// Constructor
        /// </summary>
        public CompositeCoreViewModel(CoreViewModel core, string prefix, IManualTuningManager mtm)
            : this(new List<CoreViewModel> { core }, prefix, mtm)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CompositeCoreViewModel(IEnumerable<CoreViewModel> cores, string prefix, IManualTuningManager mtm)
        {
            _mtm = mtm;

            // The list must hold at least one core, because UpdateValues calls First(), which
            // throws on an empty sequence.
            _cores = cores.ToList();
            
            _prefix = prefix;

            // Update the values
            UpdateValues();

            // Subscribe for updates
            foreach (var core in cores)
            {
                // An update from any core rebuilds the whole composite. Dispose removes these
                // handlers.
                core.ValuesUpdated += UpdateValues;
            }
        }

        #region INotifyPropertyChanged Interface
        /// <summary>
        /// Raised by each property setter below through a null-conditional call, so setting
        /// properties with no subscriber, as happens during construction, is harmless.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs once from the constructor and again on every ValuesUpdated of any core.
        /// </summary>
        private void UpdateValues()
        {
            // One disabled core is enough to disable the whole composite. All would return true on
            // an empty list, but the constructor already requires at least one core.
            IsEnabled = _cores.All(x => x.IsEnabled);
            // Taken from the first core only. IsEnabled and IsTvbEnabled, by contrast, require
            // every core.
            IsUndervoltProtected = _cores.First().IsUndervoltProtected;
            TVBVisibility = _cores.First().TVBVisibility;
            TVB2Visibility = _cores.First().TVB2Visibility;
            IsTvbEnabled = _cores.All(x => x.IsTvbEnabled);
            // A single core keeps its own automation id. A group gets one shared id built from the
            // prefix.
            if (_cores.Count() == 1)
                UndervoltIconAutomationId = _cores.First().UndervoltIconAutomationId;
            else
                UndervoltIconAutomationId = _prefix + "CoreUndervoltProtection:Multiple";
            // New composite controls are created on every update, so bindings receive new
            // instances through PropertyChanged, not updated values.
            Ratio = new CompositeCoreControlViewModel(_cores.Select(x => x.Ratio), _mtm);
            VoltageOverride = new CompositeCoreControlViewModel(_cores.Select(x => x.VoltageOverride), _mtm);
            VoltageMode = new CompositeCoreControlViewModel(_cores.Select(x => x.VoltageMode), _mtm);
            VoltageOffset = new CompositeCoreControlViewModel(_cores.Select(x => x.VoltageOffset), _mtm);
            CoreParking = new CompositeCoreControlViewModel(_cores.Select(x => x.CoreParking), _mtm);
            Tvb1Temp = new CompositeCoreControlViewModel(_cores.Select(x => x.Tvb1Temp), _mtm);
            Tvb2Temp = new CompositeCoreControlViewModel(_cores.Select(x => x.Tvb2Temp), _mtm);
            Tvb1Offset = new CompositeCoreControlViewModel(_cores.Select(x => x.Tvb1Offset), _mtm);
            Tvb2Offset = new CompositeCoreControlViewModel(_cores.Select(x => x.Tvb2Offset), _mtm);

            // Sorted copy used only for the title logic. _cores keeps the selection order. For
            // example, a selection of 4, 2, 3 becomes 2, 3, 4 here.
            var coreViewModels = _cores.OrderBy(sc => sc.Index).ToList();

            // Same contiguity test as in CompositeCoreControlViewModel: index minus position must
            // be a single value across the sorted list.
            bool haveContigiousCoreViewModels = !coreViewModels
                                                .Select((sc, j) => sc.Index - j)
                                                .Distinct().Skip(1).Any();

            // Worked case: indices 2, 3, 4 minus positions 0, 1, 2 give 2, 2, 2, so there is one
            // distinct value and the set is contiguous. Indices 1, 2, 5 give 1, 1, 3, so there are
            // two distinct values and the multiple-cores branch runs.
            if (haveContigiousCoreViewModels)
            {
                // For example, cores 2, 3 and 4 whose first title is "Core 2" give "Cores 2-4".
                // Replace changes every "Core" in that title. A single core 2 gives "Cores 2-2".
                Title = coreViewModels[0].Title.Replace("Core", "Cores") + "-" + coreViewModels[coreViewModels.Count - 1].Index.ToString();
                // In the range case the tooltip carries the same text as the title.
                TitleTooltip = Title;
            }
            else
            {
                // With gaps, the tooltip lists each core's title on its own line, in index order.
                Title = "Multiple Cores Selected";
                // Each title becomes one line of the tooltip, so cores 1, 2 and 5 give three lines
                // in that order.
                TitleTooltip = string.Join("\n", coreViewModels.Select(sc => sc.Title).ToArray());
            }
        }
        #endregion

        #region IDispose
        /// <summary>
        /// Cleanup
        /// </summary>
        public void Dispose()
        {
            // Removing a handler that is not attached does nothing in C#, so calling Dispose a
            // second time leaves the cores unchanged.
            if (_cores != null)
            {
                foreach (var core in _cores)
                {
                    if (core != null)
                    {
                        // Unsubscribe from the updates
                        core.ValuesUpdated -= UpdateValues;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// This default is visible only while the constructor runs, because UpdateValues always
        /// assigns Title before construction ends.
        /// </summary>
        private string __Title = "SelectedCores";
        public string Title
        {
            get
            {
                return __Title;
            }
            set
            {
                // String inequality compares text, so a rebuild that produces the same title
                // raises no PropertyChanged.
                if (__Title != value)
                {
                    __Title = value;
                    // The event name is a literal and must match the property name exactly, or
                    // bindings to Title will not refresh.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Title"));
                }
            }
        }

        private string __TitleTooltip;
        public string TitleTooltip
        {
            get
            {
                return __TitleTooltip;
            }

            set
            {
                if (__TitleTooltip != value)
                {
                    __TitleTooltip = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TitleTooltip"));
                }
            }
        }

        private bool __IsEnabled;
        /// <summary>
        /// Recomputed on every rebuild as true only when all cores are enabled, and it notifies
        /// only when that result flips.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return __IsEnabled;
            }
            set
            {
                if (__IsEnabled != value)
                {
                    __IsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEnabled"));
                }
            }
        }

        private bool __IsUndervoltProtected;
        /// <summary>
        /// Mirrors the first core in sorted-selection terms of _cores, which is the selection
        /// order, not the lowest index.
        /// </summary>
        public bool IsUndervoltProtected
        {
            get
            {
                return __IsUndervoltProtected;
            }
            set
            {
                if (__IsUndervoltProtected != value)
                {
                    __IsUndervoltProtected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsUndervoltProtected"));
                }
            }
        }

        /// <summary>
        /// Copied from the first core in _cores on each rebuild. Visibility is an enum, so the
        /// comparison in the setter is by value.
        /// </summary>
        private Visibility __TVBVisibility;
        public Visibility TVBVisibility
        {
            get
            {
                return __TVBVisibility;
            }
            set
            {
                if (__TVBVisibility != value)
                {
                    __TVBVisibility = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TVBVisibility"));
                }
            }
        }

        private Visibility __TVB2Visibility;
        public Visibility TVB2Visibility
        {
            get
            {
                return __TVB2Visibility;
            }
            set
            {
                if (__TVB2Visibility != value)
                {
                    __TVB2Visibility = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TVB2Visibility"));
                }
            }
        }

        private bool __IsTvbEnabled;
        /// <summary>
        /// True only when every selected core has TVB enabled. A single core without it turns this
        /// off for the group.
        /// </summary>
        public bool IsTvbEnabled
        {
            get
            {
                return __IsTvbEnabled;
            }
            set
            {
                if (__IsTvbEnabled != value)
                {
                    __IsTvbEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsTvbEnabled"));
                }
            }
        }

        #region ICoreViewModel Interface

        /// <summary>
        /// Computed on each read with no change notification. That is enough because _prefix does
        /// not change after construction.
        /// </summary>
        public string ContainerAutomationId => _prefix + "SelectedCoreContainer";

        private ICoreControlViewModel __Ratio;
        public ICoreControlViewModel Ratio
        {
            get
            {
                return __Ratio;
            }
            set
            {
                // The comparison is by reference. UpdateValues always passes a new instance, so
                // every rebuild replaces the control and raises PropertyChanged even when the
                // underlying values are the same.
                if (__Ratio != value)
                {
                    __Ratio = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Ratio"));
                }
            }
        }

        private ICoreControlViewModel __VoltageOverride;
        public ICoreControlViewModel VoltageOverride
        {
            get
            {
                return __VoltageOverride;
            }
            set
            {
                if (__VoltageOverride != value)
                {
                    __VoltageOverride = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VoltageOverride"));
                }
            }
        }

        private ICoreControlViewModel __VoltageMode;
        public ICoreControlViewModel VoltageMode
        {
            get
            {
                return __VoltageMode;
            }
            set
            {
                if (__VoltageMode != value)
                {
                    __VoltageMode = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VoltageMode"));
                }
            }
        }

        private ICoreControlViewModel __VoltageOffset;
        public ICoreControlViewModel VoltageOffset
        {
            get
            {
                return __VoltageOffset;
            }
            set
            {
                if (__VoltageOffset != value)
                {
                    __VoltageOffset = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VoltageOffset"));
                }
            }
        }

        private ICoreControlViewModel __CoreParking;
        public ICoreControlViewModel CoreParking
        {
            get
            {
                return __CoreParking;
            }
            set
            {
                if (__CoreParking != value)
                {
                    __CoreParking = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CoreParking"));
                }
            }
        }

        private ICoreControlViewModel __TVB1Temp;
        /// <summary>
        /// The backing field spells TVB in capitals, but the notification must use the property
        /// name Tvb1Temp so bindings match.
        /// </summary>
        public ICoreControlViewModel Tvb1Temp
        {
            get
            {
                return __TVB1Temp;
            }
            set
            {
                if (__TVB1Temp != value)
                {
                    __TVB1Temp = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Tvb1Temp"));
                }
            }
        }

        private ICoreControlViewModel __TVB2Temp;
        public ICoreControlViewModel Tvb2Temp
        {
            get
            {
                return __TVB2Temp;
            }
            set
            {
                if (__TVB2Temp != value)
                {
                    __TVB2Temp = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Tvb2Temp"));
                }
            }
        }

        private ICoreControlViewModel __TVB1Offset;
        public ICoreControlViewModel Tvb1Offset
        {
            get
            {
                return __TVB1Offset;
            }
            set
            {
                if (__TVB1Offset != value)
                {
                    __TVB1Offset = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Tvb1Offset"));
                }
            }
        }

        private ICoreControlViewModel __TVB2Offset;
        /// <summary>
        /// Like the other setting controls, this is rebuilt from the matching control of every
        /// selected core on each update.
        /// </summary>
        public ICoreControlViewModel Tvb2Offset
        {
            get
            {
                return __TVB2Offset;
            }
            set
            {
                if (__TVB2Offset != value)
                {
                    __TVB2Offset = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Tvb2Offset"));
                }
            }
        }

        private string __UndervoltIconAutomationId;
        /// <summary>
        /// Holds the first core's own id when one core is selected, or the prefix plus the shared
        /// Multiple suffix otherwise. It notifies only when the text changes.
        /// </summary>
        public string UndervoltIconAutomationId
        {
            get
            {
                return __UndervoltIconAutomationId;
            }
            set
            {
                if (__UndervoltIconAutomationId != value)
                {
                    __UndervoltIconAutomationId = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UndervoltIconAutomationId"));
                }
            }
        }
        #endregion
    }
}
