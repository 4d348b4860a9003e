/*
 * Drives the novice tuning screen in two modes: when the speed optimizer is supported it shows the
 * ISO toggle and its status text, and otherwise it shows core, cache and efficient-core ratios as
 * GHz strings. The constructor resolves its managers from IoC, picks the ISO type, builds the
 * three range control view models and subscribes to tuning, navigation and display events that
 * recompute the display later. The toggle flows from ToggleIsoCommand through ToggleIsoExecute and
 * ValidateSpeedOptimizer into the exclusive executor, then ToggleIso, RunSpeedOptimizer,
 * FinishISOToggle and HandleSpeedOptimizerResults. IsIsoEnabled gates the command and IsIsoActive
 * picks the direction, and every step of the flow reads or rewrites both.
 */
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.Utilities;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace PerfTune.ViewModels
{
    public class NoviceTuningViewModel : ViewModelBase<NoviceTuningViewModel>, INoviceTuningViewModel
    {
        /// <summary>
        /// Control ids are kept as invariant-culture strings because GetNoviceControl looks
        /// controls up by string id, and the invariant culture keeps the digits free of locale
        /// formatting.
        /// </summary>
        private readonly string processorRatioControlId = 3489660933u.ToString(CultureInfo.InvariantCulture);
        private readonly string cacheRatioControlId = ControlIdHelper.RingRatioLimit.ToString(CultureInfo.InvariantCulture);
        private readonly string baseClockContolId = 1u.ToString(CultureInfo.InvariantCulture);
        private readonly string efficientRatioControlId = 3489660934u.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Replaced in CreateProcessorRatioControlViewModel by the manager's control, whose values
        /// are then overwritten from the last available turbo ratio control.
        /// </summary>
        private TuningControl ratioTuningControl = new TuningControl();
        private TuningControl efficientRatioTuningControl = new TuningControl();
        private IStateManager stateManager = IoC.Resolve<IStateManager>();
        private INoviceTuningManager noviceTuningManager = IoC.Resolve<INoviceTuningManager>();
        private IManualTuningManager tuningManager = IoC.Resolve<IManualTuningManager>();
        private INavigationViewModel navigationViewModel = IoC.Resolve<INavigationViewModel>();
        /// <summary>
        /// These three flags start true and are only ever cleared: by the constructor when the
        /// speed optimizer is supported, or by a Get*Frequency method that finds no control.
        /// </summary>
        private bool coreFreqVisibile = true;
        private bool cacheFreqVisibile = true;
        private bool efficientCoreFreqVisible = true;
        /// <summary>
        /// Records that entering benchmarking mode disabled the toggle, so OnNavigationModeChanged
        /// re-enables it only when it was the one that disabled it.
        /// </summary>
        private bool isoDisabledForBenchmark = false;
        private bool _isIsoEnabled;
        private Visibility speedOptimizerVisible = Visibility.Collapsed;
        private Visibility optimizedProcessorVisible = Visibility.Collapsed;

        private string speedOptimizerAvailableText = "Click to automatically overclock your processor.";
        private string speedOptimizerIsOnText = "Intel® Speed Optimizer 2.0 is turned on.";
        private string optimizedProcessorText = "This processor is already optimized at its default values.";
        private string ocDisabledText = "Overclocking is disabled on this system.";
        private string turboDisabledText = "Intel® Turbo Boost Technology is disabled on this system.";
        /// <summary>
        /// Its Execute result is written to IsIsoEnabled in ToggleIsoExecute, and FinishISOToggle
        /// calls EndExecute to release it.
        /// </summary>
        private ExclusiveExecutor _toggleIsoExecutor = new ExclusiveExecutor();

        /// <summary>
        /// Turbo ratio control ids as invariant strings; CreateProcessorRatioControlViewModel
        /// resolves each of these to find the last turbo ratio control.
        /// </summary>
        private List<string> turboCoreRatios = ControlIdHelper.CoreMaxTurboRatio.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList();
        private List<string> efficientCoreTurboCoreRatios = ControlIdHelper.EfficientCoreMaxTurboRatio.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList();

        /// <summary>
        /// Set to one second in the constructor and started only after a successful turn-on; the
        /// tick handler stops it, so it gives a single delayed refresh.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer postIsoRefreshTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// True only when the cache control is settable and the core ratio control is visible.
        /// </summary>
        public bool ProcessorCacheRatioVisibile { get; private set; } = false;
        public Visibility SpeedOptimizerButtonVisible { get; private set; } = Visibility.Visible;

        /// <summary>
        /// Switched between "Optimize Now" and "Turn Off" by CheckIfOptimized and
        /// HandleSpeedOptimizerResults; each change is followed by an explicit notification.
        /// </summary>
        public string IsoButtonLabel { get; private set; } = "Optimize Now";

        /// <summary>
        /// Order matters here: SelectedIsoType is set first so the manager's ISO ids match before
        /// IsoTuningControls is read, and the processor ratio view model is built before the cache
        /// one because the cache visibility depends on ProcessorCoreRatioVisibile.
        /// </summary>
        public NoviceTuningViewModel()
        {
            // A previously activated ISO type is restored only when the extreme type is available
            // and the status converts through FromAlreadyActivatedResult; otherwise the safest
            // type is used.
            IsExtremeISOAvailable = noviceTuningManager.CheckSpeedOptimizerSupported(IsoType.IsoTypeExtreme);
            if (IsExtremeISOAvailable &&
                noviceTuningManager.IsSystemOptimized().FromAlreadyActivatedResult(out var alreadyActivatedIsoType))
            {
                // The setter reloads controls only when the value differs from the field's default
                // enum value, which is why the supported branch below reloads IsoTuningControls
                // itself.
                SelectedIsoType = alreadyActivatedIsoType;
            }
            else
            {
                SelectedIsoType = IsoType.IsoTypeSafest;
            }

            postIsoRefreshTimer.Interval = new TimeSpan(0, 0, 1);
            postIsoRefreshTimer.Tick += OnRefreshTimerTick;

            // Each factory also sets the matching visibility property, so these calls must stay
            // before the supported check, which clears those properties afterwards.
            ProcessorCoreRatioControlViewModel = CreateProcessorRatioControlViewModel(processorRatioControlId);
            ProcessorCacheRatioControlViewModel = CreateCacheRatioControlViewModel(cacheRatioControlId);
            EfficientCoreRatioControlViewModel = CreateEfficientCoreRatioControlViewModel(efficientRatioControlId);

            // OnViewModeChange is the only place that subscribes to the manager's ISO activation
            // and deactivation events, and it does so only in DisplayMode.All.
            tuningManager.OnTuningStateChanged += OnTuningStateChanged;
            navigationViewModel.OnNavigationModeChanged += OnNavigationModeChanged;
            IoC.Resolve<IPrimaryDisplayViewModel>().OnViewChanged += OnViewChange;
            IoC.Resolve<IPrimaryDisplayViewModel>().OnViewModeChanged += OnViewModeChange;


            _toggleIsoExecutor.ExecutionStatusChanged += OnIsoToggleExecutionStatusChanged;
            // The command's can-execute check reads IsIsoEnabled, whose setter raises
            // CanExecuteChanged on this command.
            __ToggleIsoCommand = new ParameterlessCommand(ToggleIsoExecute, CanToggleIsoExecute);
            PreIsoTuningValues = new ObservableCollection<TuningItemDataDisplay>();

            // When supported, every ratio and frequency display is hidden and the ISO controls,
            // labels and optimized state are loaded; otherwise the three frequency strings are
            // computed once here and later refreshed by OnTuningStateChanged.
            if (noviceTuningManager.CheckSpeedOptimizerSupported())
            {
                speedOptimizerVisible = Visibility.Visible;
                SpeedOptimizerHelpText = "";
                coreFreqVisibile = false;
                cacheFreqVisibile = false;
                efficientCoreFreqVisible = false;
                ProcessorCoreRatioVisibile = false;
                ProcessorCacheRatioVisibile = false;
                EfficientCoreRatioVisible = false;
                IsoTuningControls = new ObservableCollection<TuningControl>(noviceTuningManager.IsoTuningControls);
                if (IsoTuningControls != null)
                    SetIsoTuningLabels();
                // Sets the initial IsIsoEnabled, IsIsoActive, button label and help text from the
                // manager's current status.
                CheckIfOptimized();
            }
            else
            {
                ProcessorRatioFrequency = GetRatioFrequency();
                ProcessorRingRatioFrequency = GetRingRatioFrequency();
                EfficientCoreRatioFrequency = GetEfficientCoreRatioFrequency();
            }
        }

        /// <summary>
        /// Stops itself after one refresh, so each Start gives exactly one RefreshActiveValues
        /// call.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            Log.LogImportant("Call Refresh to update post-ISO display");
            tuningManager.RefreshActiveValues();
            postIsoRefreshTimer.Stop();
        }

        public ICommand ToggleIsoCommand => __ToggleIsoCommand;

        public RangeControlViewModel ProcessorCoreRatioControlViewModel { get; private set; }
        public RangeControlViewModel ProcessorCacheRatioControlViewModel { get; private set; }
        public RangeControlViewModel EfficientCoreRatioControlViewModel { get; private set; }
        public string ProcessorRatioFrequency { get; private set; }
        public string ProcessorRingRatioFrequency { get; private set; }
        public string EfficientCoreRatioFrequency { get; private set; }
        public bool ProcessorCoreRatioVisibile { get; private set; }
        public bool EfficientCoreRatioVisible { get; private set; }
        public string SpeedOptimizerHelpText { get; private set; }
        public ObservableCollection<TuningControl> IsoTuningControls { get; private set; }
        public List<string> IsoTuningLabels { get; private set; }

        private ParameterlessCommand __ToggleIsoCommand;
        private bool __IsExtremeISOAvailable;

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsExtremeISOAvailable
        {
            get => __IsExtremeISOAvailable;
            set
            {
                if (__IsExtremeISOAvailable != value)
                {
                    __IsExtremeISOAvailable = value;
                    NotifyPropertyChanged(nameof(IsExtremeISOAvailable));
                }
            }
        }

        private IsoType __SelectedIsoType;

        /// <summary>
        /// A change pushes the new type to the manager and rebuilds IsoTuningControls and
        /// IsoTuningLabels from its controls, so the labels always index the same list as the
        /// controls; setting the same value does nothing.
        /// </summary>
        public IsoType SelectedIsoType
        {
            get => __SelectedIsoType;
            set
            {
                if (__SelectedIsoType != value)
                {
                    __SelectedIsoType = value;
                    noviceTuningManager.UpdateIsoTuningIds(value);
                    IsoTuningControls = new ObservableCollection<TuningControl>(noviceTuningManager.IsoTuningControls);
                    if (IsoTuningControls != null)
                    {
                        SetIsoTuningLabels();
                        NotifyPropertyChanged(nameof(IsoTuningControls));
                    }
                    NotifyPropertyChanged(nameof(SelectedIsoType));
                }
            }
        }

        public ObservableCollection<TuningItemDataDisplay> PreIsoTuningValues { get; private set; }
        /// <summary>
        /// Unlike the other setters this one notifies on every assignment, and it also refreshes
        /// the command's can-execute state, possibly from a non-UI thread.
        /// </summary>
        public bool IsIsoEnabled { 
            get => _isIsoEnabled; 
            private set {
                _isIsoEnabled = value;
                __ToggleIsoCommand?.InvokeCanExecuteChangedFromNonUIThread();
                NotifyPropertyChanged(nameof(IsIsoEnabled));
            }
        }
        /// <summary>
        /// Raises no notification of its own; CheckIfOptimized and HandleSpeedOptimizerResults
        /// notify IsIsoActive after they change it.
        /// </summary>
        public bool IsIsoActive { get; private set; }
        /// <summary>
        /// The getters read the backing fields that the constructor and the Get*Frequency methods
        /// clear.
        /// </summary>
        public bool ProcessorCoreFreqVisibile {
            get => coreFreqVisibile;
            private set { value = coreFreqVisibile; }
        }
        public bool ProcessorCacheFreqVisibile {
            get => cacheFreqVisibile;
            private set { value = cacheFreqVisibile; }
        }
        public bool EfficientCoreFreqVisible {
            get => efficientCoreFreqVisible;
            private set { value = efficientCoreFreqVisible; }
        }
        public Visibility SpeedOptimizerVisible {
            get => speedOptimizerVisible;
            private set { value = speedOptimizerVisible; }
        }
        /// <summary>
        /// Does not notify; CheckIfOptimized raises the notification right after setting it.
        /// </summary>
        public Visibility OptimizedProcessorVisible {
            get => optimizedProcessorVisible;
            private set { optimizedProcessorVisible = value; }
        }

        /// <summary>
        /// Builds one label per ISO control, in the same order. When at most one P-core, or at most
        /// one E-core, turbo ratio id is in the list, labels in that turbo ratio category are cut
        /// to start at the word "Active"; for example a name of the form "X Active Y" becomes
        /// "Active Y".
        /// </summary>
        private void SetIsoTuningLabels()
        {
            var activePCoreTurboRatios = ControlIdHelper.CoreMaxTurboRatio.Select(x => x.ToString()).ToList();
            // Counts the list's controls whose id is one of the P-core turbo ratio ids; zero or
            // one such control counts as a single active ratio.
            var hasOnlyOnePCoreActiveRatio = IsoTuningControls.Where(x => activePCoreTurboRatios.Contains(x.Id)).Count() <= 1;

            var activeECoreTurboRatios = ControlIdHelper.EfficientCoreMaxTurboRatio.Select(x => x.ToString()).ToList();
            var hasOnlyOneECoreActiveRatio = IsoTuningControls.Where(x => activeECoreTurboRatios.Contains(x.Id)).Count() <= 1;

            IsoTuningLabels = new List<string>();
            foreach (var control in IsoTuningControls)
            {
                var label = control.Name;
                // A label is trimmed only when its category matches and the matching core type has
                // a single active turbo ratio; other controls keep their full name.
                bool isSingleActiveTurboCore = hasOnlyOnePCoreActiveRatio && control.Category == "Processor.Turbo.Ratios";
                bool isSingleActiveECoreTurboCore = hasOnlyOneECoreActiveRatio && control.Category == "Processor.Turbo.EfficientCoreRatios";

                if (isSingleActiveTurboCore || isSingleActiveECoreTurboCore)
                {
                    label = label.Substring(label.IndexOf("Active"));
                }

                IsoTuningLabels.Add(label);
            }
        }

        /// <summary>
        /// Looks up each turbo ratio control, drops the missing ones, and copies the last one's
        /// active, boot and possible values and its flags onto the manager's ratio control. If
        /// either control is missing nothing is copied, ProcessorCoreRatioVisibile stays false, and
        /// the view model is built from whatever GetNoviceControl returned.
        /// </summary>
        private RangeControlViewModel CreateProcessorRatioControlViewModel(string controlId)
        {
            ratioTuningControl = noviceTuningManager.GetNoviceControl(controlId);
            IEnumerable<TuningControl> turboTuningControls = turboCoreRatios.Select(turboControlId => noviceTuningManager.GetNoviceControl(turboControlId)).Where(turboTuningControl => turboTuningControl != null).ToList();
            TuningControl lastTurboTuningControl = turboTuningControls.LastOrDefault();

            if (lastTurboTuningControl != null && ratioTuningControl != null)
            {
                ratioTuningControl.ActiveValue = lastTurboTuningControl.ActiveValue;
                ratioTuningControl.AllowForceReboot = lastTurboTuningControl.AllowForceReboot;
                ratioTuningControl.IsLockedPart = lastTurboTuningControl.IsLockedPart;
                ratioTuningControl.BootValue = lastTurboTuningControl.BootValue;
                ratioTuningControl.PossibleValues = lastTurboTuningControl.PossibleValues;
                ratioTuningControl.Hidden = lastTurboTuningControl.Hidden;
                ratioTuningControl.IsSettable = lastTurboTuningControl.IsSettable;
                ratioTuningControl.IsEnabled = lastTurboTuningControl.IsEnabled;
                // Visibility follows the copied IsSettable, so a non-settable last turbo control
                // hides the core ratio and, through it, the cache ratio.
                ProcessorCoreRatioVisibile = ratioTuningControl.IsSettable;
            }
            return new RangeControlViewModel(ratioTuningControl);
        }

        /// <summary>
        /// The cache ratio is shown only when its control exists, is settable and the core ratio is
        /// already visible, which relies on the processor factory running first.
        /// </summary>
        private RangeControlViewModel CreateCacheRatioControlViewModel(string controlId)
        {
            var tuningControl = noviceTuningManager.GetNoviceControl(controlId);
            if (tuningControl != null)
            {
                this.ProcessorCacheRatioVisibile = tuningControl.IsSettable && this.ProcessorCoreRatioVisibile;
            }
            return new RangeControlViewModel(tuningControl);
        }

        /// <summary>
        /// A missing efficient-core control gives false through the null-coalescing fallback, and
        /// the view model is still built from the null control.
        /// </summary>
        private RangeControlViewModel CreateEfficientCoreRatioControlViewModel(string controlId)
        {
            efficientRatioTuningControl = noviceTuningManager.GetNoviceControl(controlId);

            EfficientCoreRatioVisible = efficientRatioTuningControl?.IsSettable ?? false;

            return new RangeControlViewModel(efficientRatioTuningControl);
        }

        /// <summary>
        /// Looks the control up again on each call; the local variable hides the field, so the
        /// values copied onto the field are not used here. A missing control clears the core
        /// frequency flag and yields an empty string.
        /// </summary>
        private string GetRatioFrequency()
        {
            TuningControl ratioTuningControl = noviceTuningManager.GetNoviceControl(processorRatioControlId);

            string ratioFrequency = string.Empty;

            if (ratioTuningControl == null)
            {
                coreFreqVisibile = false;
                return ratioFrequency;
            }
            else
            {
                ratioFrequency = GetFrequencyDisplayValue(ratioTuningControl);
            }

            return ratioFrequency;
        }

        /// <summary>
        /// Same pattern as GetRatioFrequency, for the cache ratio control and the cache frequency
        /// flag.
        /// </summary>
        private string GetRingRatioFrequency()
        {
            TuningControl ratioTuningControl = noviceTuningManager.GetNoviceControl(cacheRatioControlId);

            string ratioFrequency = string.Empty;

            if (ratioTuningControl == null)
            {
                cacheFreqVisibile = false;
                return ratioFrequency;
            }
            else
            {
                ratioFrequency = GetFrequencyDisplayValue(ratioTuningControl);
            }

            return ratioFrequency;
        }

        /// <summary>
        /// Same pattern as GetRatioFrequency, for the efficient-core ratio control and its
        /// frequency flag.
        /// </summary>
        private string GetEfficientCoreRatioFrequency()
        {
            TuningControl ratioTuningControl = noviceTuningManager.GetNoviceControl(efficientRatioControlId);

            string ratioFrequency = string.Empty;

            if (ratioTuningControl == null)
            {
                efficientCoreFreqVisible = false;
                return ratioFrequency;
            }
            else
            {
                ratioFrequency = GetFrequencyDisplayValue(ratioTuningControl);
            }

            return ratioFrequency;
        }

        /// <summary>
        /// Multiplies the base clock by the ratio and divides by 1000, then rounds to two decimals;
        /// for example a base clock of 100 and a ratio of 45 give 4500 / 1000 = 4.5, shown as "4.50
        /// GHz".
        /// </summary>
        private string GetFrequencyDisplayValue(TuningControl ratioControl)
        {
            TuningControl baseClockControl = noviceTuningManager.GetNoviceControl(baseClockContolId);
            // Falls back to 100 when the base clock control is missing or its active value is
            // zero, so the result is never zero just because of the base clock.
            decimal baseClockValue = new decimal(100);
            if (baseClockControl != null && !baseClockControl.ActiveValue.Value.Equals(decimal.Zero))
            {
                baseClockValue = baseClockControl.ActiveValue.Value;
            }

            decimal currentFrequency = ((baseClockValue) * ratioControl.ActiveValue.Value) / 1000;
            currentFrequency = System.Math.Round(currentFrequency, 2);
            string frequency = String.Format("{0:0.00}", currentFrequency) + " GHz";

            return frequency;
        }

        /// <summary>
        /// Runs on every tuning state change, whether or not the speed optimizer is supported, so
        /// the GHz strings follow newly applied values; the lambda overload of
        /// NotifyPropertyChanged comes from the generic base class.
        /// </summary>
        private void OnTuningStateChanged(object sender, EventArgs e)
        {
            ProcessorRatioFrequency = GetRatioFrequency();
            ProcessorRingRatioFrequency = GetRingRatioFrequency();
            EfficientCoreRatioFrequency = GetEfficientCoreRatioFrequency();

            NotifyPropertyChanged(v => v.ProcessorRatioFrequency);
            NotifyPropertyChanged(v => v.ProcessorRingRatioFrequency);
            NotifyPropertyChanged(v => v.EfficientCoreRatioFrequency);
        }

        /// <summary>
        /// Entering benchmarking mode disables an enabled toggle and sets the flag; returning to
        /// the home view or SpeedOptimizerOn re-enables it only if that flag is set and it is still
        /// disabled. Any other mode changes nothing.
        /// </summary>
        private void OnNavigationModeChanged()
        {
            if (navigationViewModel.CurrentMode == NavigationMode.Novice_Benchmarking && this.IsIsoEnabled)
            {
                this.IsIsoEnabled = false;
                this.isoDisabledForBenchmark = true;
            }
            else if((navigationViewModel.CurrentMode == NavigationMode.Novice_HomeView || navigationViewModel.CurrentMode == NavigationMode.SpeedOptimizerOn) && isoDisabledForBenchmark && !this.IsIsoEnabled)
            {
                this.IsIsoEnabled = true;
                this.isoDisabledForBenchmark = false;
            }
        }

        /// <summary>
        /// Re-checks the optimized state only when the speed optimizer is supported and navigation
        /// is in SpeedOptimizer mode; the view argument is not read.
        /// </summary>
        private void OnViewChange(PerfTune.ViewModels.CurrentView view)
        {
            if (noviceTuningManager.CheckSpeedOptimizerSupported())
            {
                if (navigationViewModel.CurrentMode == NavigationMode.SpeedOptimizer)
                {
                    CheckIfOptimized();
                }
            }
        }

        /// <summary>
        /// Re-checks the state on every display mode change, then subscribes to the ISO activation
        /// and deactivation events in DisplayMode.All and unsubscribes in any other mode.
        /// </summary>
        private void OnViewModeChange(DisplayMode mode)
        {
            CheckIfOptimized();
            if (mode == DisplayMode.All)
            {
                this.noviceTuningManager.OnIsoDeactivation += this.OnIsoDeactivate;
                this.noviceTuningManager.OnIsoActivation += this.OnIsoActivate;
            }
            else
            {
                this.noviceTuningManager.OnIsoDeactivation -= this.OnIsoDeactivate;
                this.noviceTuningManager.OnIsoActivation -= this.OnIsoActivate;
            }
        }

        /// <summary>
        /// Refills the existing collection instead of replacing it, so bindings keep the same
        /// instance; it is cleared first so repeated calls do not add duplicates.
        /// </summary>
        private void UpdateBeforeIsoValues()
        {
            List<TuningItemDataDisplay> preIsoTuningValues = this.noviceTuningManager.GetPreIsoTuningValues();
            this.PreIsoTuningValues.Clear();
            foreach (TuningItemDataDisplay e in preIsoTuningValues)
            {
                this.PreIsoTuningValues.Add(e);
            }
            NotifyPropertyChanged(nameof(this.PreIsoTuningValues));
        }

        /// <summary>
        /// Checks in priority order: already optimized, ISO on, overclocking and turbo both
        /// enabled, overclocking disabled, turbo disabled. Only the first matching branch runs, and
        /// IsIsoActive and the help text are notified afterwards in every case.
        /// </summary>
        public void CheckIfOptimized()
        {
            var speedOptimizerStatus = noviceTuningManager.IsSystemOptimized();
            var isoIsOn = speedOptimizerStatus.IndicatesISOIsOn();
            if (speedOptimizerStatus == Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_ALREADY_OPTIMIZED)
            { 
                IsIsoEnabled = false;
                IsIsoActive = false;
                OptimizedProcessorVisible = Visibility.Visible;
                NotifyPropertyChanged(v => v.OptimizedProcessorVisible);
                SpeedOptimizerButtonVisible = Visibility.Collapsed;
                NotifyPropertyChanged(v => v.SpeedOptimizerButtonVisible);
                SpeedOptimizerHelpText = optimizedProcessorText;
            }
            else if (isoIsOn)
            {
                IsIsoEnabled = true;
                IsIsoActive = true;
                IsoButtonLabel = "Turn Off";
                NotifyPropertyChanged(v => v.IsoButtonLabel);
                SpeedOptimizerHelpText = speedOptimizerIsOnText;
                // Navigation is switched and the pre-ISO snapshot taken only when the mode is not
                // already SpeedOptimizerOn, so repeated checks do not reload the values.
                if (navigationViewModel.CurrentMode != NavigationMode.SpeedOptimizerOn)
                {
                    navigationViewModel.SetNavigationMode(NavigationMode.SpeedOptimizerOn);
                    UpdateBeforeIsoValues();
                }
            }
            else if (noviceTuningManager.CheckOCSupported("OverclockingIsEnabled") && noviceTuningManager.CheckOCSupported("IsTurboEnabled"))
            {
                IsIsoEnabled = true;
                IsIsoActive = false;
                IsoButtonLabel = "Optimize Now";
                NotifyPropertyChanged(v => v.IsoButtonLabel);
                SpeedOptimizerHelpText = speedOptimizerAvailableText;
            }
            else if (!noviceTuningManager.CheckOCSupported("OverclockingIsEnabled"))
            {
                IsIsoEnabled = false;
                IsIsoActive = false;
                SpeedOptimizerHelpText = ocDisabledText;
            }
            else if (!noviceTuningManager.CheckOCSupported("IsTurboEnabled"))
            {
                IsIsoEnabled = false;
                IsIsoActive = false;
                SpeedOptimizerHelpText = turboDisabledText;
            }

            NotifyPropertyChanged(v => v.IsIsoActive);
            NotifyPropertyChanged(v => v.SpeedOptimizerHelpText);
        }

        /// <summary>
        /// retVal starts as ISO_RESULT_ERROR_NOT_TUNABLE so an exception thrown before the manager
        /// returns is still reported through that result. The pre-ISO snapshot is taken on the
        /// dispatcher after turning on, and active values are refreshed after turning off.
        /// </summary>
        private void RunSpeedOptimizer(bool turnOn)
        {
            var retVal = Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_ERROR_NOT_TUNABLE;
            try
            {
                DisplayWaitCursor(true);
                if (turnOn)
                {
                    retVal = noviceTuningManager.TurnOnSpeedOptimizer(SelectedIsoType);
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        UpdateBeforeIsoValues();
                    }));
                }
                else
                {
                    retVal = noviceTuningManager.TurnOffSpeedOptimizer();
                    tuningManager.RefreshActiveValues();
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex + "Exception in RunSpeedOptimizer");
            }
            finally
            {
                // Any result whose enum value is negative re-syncs the display from the manager on
                // the dispatcher. FinishISOToggle then re-enables the toggle before
                // HandleSpeedOptimizerResults, which may disable it again.
                if (retVal < 0)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        CheckIfOptimized();
                    }));
                }
                FinishISOToggle();
                HandleSpeedOptimizerResults(retVal, turnOn);
            }
        }

        // Returns true if prompting the user to turn on ISO with special warning message
        private bool ValidateSpeedOptimizer(bool turnOn)
        {
            // Pending proposed changes block both directions with a message. Turning on returns
            // true only when the manager asks for a warning, and turning off only after an
            // explicit Yes, where null or No count as declined; each false path calls
            // FinishISOToggle.
            bool warningPromptShown = false;
            try
            {
                var proposedChangesCount = tuningManager.GetProposedChangesCount();
                if (proposedChangesCount > 0)
                {
                    IInputManager inputManager = IoC.Resolve<IInputManager>();
                    IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                    inputManager.MessageBoxOk(messageBox, "Intel® Speed Optimizer 2.0", "Please Apply or Discard proposed changes before turning on/off Intel® Speed Optimizer 2.0.", "OK", "SpeedOptimizerDiscardMessage");
                    FinishISOToggle();
                }
                else if (turnOn)
                {
                    if (noviceTuningManager.CheckIsoWarning())
                    {
                        IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.SpeedOptimizer);
                        warningPromptShown = true;
                    }
                    else
                        FinishISOToggle();
                }
                else
                {
                    IInputManager inputManager = IoC.Resolve<IInputManager>();
                    IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                    bool? inputHandled = inputManager.MessageBoxYesNo(messageBox, "Intel® Speed Optimizer 2.0", "Turning off Intel® Speed Optimizer 2.0 will revert your tuning profile back to the state it was before Intel® Speed Optimizer 2.0 was turned on. Do you want to continue?", "Yes", "No", false);
                    if (inputHandled == true)
                    {
                        IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.SpeedOptimizer);
                        warningPromptShown = true;
                    }
                    else
                        FinishISOToggle();
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex + "Exception in ValidateAndRunSpeedOptimizer");
                FinishISOToggle();
            }

            return warningPromptShown;

        }
        /// <summary>
        /// Maps the result to help text, navigation mode and enabled state. Invalid, no-turbo and
        /// redundant results disable the toggle, the already-optimized results hide the button, and
        /// failures and undervolt protection go back to NavigationMode.All. Telemetry is reported
        /// for every result.
        /// </summary>
        private void HandleSpeedOptimizerResults(Constants.SPEED_OPTIMIZER_RESULT retVal, bool turnOn)
        {
            switch (retVal)
            {
                case Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_INVALID:
                    this.SpeedOptimizerHelpText = "Intel® Speed Optimizer 2.0 not supported.";
                    IsIsoEnabled = false;
                    IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);
                    break;
                case Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_ALREADY_OPTIMIZED_SAFE:
                case Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_ALREADY_OPTIMIZED_EXTREME:
                    this.SpeedOptimizerButtonVisible = Visibility.Collapsed;
                    NotifyPropertyChanged(v => v.SpeedOptimizerButtonVisible);
                    this.SpeedOptimizerHelpText = "The optimized OC performance is already met. Please use the Advanced Tuning tab to achieve max performance manually or turn off Speed Optimizer.";
                    IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);
                    break;
                case Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_ERROR_NO_TURBO:
                    this.SpeedOptimizerHelpText = "This platform does not support Turbo Tuning.";
                    IsIsoEnabled = false;
                    IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);
                    break;
                // A successful turn-on also starts the one-shot refresh timer; a successful
                // turn-off changes neither the timer nor the navigation mode.
                case Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_SUCCESS:
                    if (turnOn)
                    {
                        IsIsoActive = true;
                        IsoButtonLabel = "Turn Off";
                        NotifyPropertyChanged(v => v.IsoButtonLabel);
                        this.SpeedOptimizerHelpText = "Intel® Speed Optimizer 2.0 completed successfully!";
                        IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.SpeedOptimizerOn);
                        postIsoRefreshTimer.Start();
                    }
                    else
                    {
                        IsIsoActive = false;
                        IsoButtonLabel = "Optimize Now";
                        NotifyPropertyChanged(v => v.IsoButtonLabel);
                        this.SpeedOptimizerHelpText = "Intel® Speed Optimizer 2.0 turned off!";
                    }
                    break;
                case Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_REDUNDANT:
                    this.SpeedOptimizerHelpText = "Intel® Speed Optimizer 2.0 is already off.";
                    IsIsoEnabled = false;
                    IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);
                    break;
                case Constants.SPEED_OPTIMIZER_RESULT.ISO_RESULT_ERROR_UNDERVOLT_PROTECTION:
                    this.SpeedOptimizerHelpText = "Intel® Speed Optimizer 2.0 failed due to Undervolt Protection limits, please reference help documents for further information.";
                    IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);
                    break;
                default:
                    this.SpeedOptimizerHelpText = "Intel® Speed Optimizer 2.0 failed. Please use the Advanced Tuning tab to achieve max performance manually.";
                    IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);
                    break;
            }
            NotifyPropertyChanged(v => v.IsIsoActive);
            NotifyPropertyChanged(v => v.SpeedOptimizerHelpText);
            noviceTuningManager.ReportTelemetry(retVal, turnOn, "AdvancedView");
        }

        /// <summary>
        /// Returns navigation to All and releases the toggle when the manager reports deactivation;
        /// it is subscribed only in DisplayMode.All.
        /// </summary>
        private void OnIsoDeactivate(object sender, EventArgs e)
        {
            IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);
            FinishISOToggle();
        }

        /// <summary>
        /// Same handling as OnIsoDeactivate, for the manager's activation event.
        /// </summary>
        private void OnIsoActivate(object sender, EventArgs e)
        {
            IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);
            FinishISOToggle();
        }

        private void OnIsoToggleExecutionStatusChanged()
        {
            
        }

        /// <summary>
        /// Bound as the command's can-execute, so the button follows IsIsoEnabled.
        /// </summary>
        private bool CanToggleIsoExecute()
        {
            return IsIsoEnabled;
        }

        /// <summary>
        /// The direction is the opposite of IsIsoActive. The executor runs only after
        /// ValidateSpeedOptimizer returns true, and its Execute result becomes the new
        /// IsIsoEnabled.
        /// </summary>
        private void ToggleIsoExecute()
        {
            var turnOn = !this.IsIsoActive;
            if (ValidateSpeedOptimizer(turnOn))
            {
                IsIsoEnabled = _toggleIsoExecutor.Execute(ToggleIso);
            }
        }

        /// <summary>
        /// Reads IsIsoActive again at run time instead of taking the direction ToggleIsoExecute
        /// computed.
        /// </summary>
        private void ToggleIso(ExclusiveExecutor executor)
        {
            if (IsIsoActive)
            {
                RunSpeedOptimizer(false);
            }
            else
            {
                RunSpeedOptimizer(true);
            }
        }

        /// <summary>
        /// Releases the exclusive executor, re-enables the toggle, which refreshes the command's
        /// can-execute state, and clears the wait cursor; RunSpeedOptimizer calls it before
        /// HandleSpeedOptimizerResults so that handler gets the final say.
        /// </summary>
        private void FinishISOToggle()
        {
            _toggleIsoExecutor.EndExecute();
            IsIsoEnabled = true;
            DisplayWaitCursor(false);
        }

        /// <summary>
        /// Runs the same validation but calls RunSpeedOptimizer directly on the caller's thread,
        /// without the exclusive executor; the short-circuit means no prompt appears when the
        /// toggle is disabled.
        /// </summary>
        public void SpeedOptimizer(bool turnOn)
        {
            if (IsIsoEnabled && ValidateSpeedOptimizer(turnOn))
            {
                RunSpeedOptimizer(turnOn);
            }
        }
    }
}
