/*
 * Builds the per-core tuning grid for one core type and tracks which cores are selected. The
 * constructor picks P or E cores from the control's name. LoadCores then reads the processor's
 * cores, keeps one per physical core, lays them out in rows via DecideNumberOfRowsAndColumns, and
 * subscribes to each core's PropertyChanged. Core_PropertyChanged turns each change of a core's
 * Selected flag into plain-click, Ctrl-click or Shift-range selection, keeping SelectedCores,
 * SelectedCore, LastSelectedCore and the two mode flags in step. The detail pane reads
 * SelectedCoreViewModel, which holds either the single core itself or a CompositeCoreViewModel
 * over SelectedCores.
 */
using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using Microsoft.Win32;
using PerfTune.Interfaces;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Intel.Overclocking.SDK.ServiceInfo;
using PerfTuneCommon;

namespace PerfTune.ViewModels
{
    public class PerCoreControlViewModel :
        ManualControlViewModelBase
    {
        /// <summary>
        /// Both managers come from IoC in the constructor and are passed on to every CoreViewModel
        /// and to composite selections.
        /// </summary>
        private IManualTuningManager tuningManager;
        private IMonitoringManager _monitoringManager;

        /// <summary>
        /// Core_PropertyChanged takes this lock around all selection updates. C# locks are
        /// reentrant on the same thread, so nested Selected changes raised from inside the handler
        /// still enter and are stopped by __changingSelected instead.
        /// </summary>
        public object SelectLock
        {
            get;
        } = new object();

        #region Private Members

        /// <summary>
        /// Set while Core_PropertyChanged rewrites Selected flags, so nested events it causes on
        /// other cores return at once and only the user's change drives the selection logic.
        /// </summary>
        private bool __changingSelected = false;

        ICoreViewModel __SelectedCoreViewModel;
        IEnumerable<IEnumerable<CoreViewModel>> __Cores;
        CoreViewModel __SelectedCore;
        string coreType;
        string coreTypeHeading;
        Visibility __ShowSelectedCoreView; 

        /// <summary>
        /// Holds the cores of a multi-core selection in the order they were added; its first item
        /// becomes SelectedCore. The Ctrl and plain-click paths clear it when they fall back to a
        /// single core.
        /// </summary>
        public ObservableCollection<CoreViewModel> SelectedCores = new ObservableCollection<CoreViewModel>();

        bool __IsMultipleSelection = false;

        bool __IsSingleCoreSelected = true;

        CoreTileViewMode __ViewMode = CoreTileViewMode.Ratio;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PerCoreControlViewModel"/> class.
        /// </summary>
        /// <param name="ctrl"></param>
        public PerCoreControlViewModel(TuningControl ctrl)
        {
            tuningManager = IoC.Resolve<IManualTuningManager>();

            _monitoringManager = IoC.Resolve<IMonitoringManager>();

            // A name containing neither text loads no cores, leaving Cores null and CoreList
            // empty.
            if (ctrl.Name.Contains("PCore"))
            {
                LoadCores("P");
            }
            else if (ctrl.Name.Contains("ECore"))
            {
                LoadCores("E");
            }

            ControlType = ControlType.PerCoreSelector;
            // The selected-core pane is shown only when the tuning manager exposes a control whose
            // Id equals the first ProcessorCoreVoltageOverride id.
            ShowSelectedCoreView = tuningManager.GetControls().Where(x => x.Id == ControlIdHelper.ProcessorCoreVoltageOverride[0].ToString()).Any() ? Visibility.Visible : Visibility.Collapsed;

            List<CoreTileViewMode> allModes = new List<CoreTileViewMode>();
            allModes = Enum.GetValues(typeof(CoreTileViewMode)).Cast<CoreTileViewMode>().ToList();
            // Every CoreTileViewMode value is offered except Monitors, which is dropped when no
            // monitor with the first CoreFrequency id is available.
            if (!_monitoringManager.GetAvailableMonitors().Where(x => x.Id == MonitorIdHelper.CoreFrequency[0].ToString()).Any())
                allModes.Remove(CoreTileViewMode.Monitors);
            PossibleViewModes = allModes;
        }

        #endregion

        #region Public Methods

        public void LoadCores(string coreType)
        {
            CoreType = coreType;

            var cores = ServiceInfoLibrary.Instance.Processor.Cores;
            // Sorting by LogicalCoreIndex before grouping by PhysicalCoreIndex keeps, for each
            // physical core, the entry with the lowest logical index. Sibling threads of one core
            // are therefore counted once.
            var grouped = cores.OrderBy(x => x.LogicalCoreIndex).GroupBy(x => x.PhysicalCoreIndex).Select(group => group.First()).ToList();

            int numItems = 0;

            // Any type other than "P" counts Efficient cores.
            if (coreType == "P")
            {
                numItems = grouped.Where(x => x.Arch == CoreArchitecture.Performance).Count();
            } else
            {
                numItems = grouped.Where(x => x.Arch == CoreArchitecture.Efficient).Count();
            }

            DecideNumberOfRowsAndColumns(numItems, coreType, out int rows, out int columns);

            // Tile size follows the core count: fewer than 8 gives Large, 8 to 64 gives Medium,
            // and more than 64 gives Small. For example, 16 cores get Medium tiles.
            CoreTileProperties.CoreTileSize size = CoreTileProperties.CoreTileSize.Small;
            if (numItems < 8)
                size = CoreTileProperties.CoreTileSize.Large;
            else if (numItems <= 64)
                size = CoreTileProperties.CoreTileSize.Medium;

            // Cores fill the rows-by-columns grid row by row, each CoreViewModel getting its
            // running position i. Once numItems is reached, later rows stay short or empty; e.g. 9
            // cores in a 5x2 grid leave the last row with one tile.
            List<List<CoreViewModel>> coreRows = new List<List<CoreViewModel>>();
            int i = 0;
            for (int index = 0; index < rows; index++)
            {
                List<CoreViewModel> rowCores = new List<CoreViewModel>();

                for (int c = 0; c < columns; c++)
                {
                    if (i < numItems)
                    {
                        rowCores.Add(new CoreViewModel(tuningManager, _monitoringManager, i, coreType, size));
                        i++;
                    }
                }
                coreRows.Add(rowCores);
            }

            Cores = coreRows;

            // CoreList is the flat, row-major list the selection code indexes into. Subscribing
            // here routes every change of a tile's Selected flag to Core_PropertyChanged.
            foreach (CoreViewModel core in Cores.SelectMany(x => x))
            {
                CoreList.Add(core);
                core.PropertyChanged += Core_PropertyChanged;
            }

            IsSingleCoreSelected = true;
            IsMultipleSelection = false;

            // With at least one core of this type, the first core starts selected and is the
            // first Shift anchor.
            if (CoreList.Count > 0)
            {
                CoreList[0].Selected = true;
                SelectedCore = CoreList[0];
                LastSelectedCore = CoreList[0];
            }

            // Cores.Count() counts rows, which is zero only when no core of this type was found.
            IsControlEnabled = Cores.Count() > 0;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns 0x0 for no cores. Otherwise minDimension (4 from 8 cores up, else 2) is the
        /// fewest rows allowed. Fewer cores than that get minDimension rows of one column, and 12
        /// cores get a fixed 3x4 grid for E or 4x3 otherwise.
        /// </summary>
        private void DecideNumberOfRowsAndColumns(int numCores, string type, out int rows, out int columns)
        {
            rows = 0;
            columns = 0;

            if (numCores == 0)
                return;
           
            int minDimension = numCores >= 8 ? 4 : 2;

            // This is a workaround for single core SKUs. Otherwise layout messes up
            if (numCores < minDimension)
            {
                rows = minDimension;
                columns = 1;
                return;
            } 

            if (numCores == 12 )
            {
                if (type == "E")
                {
                    rows = 3;
                    columns = 4;
                    return;
                } else
                {
                    rows = 4;
                    columns = 3;
                    return;
                }
            }

            // We want the pro portions, capped at min 4 (64 max)

            int minPropDiff = 9999;
            int tempRows = 0;
            int tempCols = 0;

            // Tries 1, 2, 4 and 8 columns. minPropDiff keeps its start value, so each candidate
            // that leaves at least minDimension rows replaces the previous one, and the widest
            // such grid wins; a remainder adds one row. For 16 cores the candidates are 16x1, 8x2
            // and 4x4, while 8 columns give only 2 rows and are rejected, so the result is 4x4.
            // For 9 cores, 2 columns give 4 rows plus 1 for the remainder, so 5x2.
            for (int j = 0; j < 4; j++)
            {
                tempCols = (int)Math.Pow(2, j);

                tempRows = numCores / tempCols;

                int propDiff = Math.Abs(tempCols - tempRows);
                if (propDiff < minPropDiff)
                {
                    if (tempRows >= minDimension)
                    {
                        rows = tempRows;
                        columns = tempCols;

                        if (numCores % tempCols != 0)
                        {
                            rows++;
                        }
                    }
                }
            }            
        }

        #endregion

        #region "Event Handlers"

        /// <summary>
        /// Handles the PropertyChanged event of a core.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void Core_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Selected changes matter; other core properties are ignored here.
            if (e.PropertyName == "Selected")
            {
                lock (SelectLock)
                {
                    // The first event takes the flag. Any event raised while it is set, including
                    // those caused by this handler setting Selected on cores, returns here without
                    // clearing it.
                    if (!__changingSelected && sender is CoreViewModel)
                    {
                        __changingSelected = true;
                    } else
                    {
                        return;
                    }                    

                    CoreViewModel core = (CoreViewModel)sender;

                    // Ctrl path. The modifier test is exact, so Ctrl+Shift matches neither this
                    // nor the Shift path and falls through to the plain-click handling.
                    if ((IsSingleCoreSelected || IsMultipleSelection) && Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        if (!IsMultipleSelection)
                        {
                            // From single mode, Ctrl-selecting another core starts a multiple
                            // selection seeded with the old SelectedCore and the new core.
                            if (core.Selected && core != SelectedCore)
                            {
                                if (SelectedCore != null && !SelectedCores.Contains(SelectedCore))
                                {
                                    SelectedCores.Add(SelectedCore);
                                } else
                                {
                                    Log.LogError("SelectedCore core was in SelectedCores collection while IsMultipleSelection was false");
                                }
                                if (!SelectedCores.Contains(core))
                                {
                                    SelectedCores.Add(core);
                                } else
                                {
                                    Log.LogError("Unselected core was in SelectedCores collection while IsMultipleSelection was false");
                                }
                                IsMultipleSelection = true;
                                IsSingleCoreSelected = false;
                            }
                        }
                        else
                        {
                            // Already in multiple mode, Ctrl toggles the core in or out of
                            // SelectedCores.
                            if (core.Selected)
                            {
                                if (!SelectedCores.Contains(core))
                                {
                                    SelectedCores.Add(core);
                                }
                            }
                            else
                            {
                                if (SelectedCores.Contains(core))
                                {
                                    SelectedCores.Remove(core);
                                } else
                                {
                                    Log.LogError("Unselected core wasn't in SelectedCores collection");
                                }
                                // Dropping to one core returns to single mode. That core becomes
                                // SelectedCore and the detail view, SelectedCores is emptied, and
                                // the flag is released before the early return.
                                if (SelectedCores.Count == 1)
                                {
                                    SelectedCore = SelectedCores[0];
                                    IsMultipleSelection = false;
                                    IsSingleCoreSelected = true;
                                    SelectedCores.Clear();
                                    __changingSelected = false;
                                    SelectedCoreViewModel = SelectedCore;

                                    return;
                                }
                            }
                        }
                    }
                    else if ((IsSingleCoreSelected || IsMultipleSelection) && Keyboard.Modifiers == ModifierKeys.Shift && LastSelectedCore != null)
                    {
                        int lasti = LastSelectedCore.Index;                        
                        int newi = core.Index;
                        int diff = lasti < newi ? 1 : -1;
                        bool makeSelected = false;

                        // For a neighbouring core, makeSelected follows the clicked core's new
                        // state. Otherwise the range is selected if the clicked core became
                        // selected, or if any core from the anchor up to but not including the
                        // clicked one is unselected; else the range is cleared. E.g. with anchor 2
                        // and cores 2 to 4 selected, clicking 5 off gives makeSelected false.
                        if (Math.Abs(lasti - newi) == 1)
                        {
                            makeSelected = core.Selected;
                        } else
                        {
                            // Are There any Unselected cores between the indices?
                            if (core.Selected)
                            {
                                makeSelected = true;
                            } else
                            {
                                for (int i = lasti; i != newi; i += diff)
                                {
                                    if (!CoreList[i].Selected)
                                    {
                                        makeSelected = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // Walks from anchor to clicked core inclusive. The clicked core is always
                        // left selected, and the others take makeSelected. SelectedCores is
                        // updated to match but never loses the clicked core.
                        for (int i = lasti; i != newi + diff; i += diff)
                        {
                            if (i == newi)
                            {
                                CoreList[i].Selected = true;
                            }
                            else if (CoreList[i].Selected != makeSelected)
                                CoreList[i].Selected = makeSelected;

                            if (!SelectedCores.Contains(CoreList[i]) && makeSelected)
                            {
                                SelectedCores.Add(CoreList[i]);
                            }
                            else if (SelectedCores.Contains(CoreList[i]) && !makeSelected && i != newi)
                            {
                                SelectedCores.Remove(CoreList[i]);
                            }
                        }
                        // The clicked core becomes the new anchor, and the mode flags follow the
                        // size of SelectedCores. An empty set clears both flags, which the final
                        // fallback repairs.
                        LastSelectedCore = core;
                        IsMultipleSelection = SelectedCores.Count > 1;
                        IsSingleCoreSelected = SelectedCores.Count == 1;
                    } else if (IsMultipleSelection)
                    {
                        SelectedCores.ToList().ForEach(c => c.Selected = false);
                        SelectedCores.Clear();
                        IsMultipleSelection = false;
                        IsSingleCoreSelected = true;
                        core.Selected = true;
                        LastSelectedCore = core;
                        SelectedCore = core;
                    }

                    // In single mode, a newly selected core replaces SelectedCore and the previous
                    // one is deselected. A click that deselected the selected core selects it
                    // again, so a plain click cannot leave the single selection empty.
                    if (!IsMultipleSelection)
                    {
                        if (core.Selected)
                        {
                            CoreViewModel lastSelected = SelectedCore;

                            SelectedCore = (CoreViewModel)sender;

                            SelectedCoreViewModel = SelectedCore;

                            IsSingleCoreSelected = true;

                            if (lastSelected != null && lastSelected != sender)
                                lastSelected.Selected = false;
                        } else
                        {
                            core.Selected = true;
                        }
                    }

                    // A selected core becomes the next Shift anchor. In single mode, a deselected
                    // core clears the anchor when IsSingleCoreSelected is set, or else the anchor
                    // falls back to SelectedCore.
                    if (core.Selected)
                    {
                        LastSelectedCore = core;
                    }
                    else if (!IsMultipleSelection)
                    {
                        if (IsSingleCoreSelected)
                        {
                            LastSelectedCore = null;
                        }
                        else
                        {
                            LastSelectedCore = SelectedCore;
                        }
                    }

                    // With several cores selected, SelectedCore is the first of SelectedCores, and
                    // the detail pane edits them together through a new CompositeCoreViewModel.
                    if (IsMultipleSelection)
                    {
                        SelectedCore = SelectedCores[0];
                        SelectedCoreViewModel = new CompositeCoreViewModel(SelectedCores, CoreType, tuningManager);
                    }

                    // Fallback when neither mode flag is set, such as a Shift range that left
                    // SelectedCores empty: the clicked core becomes the single selection.
                    if (!IsSingleCoreSelected && !IsMultipleSelection)
                    {
                        SelectedCore = core;
                        SelectedCoreViewModel = core;
                        LastSelectedCore = core;
                        core.Selected = true;
                        IsSingleCoreSelected = true;
                    }

                    // The flag is released only here and at the early single-core return; nested
                    // events never reach these lines.
                    __changingSelected = false;
                }
            }
        }

        #endregion

        #region "Properties"

        #region "Public Properties"

        /// <summary>
        /// Anchor for Shift ranges; while it is null the Shift path is skipped.
        /// </summary>
        public CoreViewModel LastSelectedCore { get; set; }

        public ICoreViewModel SelectedCoreViewModel
        {
            get
            {
                return __SelectedCoreViewModel;
            }
            set
            {
                if (__SelectedCoreViewModel != value)
                {
                    __SelectedCoreViewModel = value;
                    NotifyPropertyChanged("SelectedCoreViewModel");
                }
            }
        }

        /// <summary>
        /// Unlike SelectedCoreViewModel, this and IsSingleCoreSelected raise a notification on
        /// every set, even when the value is unchanged.
        /// </summary>
        public bool IsMultipleSelection
        {
            get
            {
                return __IsMultipleSelection;
            }
            set
            {
                __IsMultipleSelection = value;
                NotifyPropertyChanged("IsMultipleSelection");
            }
        }

        public bool IsSingleCoreSelected
        {
            get
            {
                return __IsSingleCoreSelected;
            }
            set
            {
                __IsSingleCoreSelected = value;
                NotifyPropertyChanged("IsSingleCoreSelected");
            }
        }

        public IEnumerable<CoreTileViewMode> PossibleViewModes { get; private set; }

        /// <summary>
        /// Pushes the mode to every core in CoreList; no change notification is raised for ViewMode
        /// itself.
        /// </summary>
        public CoreTileViewMode ViewMode {
            get
            {
                return __ViewMode;
            }
            set {
                __ViewMode = value;
                foreach (CoreViewModel m in CoreList)
                {
                    m.ViewMode = value;
                }
            }
        }

        public List<CoreViewModel> CoreList = new List<CoreViewModel>();

        /// <summary>
        /// The cores, arranged in rows
        /// </summary>
        public IEnumerable<IEnumerable<CoreViewModel>> Cores
        {
            get
            {
                return __Cores;
            }
            private set
            {
                __Cores = value;
                NotifyPropertyChanged("Cores");
            }
        }

        /// <summary>
        /// The currently selected core
        /// </summary>
        public CoreViewModel SelectedCore
        {
            get
            {
                return __SelectedCore;
            }
            set
            {
                __SelectedCore = value;
                NotifyPropertyChanged("SelectedCore");
            }
        }

        /// <summary>
        /// The type of the cores, "P" or "E"
        /// </summary>
        public string CoreType
        {
            get
            {
                return coreType;
            }
            // Only "P" and "E" set a heading; any other value leaves CoreTypeHeading as it was.
            set
            {
                switch (value)
                {
                    case "P":
                        CoreTypeHeading = "Performance Per-Core Tuning";
                        break;
                    case "E":
                        CoreTypeHeading = "Efficient Per-Core Tuning";
                        break;
                }
                coreType = value;
                NotifyPropertyChanged("CoreType");
            }
        }

        public string CoreTypeHeading
        {
            get
            {
                return coreTypeHeading;
            }
            set
            {
                coreTypeHeading = value;
                NotifyPropertyChanged("CoreTypeHeading");
            }
        }
        /// <summary>
        /// Indicates whether the selected core view should be visible.
        /// </summary>
        public Visibility ShowSelectedCoreView
        {
            get
            {
                return __ShowSelectedCoreView;
            }
            set
            {
                if (__ShowSelectedCoreView != value)
                {
                    __ShowSelectedCoreView = value;
                    NotifyPropertyChanged("ShowSelectedCoreView");
                }
            }
        }
        #endregion

        #endregion

    }
}
