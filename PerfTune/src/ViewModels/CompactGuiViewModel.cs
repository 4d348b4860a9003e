/*
 * Backs the compact tuning screen: it reads overclocking and automatic-overclock support from the
 * novice tuning manager, wraps the ratio, voltage-offset and efficient-ratio tuning controls in
 * range view models (merging all per-core voltage offsets into one aggregate control), and builds
 * gauge view models for whichever monitors resolve. Control update events and the
 * automatic-overclock activation events are attached only while the display mode is the compact
 * view, and detached when it leaves. A user edit flows from a control's update event through the
 * legal-disclaimer check into HasTuningChanges, which together with the exclusive executor drives
 * the Apply button. Toggling automatic overclock runs inside that executor and is released by
 * FinishISOToggle, either straight away on a failed result or later from the manager's activation
 * and deactivation events. Entering the benchmarking navigation mode locks the tuning controls and
 * both guarded commands until another mode is chosen.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IntelOverclockingSDK.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.Utilities;
using PerfTune.Views.Modals;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;


namespace PerfTune.ViewModels
{
    public class CompactGuiViewModel : ViewModelBase<CompactGuiViewModel>
    {
        /// <summary>
        /// One static instance is shared by every instance of this view model. It is added as a
        /// possible value of the aggregate voltage control and assigned as its active, default or
        /// proposed value whenever the member controls disagree.
        /// </summary>
        private static TuningValue MULTIPLE_VALUES = new TuningValue { Display = Constants.TuningControlUndefinedDisplayValue, Value = (decimal)Constants.TuningControlUndefinedValue };
        /// <summary>
        /// Created once in the constructor, and this same handler is both added to and removed from
        /// every active control in RegisterEventListeners.
        /// </summary>
        private EventHandler _tuningControlEventHandler;

        /// <summary>
        /// Each gauge visibility starts collapsed and is changed only by SetupMonitors once it
        /// knows whether the matching monitor resolves.
        /// </summary>
        public Visibility MaxPcoreFrequencyMonitorVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility MaxEcoreFrequencyMonitorVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility CoreTemperatureMonitorVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility PackageEnergyMonitorVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility CpuUtilizationMonitorVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility MemorySpeedMonitorVisibility { get; private set; } = Visibility.Collapsed;

        public Visibility ThermalThrottleMonitorVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility PowerLimitThrottleMonitorVisibility { get; private set; } = Visibility.Collapsed;

        public GaugeMonitorViewModel MaxPcoreFrequencyMonitorVM { get; private set; }
        public GaugeMonitorViewModel MaxEcoreFrequencyMonitorVM { get; private set; }
        public GaugeMonitorViewModel PackageEnergyMonitorVM { get; private set; }
        public GaugeMonitorViewModel CoreTemperatureMonitorVM { get; private set; }
        public GaugeMonitorViewModel CpuUtilizationMonitorVM { get; private set; }
        public GaugeMonitorViewModel MemorySpeedMonitorVM { get; private set; }

        /// <summary>
        /// The setter also raises IsApplyButtonEnabled, because that property has no field of its
        /// own and is computed from this value.
        /// </summary>
        public bool HasTuningChanges
        {
            get { return _hasTuningChanges; }
            private set
            {
                _hasTuningChanges = value;
                NotifyPropertyChanged("HasTuningChanges");
                NotifyPropertyChanged("IsApplyButtonEnabled");
            }
        }

        /// <summary>
        /// Only IsApplyButtonEnabled depends on the executor's state, so it is the only
        /// notification raised here when a toggle starts or ends.
        /// </summary>
        private void _toggleIsoExecutor_ExecutionStatusChanged()
        {
            NotifyPropertyChanged("IsApplyButtonEnabled");
        }
        /// <summary>
        /// Apply stays disabled while an automatic-overclock toggle is running, even if there are
        /// pending changes.
        /// </summary>
        public bool IsApplyButtonEnabled
        {
            get { return HasTuningChanges && !_toggleIsoExecutor.IsExecuting(); }
        }

        public bool IsRevertButtonEnabled
        {
            get
            {
                return _isRevertButtonEnabled;
            }
            private set
            {
                _isRevertButtonEnabled = value;
                NotifyPropertyChanged("IsRevertButtonEnabled");
            }
        }

        /// <summary>
        /// Both CanLoadAdvancedView and CanToggleIsoExecute read this flag, so the setter asks both
        /// commands to re-query CanExecute.
        /// </summary>
        public bool IsIsoToggleEnabled
        {
            get
            {
                return _isIsoToggleEnabled;
            }

            private set
            {
                _isIsoToggleEnabled = value;
                if (IsIsoSupported)
                {
                    // Only when automatic overclock is supported does this flag also gate Revert
                    // and the tuning controls. For example, enabling the toggle while automatic
                    // overclock is active still leaves both disabled, because the result is value
                    // && !IsIsoActive.
                    IsRevertButtonEnabled = AreTuningControlsEnabled = value && !IsIsoActive;
                }
                __ToggleIsoCommand?.InvokeCanExecuteChangedFromNonUIThread();
                __AdvancedButtonCommand?.InvokeCanExecuteChangedFromNonUIThread();
                NotifyPropertyChanged("IsIsoToggleEnabled");
            }
        }

        /// <summary>
        /// The setter always forces AreTuningControlsEnabled to the opposite of the new value, so
        /// any code that wants a different enable state must assign it after this property.
        /// </summary>
        public bool IsIsoActive
        {
            get
            {
                return _isIsoActive;
            }
            set
            {
                _isIsoActive = value;
                AreTuningControlsEnabled = !value;
                NotifyPropertyChanged("IsIsoActive");
            }
        }

        /// <summary>
        /// Assigning this property also makes both guarded commands re-query their CanExecute
        /// state.
        /// </summary>
        public bool AreTuningControlsEnabled
        {
            get
            {
                return _areTuningControlsEnabled;
            }
            set
            {
                _areTuningControlsEnabled = value;
                __ToggleIsoCommand?.InvokeCanExecuteChangedFromNonUIThread();
                __AdvancedButtonCommand?.InvokeCanExecuteChangedFromNonUIThread();
                NotifyPropertyChanged("AreTuningControlsEnabled");
            }
        }

        public string IsoStatus
        {
            get
            {
                return _isoStatus;
            }

            private set
            {
                _isoStatus = value;
                NotifyPropertyChanged("IsoStatus");
            }
        }

        public string IsoButtonLabel
        {
            get
            {
                return _isoButtonLabel;
            }

            private set
            {
                _isoButtonLabel = value;
                NotifyPropertyChanged("IsoButtonLabel");
            }
        }

        /// <summary>
        /// Turning the flag on disables the tuning controls and Revert. Turning it off restores
        /// them only while automatic overclock is inactive: the controls follow overclocking
        /// support, and Revert is enabled unless the default profile is active.
        /// </summary>
        private bool IsBenchmarkRunning
        {
            get
            {
                return _isBenchmarkRunning;
            }
            set
            {
                if (value)
                {
                    AreTuningControlsEnabled = IsRevertButtonEnabled = false;
                }
                else if (!IsIsoActive)
                {
                    AreTuningControlsEnabled = IsOCSupported;
                    IsRevertButtonEnabled = !_tuningManager.IsDefaultProfileActive(false);
                }
                // The field is stored before the commands are refreshed, so CanLoadAdvancedView
                // and CanToggleIsoExecute read the new value when they re-query.
                _isBenchmarkRunning = value;
                __ToggleIsoCommand?.InvokeCanExecuteChangedFromNonUIThread();
                __AdvancedButtonCommand?.InvokeCanExecuteChangedFromNonUIThread();
            }
        }

        public bool IsIsoSupported { get; private set; }
        public bool IsOCSupported { get; private set; }

        public RangeControlViewModel RatioControlViewModel { get; private set; }
        public RangeControlViewModel VoltageOffsetControlViewModel { get; private set; }
        public RangeControlViewModel EfficientRatioControlViewModel { get; private set; }
        public PowerCurrentControlViewModel PowerLimitControlViewModel { get; private set; }

        public ICommand ApplyButtonCommand { get; set; }
        public ICommand DiscardButtonCommand { get; set; }
        public ICommand RevertButtonCommand { get; set; }
        /// <summary>
        /// Exposed only as ICommand, while the backing fields keep the ParameterlessCommand type so
        /// the setters above can call InvokeCanExecuteChangedFromNonUIThread.
        /// </summary>
        public ICommand AdvancedButtonCommand { get => __AdvancedButtonCommand; }
        public ICommand ToggleIsoCommand { get => __ToggleIsoCommand; }

        /// <summary>
        /// Made visible only in SetupISO, when automatic overclock is supported.
        /// </summary>
        public Visibility ShowISO
        {
            get;
            private set;
        } = Visibility.Collapsed;

        public Visibility ShowRatioControl
        {
            get;
            private set;
        } = Visibility.Collapsed;

        public Visibility ShowVoltageOffsetControl
        {
            get;
            private set;
        } = Visibility.Collapsed;

        public Visibility ShowEfficientRatioControl
        {
            get;
            private set;
        } = Visibility.Collapsed;

        public Visibility ShowPowerLimitCheckbox
        {
            get;
            private set;
        } = Visibility.Collapsed;

        /// <summary>
        /// True while the compact view is shown. RegisterEventListeners reads it to decide whether
        /// to attach or detach.
        /// </summary>
        private bool _isCompactGuiActive = false;
        private bool _hasTuningChanges = false;
        private bool _isIsoActive = false;
        /// <summary>
        /// Set when the disclaimer is declined during a running operation. Until
        /// DiscardOnOperationFinish clears it, checkLegal stops prompting.
        /// </summary>
        private bool _skipLegalUntilOperationComplete = false;
        private bool _isRevertButtonEnabled;
        private bool _isIsoToggleEnabled;
        private bool _areTuningControlsEnabled;
        private bool _isBenchmarkRunning;
        private string _isoStatus = "";
        /// <summary>
        /// The initial label matches the inactive state. SetupISO and HandleOptimizeResults switch
        /// it between the two texts.
        /// </summary>
        private string _isoButtonLabel = "Automatic Overclock";
        /// <summary>
        /// These managers are resolved in field initializers, which run before the constructor
        /// body, so the container must already hold their registrations when this view model is
        /// created.
        /// </summary>
        private INoviceTuningManager _noviceTuningManager = IoC.Resolve<INoviceTuningManager>();
        private IStateManager _stateManager = IoC.Resolve<IStateManager>();
        private IManualTuningManager _tuningManager = IoC.Resolve<IManualTuningManager>();
        private IMonitoringManager _monitorManager = IoC.Resolve<IMonitoringManager>();
        private IOperationNotifier _operationNotifier = IoC.Resolve<IOperationNotifier>();

        private TuningControl _ratioTuningControl = null;
        private TuningControl _voltageOffsetTuningControl = null;
        private TuningControl _efficientRatioTuningControl = null;

        /// <summary>
        /// Every control whose update event is watched while the compact view is active and whose
        /// active and proposed values CheckHasChanges compares. It holds the per-core voltage
        /// controls as well as the aggregate built from them.
        /// </summary>
        private List<TuningControl> _activeTuningControls = new List<TuningControl>();
        private List<TuningControl> _activePCoreVoltageOffsetControls = new List<TuningControl>();
        private List<TuningControl> _activeECoreVoltageOffsetControls = new List<TuningControl>();
        /// <summary>
        /// The view models refreshed by UpdateActiveValues after a toggle finishes. The power-limit
        /// view model is not in this list.
        /// </summary>
        private List<RangeControlViewModel> _activeTuningVMs = new List<RangeControlViewModel>();
        private ParameterlessCommand __AdvancedButtonCommand;
        private ParameterlessCommand __ToggleIsoCommand;

        /// <summary>
        /// Serialises automatic-overclock toggles. Execute starts a run, and only EndExecute in
        /// FinishISOToggle ends it, which also gates Apply and LoadAdvancedView.
        /// </summary>
        private ExclusiveExecutor _toggleIsoExecutor = new ExclusiveExecutor();

        /// <summary>
        /// The order of the setup calls matters. SetupViewModels needs the controls fetched by
        /// SetupTuningControls, and SetupMonitors reads the ratio control. The commands are created
        /// first because SetupISO assigns IsIsoToggleEnabled, whose setter refreshes them.
        /// </summary>
        public CompactGuiViewModel() : base()
        {
            ApplyButtonCommand = new ParameterlessCommand(this.ApplyChanges, () => true);
            DiscardButtonCommand = new ParameterlessCommand(this.DiscardChanges, () => true);
            RevertButtonCommand = new ParameterlessCommand(this.RevertToDefaults, () => true);
            __AdvancedButtonCommand = new ParameterlessCommand(this.LoadAdvancedView, CanLoadAdvancedView);
            __ToggleIsoCommand = new ParameterlessCommand(this.ToggleIsoExecute, CanToggleIsoExecute);

            IoC.Resolve<IPrimaryDisplayViewModel>().OnViewModeChanged += this.OnViewModeChange;
            IoC.Resolve<INavigationViewModel>().OnNavigationModeChanged += this.OnNavigationModeChange;
            _tuningManager.OnTuningStateChanged += OnTuningStateChanged;
            _toggleIsoExecutor.ExecutionStatusChanged += _toggleIsoExecutor_ExecutionStatusChanged;
            // Stored here so that the handler attached in RegisterEventListeners is the same one
            // detached later.
            _tuningControlEventHandler = new EventHandler(this.OnTuningControlUpdate);

            SetupISO();
            SetupTuningControls();
            SetupViewModels();
            SetupMonitors();
        }

        /// <summary>
        /// Runs at construction and again each time the compact view is entered, refreshing support
        /// and active state. If overclocking is unsupported, AreTuningControlsEnabled is not
        /// assigned here and keeps its earlier value, which is false on first run.
        /// </summary>
        private void SetupISO()
        {
            IsOCSupported = _noviceTuningManager.CheckOCSupported("OverclockingIsEnabled");
            if (IsOCSupported)
            {
                IsIsoSupported = _noviceTuningManager.CheckSpeedOptimizerSupported();
                if (IsIsoSupported)
                {
                    ShowISO = Visibility.Visible;
                    // This setter runs while IsIsoActive still holds its previous value. The
                    // explicit AreTuningControlsEnabled assignments below override what it
                    // derived, once the real state is known.
                    IsIsoToggleEnabled = true;
                    var result = _noviceTuningManager.IsSystemOptimized();
                    // Both ALREADY_OPTIMIZED and IS_OPTIMIZED count as active; every other result
                    // counts as inactive.
                    IsIsoActive = result == Constants.SPEED_OPTIMIZER_RESULT.ALREADY_OPTIMIZED ||
                        result == Constants.SPEED_OPTIMIZER_RESULT.IS_OPTIMIZED;
                    if (IsIsoActive)
                    {
                        IsoButtonLabel = "Turn Off Automatic OC";
                        AreTuningControlsEnabled = false;
                    }
                    else
                    {
                        IsoButtonLabel = "Automatic Overclock";
                        AreTuningControlsEnabled = true;
                    }
                }
                else
                {
                    AreTuningControlsEnabled = true;
                }
            }
            else
            {
                IsIsoSupported = false;
            }
            // Revert is offered only when a non-default profile is loaded and automatic overclock
            // is off.
            IsRevertButtonEnabled = !_tuningManager.IsDefaultProfileActive(false) && !IsIsoActive;
        }



        /// <summary>
        /// Fetches the novice controls by fixed ids. A null result means the manager lacks that
        /// control, and SetupViewModels then leaves its UI collapsed.
        /// </summary>
        private void SetupTuningControls()
        {
            _ratioTuningControl = _noviceTuningManager.GetNoviceControl(3489660933u.ToString());
            _voltageOffsetTuningControl = _noviceTuningManager.GetNoviceControl(ControlIdHelper.ProcessorCoreVoltageOffset[0].ToString());
            if (_voltageOffsetTuningControl != null)
            {
                // A new TuningControl is built from the first per-core voltage control. This new
                // object is the one SetupViewModels later renames, re-ranges and turns into the
                // aggregate.
                _voltageOffsetTuningControl = new TuningControl(_voltageOffsetTuningControl);

            }
            _efficientRatioTuningControl = _noviceTuningManager.GetNoviceControl(3489660934u.ToString());

        }


        /// <summary>
        /// Flattens every control's possible display strings, groups equal strings and keeps those
        /// whose count equals the number of controls. For example, A {"-0.1 V","0 V"} and B {"0
        /// V","0.1 V"} give just "0 V" (count 2 == 2). Groups keep first-appearance order, and an
        /// empty input list gives an empty result. It counts occurrences rather than controls, so
        /// it relies on no control listing the same display twice.
        /// </summary>
        private List<string> AggregatePerCoreTunningHelper(List<TuningControl> tc)
        {
            List<string> aggregatedResult = tc.SelectMany(obj => obj.PossibleValues.Select(x => x.Display)).GroupBy(value => value)
                                                            .Where(group => group.Count() == tc.Count)
                                                            .Select(group => group.Key).
                                                            ToList();
            return aggregatedResult;
        }

        /// <summary>
        /// Builds view models in the order ratio, voltage offset, efficient ratio, power limit.
        /// Each control that exists is made visible, added to the watched controls, and, apart from
        /// power limit, added to the refreshed view models.
        /// </summary>
        private void SetupViewModels()
        {
            if (_ratioTuningControl != null)
            {
                ShowRatioControl = Visibility.Visible;
                RatioControlViewModel = new RangeControlViewModel(_ratioTuningControl);
                _activeTuningControls.Add(_ratioTuningControl);
                _activeTuningVMs.Add(RatioControlViewModel);
            }

            if (_voltageOffsetTuningControl != null)
            {
                TuningControl currentControl;
                // Collects per-core controls in id order and stops at the first id the manager
                // lacks, so a gap ends the list even if later ids exist.
                foreach (uint cid in ControlIdHelper.ProcessorCoreVoltageOffset)
                {
                    currentControl = _noviceTuningManager.GetNoviceControl(cid.ToString());
                    if (currentControl != null)
                    {
                        _activePCoreVoltageOffsetControls.Add(currentControl);
                    }
                    else
                    {
                        break;
                    }
                }

                foreach (uint cid in ControlIdHelper.EfficientCoreVoltageOffsets)
                {
                    currentControl = _noviceTuningManager.GetNoviceControl(cid.ToString());
                    if (currentControl != null)
                    {
                        _activeECoreVoltageOffsetControls.Add(currentControl);
                    }
                    else
                    {
                        break;
                    }
                }
                // The failure is only logged, and building continues with whatever controls were
                // found.
                if(!_activePCoreVoltageOffsetControls.Any() ||  !_activeECoreVoltageOffsetControls.Any())
                {
                    Logging.LogError("Error in allocating aggregate view model.");
                }

                var iterationTuningControls = new List<TuningControl>();
                iterationTuningControls.AddRange(_activePCoreVoltageOffsetControls);
                iterationTuningControls.AddRange(_activeECoreVoltageOffsetControls);
                ShowVoltageOffsetControl = Visibility.Visible;


                // The aggregate's range is limited to displays that every per-core control offers,
                // so any value picked from it is valid for all cores.
                List<string> aggregatedResult = AggregatePerCoreTunningHelper(iterationTuningControls); // A list of strings of common Params if all the controls have the same possible values.
                List<TuningValue> voltageRangeItems = _voltageOffsetTuningControl.PossibleValues;
                List<TuningValue> filteredVoltageRange = new List<TuningValue>();

                // Pairs position i of the first per-core control's possible values with the i-th
                // common display, and stops at the shorter of the two lists.
                for (int i = 0; i < voltageRangeItems.Count; i++)
                {
                    if (i >= aggregatedResult.Count)
                    {
                        break;
                    }
                    TuningValue newItem = new TuningValue(voltageRangeItems[i]);
                    // Remove " V" from string
                    string filteredUnit = aggregatedResult[i].Replace(" V", "");
                    // The shown text keeps its unit. Only Value is replaced with the parsed
                    // number.
                    newItem.Display = aggregatedResult[i];
                    if (decimal.TryParse(filteredUnit, out decimal value))
                    {  // Assign parsed decimal value
                        newItem.Value = value;
                    }
                    else
                    {
                        // Handle invalid decimal values
                        Log.LogInformation("Invalid decimal value: {newValue.Value} for Aggregate Range View.");
                    }
                    filteredVoltageRange.Add(newItem);
                }

                // The sentinel is appended last, so the range ends with an entry that stands for
                // differing per-core values.
                _voltageOffsetTuningControl.PossibleValues = filteredVoltageRange;
                _voltageOffsetTuningControl.PossibleValues.Add(MULTIPLE_VALUES);

                _voltageOffsetTuningControl.Name = "Core Voltage Offset";
                _voltageOffsetTuningControl.Description = "This offset is applied to the Core domain’s requested voltage at all times. On many platforms it is tied to the Cache domain, and in those cases, whichever is set to the larger value will be applied.";
                // The aggregate's id is every member id joined with commas, for example members
                // "a" and "b" give "a,b".
                _voltageOffsetTuningControl.Id = String.Join(",", iterationTuningControls.Select(c => c.Id).ToArray());


                // Distinct in this case does not search for the values that appear in each list, but for the values that',
                // are different from each other. So we will set the VM as multi if the list of distinct values is
                // greater than one.
                var distinctActiveValues = iterationTuningControls.Select(x => x.ActiveValue).Distinct();
                // When all members share one active value, that value is used. Otherwise the
                // sentinel is used. For example, active values 0, 0 and -0.05 give two distinct
                // values, so the result is MULTIPLE_VALUES. Default and proposed values below
                // follow the same rule.
                _voltageOffsetTuningControl.ActiveValue = distinctActiveValues.Count() > 1 ? MULTIPLE_VALUES : distinctActiveValues.First();

                var distinctDefaultValues = iterationTuningControls.Select(x => x.DefaultValue).Distinct();
                _voltageOffsetTuningControl.DefaultValue = distinctDefaultValues.Count() > 1 ? MULTIPLE_VALUES : distinctDefaultValues.First();

                var distinctProposedValues = iterationTuningControls.Select(x => x.ProposedValue).Distinct();
                _voltageOffsetTuningControl.ProposedValue = distinctProposedValues.Count() > 1 ? MULTIPLE_VALUES : distinctProposedValues.First();
                // The aggregate view model receives both the member controls and the merged
                // control.
                VoltageOffsetControlViewModel = new AggregateRangeControlViewModel(iterationTuningControls, _voltageOffsetTuningControl);

                // Both the members and the aggregate are watched, so an update on either side
                // reaches OnTuningControlUpdate and is counted in CheckHasChanges.
                _activeTuningControls.AddRange(iterationTuningControls);
                _activeTuningControls.Add(_voltageOffsetTuningControl);
                _activeTuningVMs.Add(VoltageOffsetControlViewModel);
            }

            if (_efficientRatioTuningControl != null)
            {
                ShowEfficientRatioControl = Visibility.Visible;
                EfficientRatioControlViewModel = new RangeControlViewModel(_efficientRatioTuningControl);
                _activeTuningControls.Add(_efficientRatioTuningControl);
                _activeTuningVMs.Add(EfficientRatioControlViewModel);
            }

            // The power-limit view model is always created, but its controls join the watched list
            // only when it reports having any.
            PowerLimitControlViewModel = new PowerCurrentControlViewModel();
            if (PowerLimitControlViewModel.HasPowerCurrentControls)
            {
                ShowPowerLimitCheckbox = Visibility.Visible;
                _activeTuningControls.AddRange(PowerLimitControlViewModel.Controls);
            }
        }

        /// <summary>
        /// Each gauge is built only when its monitor id resolves. When a monitor is missing, the
        /// frequency and temperature gauges are collapsed, while package energy, utilization and
        /// memory speed are hidden, which in WPF keeps their layout space.
        /// </summary>
        private void SetupMonitors()
        {
            BasicMonitor tempMonitor = _monitorManager.GetMonitorById(MonitorIdHelper.ThermalThrottling.ToString());
            BasicMonitor powerLimitMonitor = _monitorManager.GetMonitorById(MonitorIdHelper.PowerLimitThrottling.ToString());

            BasicMonitor maxPcoreFrequencyMonitor = _monitorManager.GetMonitorById(1010u.ToString());
            if (maxPcoreFrequencyMonitor != null)
            {
                // The gauge maximum is 3 without a ratio control. Otherwise it is the ratio's
                // active value × 0.1, for example 50 gives 5.0.
                double max = 3;
                if (_ratioTuningControl != null)
                    max = (double)_ratioTuningControl.ActiveValue.Value * 0.1;
                MaxPcoreFrequencyMonitorVM = new GaugeMonitorViewModel(maxPcoreFrequencyMonitor, 0, max);

                MaxPcoreFrequencyMonitorVisibility = Visibility.Visible;
                // Re-derives the gauge maximum whenever the ratio control raises OnUpdateValues.
                // This subscription is made once here and stays attached across view-mode changes.
                if (_ratioTuningControl != null)
                    _ratioTuningControl.OnUpdateValues += (sender, e) => MaxPcoreFrequencyMonitorVM.UpdateMaxValue((double)_ratioTuningControl.ActiveValue.Value * 0.1);
            }
            else
            {
                MaxPcoreFrequencyMonitorVisibility = Visibility.Collapsed;
            }

            BasicMonitor maxEcoreFrequencyMonitor = _monitorManager.GetMonitorById(1011u.ToString());
            if (maxEcoreFrequencyMonitor != null)
            {
                double max = 3;
                // This maximum is derived from the ratio control in the same way as the gauge
                // above.
                if (_ratioTuningControl != null)
                    max = (double)_ratioTuningControl.ActiveValue.Value * 0.1;
                MaxEcoreFrequencyMonitorVM = new GaugeMonitorViewModel(maxEcoreFrequencyMonitor, 0, max);

                MaxEcoreFrequencyMonitorVisibility = Visibility.Visible;
                // This gauge's maximum is likewise tied to the ratio control's OnUpdateValues
                // event.
                if (_ratioTuningControl != null)
                    _ratioTuningControl.OnUpdateValues += (sender, e) => MaxEcoreFrequencyMonitorVM.UpdateMaxValue((double)_ratioTuningControl.ActiveValue.Value * 0.1);
            }
            else
            {
                MaxEcoreFrequencyMonitorVisibility = Visibility.Collapsed;
            }

            BasicMonitor CoreTemperatureMonitor = _monitorManager.GetMonitorById(2701131777u.ToString());
            if (CoreTemperatureMonitor != null)
            {
                CoreTemperatureMonitorVM = new GaugeMonitorViewModel(CoreTemperatureMonitor);
                CoreTemperatureMonitorVisibility = Visibility.Visible;
                // The temperature gauge is linked to the thermal throttling monitor only when that
                // monitor resolved.
                if (tempMonitor != null)
                {
                    CoreTemperatureMonitorVM.SetThrottleMonitor(tempMonitor);
                }
            }
            else
            {
                CoreTemperatureMonitorVisibility = Visibility.Collapsed;
            }


            BasicMonitor PackageEnergyMonitor = _monitorManager.GetMonitorById(1000u.ToString());
            if (PackageEnergyMonitor != null)
            {
                PackageEnergyMonitorVM = new GaugeMonitorViewModel(PackageEnergyMonitor);
                PackageEnergyMonitorVisibility = Visibility.Visible;
                // The package energy gauge is linked to the power-limit throttling monitor only
                // when that monitor resolved.
                if (powerLimitMonitor != null)
                {
                    PackageEnergyMonitorVM.SetThrottleMonitor(powerLimitMonitor);
                }
            }
            else
            {
                PackageEnergyMonitorVisibility = Visibility.Hidden;
            }


            BasicMonitor CpuUtilizationMonitor = _monitorManager.GetMonitorById(1008u.ToString());
            if (CpuUtilizationMonitor != null)
            {

                CpuUtilizationMonitorVM = new GaugeMonitorViewModel(CpuUtilizationMonitor);
                CpuUtilizationMonitorVisibility = Visibility.Visible;
            }
            else
            {
                CpuUtilizationMonitorVisibility = Visibility.Hidden;
            }


            BasicMonitor MemorySpeedMonitor = _monitorManager.GetMonitorById(17u.ToString());
            if (MemorySpeedMonitor != null)
            {
                MemorySpeedMonitorVM = new GaugeMonitorViewModel(MemorySpeedMonitor);
                MemorySpeedMonitorVisibility = Visibility.Visible;
            }
            else
            {
                MemorySpeedMonitorVisibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// One method handles both directions, chosen by _isCompactGuiActive, so callers must set
        /// that flag before calling it.
        /// </summary>
        private void RegisterEventListeners()
        {
            if (_isCompactGuiActive)
            {
                _noviceTuningManager.OnIsoActivation += _noviceTuningManager_OnIsoActivation;
                _noviceTuningManager.OnIsoDeactivation += _noviceTuningManager_OnIsoDeactivation;
                foreach (var tuningControl in _activeTuningControls)
                    tuningControl.OnUpdateValues += _tuningControlEventHandler;
                PowerLimitControlViewModel.RegisterEventListeners();
            }
            else
            {
                _noviceTuningManager.OnIsoActivation -= _noviceTuningManager_OnIsoActivation;
                _noviceTuningManager.OnIsoDeactivation -= _noviceTuningManager_OnIsoDeactivation;
                foreach (var tuningControl in _activeTuningControls)
                    tuningControl.OnUpdateValues -= _tuningControlEventHandler;
                PowerLimitControlViewModel.UnregisterEventListeners();
            }
        }
        /// <summary>
        /// Returns true when the watchdog is supported or its warning is suppressed. Otherwise it
        /// shows a modal warning and returns the dialog's Continue choice.
        /// </summary>
        private bool CheckWatchDogTimer()
        {
            bool retval = true;
            if (!IoC.Resolve<IPerfTuneService>().IsWatchdogSupported)
            {
                Logging.LogWarning("Watchdog not supported on apply");
                string SUPPRESS_WATCHDOG_MESSAGE_KEY = "SuppressWarnWatchdog";
                // A missing key reads as false, so the warning appears until the user suppresses
                // it.
                var suppressMessage = _stateManager.GetBoolState(SUPPRESS_WATCHDOG_MESSAGE_KEY).GetValueOrDefault();
                if (!suppressMessage)
                {
                    var watchdogMessage = new WatchdogDisabledWindow();
                    watchdogMessage.Owner = Application.Current.MainWindow;
                    watchdogMessage.ShowDialog();
                    // The suppress choice is saved whether or not the user continues.
                    if (watchdogMessage.Suppress)
                    {
                        _stateManager.UpdateState(SUPPRESS_WATCHDOG_MESSAGE_KEY, true);
                    }
                    retval = watchdogMessage.Continue;
                }
            }
            return retval;
        }
        /// <summary>
        /// Changes are sent to the tuning manager only if the watchdog check allows continuing.
        /// </summary>
        private void ApplyChanges()
        {
            if (CheckWatchDogTimer())
            {
                DisplayWaitCursor(true);
                _tuningManager.ApplyChanges(false, false);
                DisplayWaitCursor(false);
            }
        }

        /// <summary>
        /// Wrapping the discard in Start and FinishOperation lets IsOperating report it to other
        /// handlers, and the finally block ends the operation even if the discard throws.
        /// </summary>
        private void DiscardChanges()
        {
            DisplayWaitCursor(true);
            _operationNotifier.StartOperation(TuningOperation.Discard);
            try { _tuningManager.DiscardChanges(); }
            finally { _operationNotifier.FinishOperation(); }
            DisplayWaitCursor(false);
        }

        /// <summary>
        /// Revert is disabled only when loading the default profile reports success. On failure it
        /// stays as it was.
        /// </summary>
        private void RevertToDefaults()
        {
            DisplayWaitCursor(true);
            if (_tuningManager.LoadDefaultProfile())
            {
                IsRevertButtonEnabled = false;
            }
            DisplayWaitCursor(false);
        }

        /// <summary>
        /// Does nothing while a toggle runs. With pending changes the user must agree to discard
        /// them. A false or null answer both cancel, because the result is compared with == true.
        /// </summary>
        private void LoadAdvancedView()
        {
            if (_toggleIsoExecutor.IsExecuting())
            {
                return;
            }
            if (_tuningManager.GetProposedChangesCount() > 0)
            {
                IInputManager inputManager = IoC.Resolve<IInputManager>();
                IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                if (inputManager.MessageBoxYesNo(messageBox, "Proposed Changes", "You have proposed tuning changes. Click Discard Changes to continue to Advanced View or Cancel.", "Discard Changes", "Cancel", false) == true)
                {
                    _operationNotifier.StartOperation(TuningOperation.Discard);
                    try { _tuningManager.DiscardChanges(); }
                    finally { _operationNotifier.FinishOperation(); }
                }
                else
                {
                    return;
                }
            }
            IoC.Resolve<IPrimaryDisplayViewModel>().ChangeDisplayMode(DisplayMode.All);
        }

        /// <summary>
        /// Allowed when automatic overclock is unsupported or its toggle is idle, and no benchmark
        /// is running.
        /// </summary>
        private bool CanLoadAdvancedView()
        {
            return (!IsIsoSupported || IsIsoToggleEnabled) && !IsBenchmarkRunning;
        }

        /// <summary>
        /// The toggle is allowed only when it is enabled and no benchmark is running.
        /// </summary>
        private bool CanToggleIsoExecute()
        {
            return IsIsoToggleEnabled && !IsBenchmarkRunning;
        }

        /// <summary>
        /// Stops if CheckIsoWarning returns false. When proposed changes exist, the toggle runs
        /// only after the user agrees to discard them, and the discard completes before ToggleIso
        /// starts.
        /// </summary>
        private void ToggleIsoExecute()
        {
            if (!_noviceTuningManager.CheckIsoWarning())
            {
                return;

            }
            if (_tuningManager.GetProposedChangesCount() == 0)
            {
                _toggleIsoExecutor.Execute(ToggleIso);
            }
            else
            {
                IInputManager inputManager = IoC.Resolve<IInputManager>();
                IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                if (inputManager.MessageBoxYesNo(messageBox, "Proposed Changes", "You have proposed tuning changes. Click Discard Changes to continue to with Automatic Overclock or Cancel to return to Manual Tuning.", "Discard Changes", "Cancel", false) == true)
                {
                    _operationNotifier.StartOperation(TuningOperation.Discard);
                    try { _tuningManager.DiscardChanges(); }
                    finally { _operationNotifier.FinishOperation(); }
                    _toggleIsoExecutor.Execute(ToggleIso);
                }
            }
        }

        /// <summary>
        /// Runs inside the executor. It disables the toggle, switches navigation to the optimizer
        /// mode and shows the wait cursor. Turning on needs no confirmation, while turning off asks
        /// the user first.
        /// </summary>
        private void ToggleIso(ExclusiveExecutor executor)
        {
            Constants.SPEED_OPTIMIZER_RESULT optimizeResults = Constants.SPEED_OPTIMIZER_RESULT.UNSPECIFIED_FAILURE;
            // Stays false unless the user declines to turn automatic overclock off, in which case
            // no result is handled.
            bool hasCanceled = false;
            IsIsoToggleEnabled = false;
            INavigationViewModel navigationVM = IoC.Resolve<INavigationViewModel>();
            navigationVM.SetNavigationMode(NavigationMode.SpeedOptimizer);
            DisplayWaitCursor(true);

            try
            {
                if (!IsIsoActive)
                {
                    optimizeResults = _noviceTuningManager.TurnOnSpeedOptimizer(IsoType.Aggressive);
                }
                else
                {
                    IInputManager inputManager = IoC.Resolve<IInputManager>();
                    IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                    var turnOffIsoConfirm = inputManager.MessageBoxYesNo(messageBox, "Intel® Speed Optimizer 2.0", "Turning off Intel® Speed Optimizer 2.0 will revert your overclocking settings back to the state it was before Intel® Speed Optimizer 2.0 was turned on. Do you want to continue?", "Yes", "No", false);
                    if (turnOffIsoConfirm.GetValueOrDefault())
                    {
                        DisplayWaitCursor(true);
                        optimizeResults = _noviceTuningManager.TurnOffSpeedOptimizer();
                    }
                    else
                    {
                        hasCanceled = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError($"{e}Exception in RunSpeedOptimizer");
            }
            finally
            {
                // !IsIsoActive is evaluated before HandleOptimizeResults changes the state, so it
                // gives the requested direction.
                if (!hasCanceled)
                    HandleOptimizeResults(optimizeResults, !IsIsoActive);
                // A successful result leaves the executor running until the manager raises
                // OnIsoActivation or OnIsoDeactivation. On cancel or exception the result keeps
                // its UNSPECIFIED_FAILURE starting value, and whether FinishISOToggle runs then
                // depends on IndicatesISOAppliedSuccessfully for that value.
                if (!optimizeResults.IndicatesISOAppliedSuccessfully())
                    FinishISOToggle();
            }
        }

        /// <summary>
        /// These handlers are attached only while the compact view is active, and both finish a
        /// toggle the same way.
        /// </summary>
        private void _noviceTuningManager_OnIsoDeactivation(object sender, EventArgs e)
        {
            FinishISOToggle();
        }

        private void _noviceTuningManager_OnIsoActivation(object sender, EventArgs e)
        {
            FinishISOToggle();
        }

        /// <summary>
        /// The executor is ended before IsIsoToggleEnabled is set, so the toggle setter re-enables
        /// Revert and the controls from the settled IsIsoActive value, and Apply is refreshed
        /// through the executor's status event.
        /// </summary>
        private void FinishISOToggle()
        {
            UpdateActiveValues();
            DisplayWaitCursor(false);
            _toggleIsoExecutor.EndExecute();
            IsIsoToggleEnabled = true;
            INavigationViewModel navigationVM = IoC.Resolve<INavigationViewModel>();
            navigationVM.SetNavigationMode(NavigationMode.All);
        }
        /// <summary>
        /// IS_OPTIMIZED, NOT_OPTIMIZED and ALREADY_OPTIMIZED are handled alike, with turnOn
        /// deciding whether the feature is marked on or off. IA_CORE_ONLY only sets a status text
        /// and leaves IsIsoActive unchanged. Every other result marks the feature inactive.
        /// Telemetry is reported for every handled result.
        /// </summary>
        private void HandleOptimizeResults(Constants.SPEED_OPTIMIZER_RESULT result, bool turnOn)
        {
            switch (result)
            {
                case Constants.SPEED_OPTIMIZER_RESULT.NOT_SUPPORTED:
                    IsoStatus = "Automatic Overclock not supported.";
                    IsIsoActive = false;
                    break;
                case Constants.SPEED_OPTIMIZER_RESULT.IS_OPTIMIZED:
                case Constants.SPEED_OPTIMIZER_RESULT.NOT_OPTIMIZED:
                case Constants.SPEED_OPTIMIZER_RESULT.ALREADY_OPTIMIZED:
                    if (turnOn)
                    {
                        IsoStatus = "";
                        IoC.Resolve<IPrimaryDisplayViewModel>().ChangeView(CurrentView.SpeedOptimizer);
                        IsoButtonLabel = "Turn Off Automatic OC";
                        // Setting IsIsoActive disables the tuning controls, and Revert is cleared
                        // after it.
                        IsIsoActive = true;
                        IsRevertButtonEnabled = false;
                    }
                    else
                    {
                        IsoStatus = "";
                        IsoButtonLabel = "Automatic Overclock";
                        IsIsoActive = false;
                        // After turning off, Revert depends on whether the default profile is
                        // active.
                        IsRevertButtonEnabled = !_tuningManager.IsDefaultProfileActive(false);
                    }
                    break;
                case Constants.SPEED_OPTIMIZER_RESULT.UNDERVOLT_FAILURE:
                    IsoStatus = "Automatic Overclock failed due to Undervolt Protection voltage limits.\nManual Tuning is currently active.";
                    IsIsoActive = false;
                    break;
                case Constants.SPEED_OPTIMIZER_RESULT.MULTIPLIER_FAILURE:
                    IsoStatus = "This platform does not support Turbo Tuning. Manual Tuning is currently active.";
                    IsIsoActive = false;
                    break;
                case Constants.SPEED_OPTIMIZER_RESULT.IA_CORE_ONLY:
                    IsoStatus = "Manual Tuning is currently active.";
                    break;
                default:
                    IsoStatus = "Automatic Overclock failed. Manual Tuning is currently active.";
                    IsIsoActive = false;
                    break;
            }
            _noviceTuningManager.ReportTelemetry(result, turnOn, "CompactView");
        }

        /// <summary>
        /// Returns true if the disclaimer was suppressed in saved state or accepted now. While
        /// _skipLegalUntilOperationComplete is set it returns the saved value without prompting. A
        /// refusal during a running operation schedules a discard for when that operation finishes.
        /// </summary>
        private bool checkLegal()
        {
            bool skipLegalDialog = _stateManager.GetBoolState("LegalSuppress").GetValueOrDefault();
            if (!skipLegalDialog && !_skipLegalUntilOperationComplete)
            {
                skipLegalDialog = IoC.Resolve<IPrimaryDisplayViewModel>().ShowLegalDisclaimer();
                if (!skipLegalDialog && _operationNotifier.IsOperating)
                {
                    _skipLegalUntilOperationComplete = true;
                    _operationNotifier.OperationFinished += DiscardOnOperationFinish;
                }
            }
            return skipLegalDialog;
        }

        /// <summary>
        /// Controls with an empty Id are ignored. When no watched control differs but the manager
        /// still counts proposed changes, those changes are discarded so both sides agree.
        /// </summary>
        private bool CheckHasChanges()
        {
            bool hasChanges = _activeTuningControls.Any(tc => tc.ActiveValue != tc.ProposedValue && !string.IsNullOrEmpty(tc.Id));
            if (!hasChanges && _tuningManager.GetProposedChangesCount() > 0)
            {
                _tuningManager.DiscardChanges();
            }
            return hasChanges;
        }

        /// <summary>
        /// Runs once: it discards, unsubscribes itself and clears the flag, so the next edit
        /// prompts for the disclaimer again.
        /// </summary>
        private void DiscardOnOperationFinish(TuningOperation operation, string tag, bool success)
        {
            DisplayWaitCursor(true);
            _tuningManager.DiscardChanges();
            DisplayWaitCursor(false);
            _operationNotifier.OperationFinished -= DiscardOnOperationFinish;
            _skipLegalUntilOperationComplete = false;
        }

        /// <summary>
        /// Ignored while a toggle is in progress. A changed value without disclaimer acceptance is
        /// discarded at once, unless an operation is running, in which case
        /// DiscardOnOperationFinish does it later. HasTuningChanges is recomputed only when no
        /// disclaimer refusal occurred.
        /// </summary>
        private void OnTuningControlUpdate(object sender, EventArgs e)
        {
            if (IsIsoSupported && !IsIsoToggleEnabled)
                return;
            TuningControl tc = (TuningControl)sender;
            if (tc.ActiveValue != tc.ProposedValue && !checkLegal())
            {
                if (!_operationNotifier.IsOperating)
                {
                    DisplayWaitCursor(true);
                    _tuningManager.DiscardChanges();
                    DisplayWaitCursor(false);
                }
            }
            else
                HasTuningChanges = CheckHasChanges();
        }

        /// <summary>
        /// Each view model in _activeTuningVMs is asked to re-read its values.
        /// </summary>
        private void UpdateActiveValues()
        {
            foreach (var tuningVM in _activeTuningVMs)
            {
                tuningVM.UpdateValues();
            }
        }

        /// <summary>
        /// Only apply operations refresh Revert. It stays disabled while automatic overclock is
        /// active.
        /// </summary>
        private void OnTuningStateChanged(object sender, EventArgs e)
        {
            if (_operationNotifier.ActiveOperation.IsApply())
            {
                IsRevertButtonEnabled = !_tuningManager.IsDefaultProfileActive(false) && !IsIsoActive;
            }
        }

        /// <summary>
        /// Entering the compact view reruns SetupISO and sets the flag before attaching listeners.
        /// Leaving it detaches them only if they were attached.
        /// </summary>
        private void OnViewModeChange(DisplayMode mode)
        {
            if (mode == DisplayMode.CompactGui)
            {
                SetupISO();
                _isCompactGuiActive = true;
                RegisterEventListeners();
            }
            else
            {
                if (_isCompactGuiActive)
                {
                    _isCompactGuiActive = false;
                    RegisterEventListeners();
                }
            }
        }
        /// <summary>
        /// Benchmarking mode sets the flag. Any other mode clears it only if it was set, so the
        /// restore logic in the IsBenchmarkRunning setter does not run on every navigation change.
        /// </summary>
        private void OnNavigationModeChange()
        {
            var newMode = IoC.Resolve<INavigationViewModel>().CurrentMode;
            if (newMode == NavigationMode.Novice_Benchmarking)
            {
                Log.LogImportant("Benchmark is running");
                IsBenchmarkRunning = true;
            }
            else if (IsBenchmarkRunning)
            {
                IsBenchmarkRunning = false;
            }
        }
    }
}
