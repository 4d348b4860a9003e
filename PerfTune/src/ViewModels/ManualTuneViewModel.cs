/*
 * Drives the Apply, Discard, Save and Refresh buttons of the manual tuning page and decides when
 * each may be used. Clicks arrive through the ButtonHandler attached property as tag names, and
 * ButtonClick routes them to methods that call the resolved IManualTuningManager. Enablement comes
 * from shared flags: navigation lock, running benchmark and running stress test each recompute
 * IsRefreshValid and IsSaveValid, while IsApplyValid ignores writes whenever navigation is locked.
 * Navigation, benchmark and stress test events set these flags from the constructor on. Initialize
 * must be called afterwards to subscribe to tuning state changes and seed the reboot flags.
 */
namespace PerfTune.ViewModels
{
    using Managers;
    using PerfTuneCommon;
    using Intel.Benchmark.SDK.Profile;
    using Intel.Overclocking.SDK.Profile;
    using BravaRex.Common;
    using PerfTune.Utilities;
    using PerfTune.Interfaces;
    using PerfTuneCommon.Interfaces;
    using PerfTune.Properties;
    using PerfTune.ViewModelHelpers;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using System.Windows;
    using System.Windows.Threading;
    using XtuCoreClient;

    public class ManualTuneViewModel : ViewModelBase<ManualTuneViewModel>, IButtonViewModel
    {
        /// <summary>
        /// Attached bool property whose change callback, ButtonViewModelHandler.Callback, links a
        /// button to this view model's ButtonClick; default false.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty =
         DependencyProperty.RegisterAttached(
         "ButtonHandler",
         typeof(bool),
         typeof(ManualTuneViewModel),
         new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// The setters below keep isRefreshValid and isSaveValid false while any of
        /// isNavigationLocked, isBenchmarkRunning or isStressRunning is set.
        /// </summary>
        private bool isApplyValid = false;
        private bool isRebootRequired = false;
        private bool isForceRestartAllowed = false;
        private bool isRefreshValid = false;
        private bool isSaveValid = false;
        private bool isNavigationLocked = false;
        private bool isStressRunning = false;
        private bool isBenchmarkRunning = false;

        /// <summary>
        /// Mode seen at the previous navigation change, so that leaving MidnightCanyon can be told
        /// apart from leaving VFCurveScan.
        /// </summary>
        private NavigationMode previousNavigationMode;
        /// <summary>
        /// Delays the unlock by one tick after leaving MidnightCanyon; see navLockTimer_Tick.
        /// </summary>
        private DispatcherTimer navLockTimer;
        private IManualTuningManager manualTuningManager;
        private INavigationViewModel navigationViewModel;
        private IPerfTuneModel perfTuneModel;
        private IOperationNotifier _operationNotifier;

        /// <summary>
        /// Runs the refresh; DoRefreshActiveValues receives it and must call EndExecute when done.
        /// </summary>
        private ExclusiveExecutor _exclusiveExecutor = new ExclusiveExecutor();

        public delegate bool DisplayDCConfirmationHandler();

        public ManualTuneViewModel()
        {
            SaveTag = new ButtonTag { PropertyName = "Save", ViewModel = this };
            ApplyTag = new ButtonTag { PropertyName = "Apply", ViewModel = this };
            DiscardTag = new ButtonTag { PropertyName = "Discard", ViewModel = this };
            CancelTuningTag = new ButtonTag { PropertyName = "Cancel", ViewModel = this };
            RefreshTag = new ButtonTag { PropertyName = "Refresh", ViewModel = this };

            // Every blocking flag is still false here, so the gated setter stores true.
            IsRefreshValid = true;

            IsRefreshVisible = Visibility.Collapsed;

            IsSaveValid = true;

            manualTuningManager = IoC.Resolve<IManualTuningManager>();
            navigationViewModel = IoC.Resolve<INavigationViewModel>();
            perfTuneModel = IoC.Resolve<IPerfTuneModel>();
            _operationNotifier = IoC.Resolve<IOperationNotifier>();

            // All later button actions call manualTuningManager, so it must resolve.
            Contract.Assert(manualTuningManager != null, "manualTuningManager must not be null");

            // Hidden keeps the element's layout space, unlike the Collapsed value used for refresh
            // visibility.
            if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
            {
                CommunityVisibility = Visibility.Visible;
            }
            else
            {
                CommunityVisibility = Visibility.Hidden;
            }

            IsRefreshVisible = Visibility.Visible;

            // CommunityVisibility is an auto-property and raises nothing itself, so the change is
            // announced here.
            NotifyPropertyChanged(p => p.CommunityVisibility);

            navigationViewModel.OnNavigationModeChanged += OnNavigationModeChanged;

            BenchmarkLibrary.Instance.BenchmarkRunStarted += OnBenchmarkStart;
            BenchmarkLibrary.Instance.BenchmarkfullRunCompleted += OnBenchmarkStop;
            IStressTestManager stressTestManager = IoC.Resolve<IStressTestManager>();
            IStressTest stressTest = IoC.Resolve<IStressTest>();
            // Stress completion from the test and a stop from the manager both clear
            // IsStressRunning.
            stressTest.OnStressTestComplete += OnStressTestStop;
            stressTestManager.OnTestStarted += OnStressTestStart;
            stressTestManager.OnTestStopped += OnStressTestStop;

            // A DispatcherTimer raises Tick on the dispatcher thread, so the handler may update
            // bound properties; interval is one second.
            navLockTimer = new System.Windows.Threading.DispatcherTimer();
            navLockTimer.Tick += new EventHandler(navLockTimer_Tick);
            navLockTimer.Interval = new TimeSpan(0, 0, 0, 1);
        }

        public ButtonTag ApplyTag { get; private set; }

        public ButtonTag DiscardTag { get; private set; }

        public ButtonTag CancelTuningTag { get; private set; }

        public ButtonTag SaveTag { get; private set; }

        public ButtonTag RefreshTag { get; private set; }

        public Visibility CommunityVisibility { get; set; }

        public Visibility IsRefreshVisible { get; set; }

        public bool IsRefreshValid
        {
            get
            {
                return isRefreshValid;
            }
            set
            {
                // A request to enable is gated; a request to disable is stored as is, and a
                // notification is raised either way.
                if (value)
                {
                    // can only enable button if we aren't in the middle of an operation
                    isRefreshValid = !IsNavigationLocked && !isBenchmarkRunning && !isStressRunning;
                }
                else
                {
                    isRefreshValid = value;
                }
                NotifyPropertyChanged(p => p.IsRefreshValid);
            }
        }

        public bool IsSaveValid
        {
            get
            {
                return isSaveValid;
            }
            set
            {
                if (value)
                {
                    // can only enable button if we aren't in the middle of an operation
                    isSaveValid = !IsNavigationLocked && !isBenchmarkRunning && !isStressRunning;
                }
                else
                {
                    isSaveValid = value;
                }
                NotifyPropertyChanged(p => p.IsSaveValid);
            }
        }

        public bool IsNavigationLocked
        {
            get
            {
                return isNavigationLocked;
            }
            set
            {
                // Writes the backing fields directly with the same condition the gated setters
                // use. For example, unlocking while a stress test runs keeps Refresh and Save
                // disabled.
                isNavigationLocked = value;
                NotifyPropertyChanged(p => p.IsNavigationLocked);

                isRefreshValid = (value == false) && !isBenchmarkRunning && !isStressRunning;
                NotifyPropertyChanged(p => p.IsRefreshValid);

                isSaveValid = (value == false) && !isBenchmarkRunning && !isStressRunning;
                NotifyPropertyChanged(p => p.IsSaveValid);
            }
        }

        public bool IsStressRunning
        {
            get
            {
                return isStressRunning;
            }
            set
            {
                // Ending a stress test re-enables Refresh and Save only if navigation is unlocked
                // and no benchmark runs.
                isStressRunning = value;
                NotifyPropertyChanged(p => p.IsStressRunning);

                isRefreshValid = (value == false) && !IsNavigationLocked && !isBenchmarkRunning;
                NotifyPropertyChanged(p => p.IsRefreshValid);

                isSaveValid = (value == false) && !IsNavigationLocked && !isBenchmarkRunning;
                NotifyPropertyChanged(p => p.IsSaveValid);

            }
        }

        public bool IsBenchmarkRunning
        {
            get
            {
                return isBenchmarkRunning;
            }
            set
            {
                // Mirrors IsStressRunning: the other two blocking flags are checked before
                // re-enabling.
                isBenchmarkRunning = value;
                NotifyPropertyChanged(p => p.IsBenchmarkRunning);

                isRefreshValid = (value == false) && !IsNavigationLocked && !isStressRunning;
                NotifyPropertyChanged(p => p.IsRefreshValid);

                isSaveValid = (value == false) && !IsNavigationLocked && !isStressRunning;
                NotifyPropertyChanged(p => p.IsSaveValid);
            }
        }

        public bool IsApplyValid
        {
            get
            {
                return isApplyValid;
            }
            private set
            {
                // Writes are dropped while locked, so callers must set Apply before locking and
                // restore it after unlocking (see OnNavigationModeChanged).
                if ((IsNavigationLocked == false))
                {
                    isApplyValid = value;
                    NotifyPropertyChanged(p => p.IsApplyValid);

                    // In VFCurveScan, Refresh is not tied to Apply; elsewhere it is enabled only
                    // when Apply is not, still subject to the blocking flags.
                    if (navigationViewModel.CurrentMode != NavigationMode.VFCurveScan)
                    {
                        // Only valid if Apply is not valid
                        IsRefreshValid = !isApplyValid;
                        NotifyPropertyChanged(p => p.IsRefreshValid);
                    }
                }
                else
                {
                    Logging.LogImportant("Apply/Discard/Refresh functionality is locked");
                }
            }
        }

        public bool IsForceRestartAllowed
        {
            get
            {
                return isForceRestartAllowed;
            }
            private set
            {
                isForceRestartAllowed = value;
                NotifyPropertyChanged(p => p.IsForceRestartAllowed);
            }
        }

        public bool ForceRebootSelected { get; set; }

        public bool IsRebootRequired
        {
            get
            {
                return isRebootRequired;
            }
            private set
            {
                isRebootRequired = value;
                NotifyPropertyChanged(p => p.IsRebootRequired);
            }
        }

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }
        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// Subscribes to tuning state changes, which the constructor does not do, and copies the
        /// current reboot flags.
        /// </summary>
        public void Initialize()
        {
            manualTuningManager.OnTuningStateChanged += OnTuningStateChanged;

            IsRebootRequired = manualTuningManager.RebootRequired;
            // A forced restart is offered only when no reboot is already required.
            IsForceRestartAllowed = manualTuningManager.ForceRebootAllowed && !IsRebootRequired;
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Threading.WaitHandle.#WaitOne(System.Int32)", Justification = "Bad SCA Catch")]
        public void ApplyChanges()
        {
            DateTime startTime = DateTime.Now;

            // Check if there are any proposed changes. If there aren't then return.
            if (manualTuningManager.GetProposedChangesCount() == 0)
            {
                return;
            }

            // Check for Watchdog Support
            if (!IoC.Resolve<IPerfTuneService>().IsWatchdogSupported)
            {
                Logging.LogWarning("Watchdog not supported on apply");

                string watchdogWarningKey = @"SuppressWarnWatchdog";
                IStateManager state = IoC.Resolve<IStateManager>();
                // A missing state value counts as false, so the warning shows until the user
                // suppresses it.
                bool hideWatchdogWarning = state.GetBoolState(watchdogWarningKey).GetValueOrDefault();
                if (hideWatchdogWarning == false)
                {
                    Logging.LogInfo("Displaying watchdog warning window");

                    // Inform that Apply can't occur
                    PerfTune.Views.Modals.WatchdogDisabledWindow window = new PerfTune.Views.Modals.WatchdogDisabledWindow();
                    window.Owner = Application.Current.MainWindow;
                    window.ShowDialog();
                    // Declining returns before the later checks, so nothing is applied.
                    if (window.Continue == false)
                    {
                        Logging.LogInfo("Cancelling apply due to decline from watchdog warning window");
                        return;
                    }

                    // Check the suppression box
                    if (window.Suppress == true)
                    {
                        // Storing true makes later applies skip this window, since the same key is
                        // read above.
                        state.UpdateState(watchdogWarningKey, true);
                    }
                }

            }

            // Check for Voltage Mode change
            if (manualTuningManager.HasUvpVoltageModeChanged(false) == true)
            {
                string suppressSetting = @"SuppressVoltageModeChange";
                IStateManager state = IoC.Resolve<IStateManager>();
                bool suppress = state.GetBoolState(suppressSetting).GetValueOrDefault();
                if (suppress == false)
                {
                    Logging.LogInfo("Displaying voltage mode change dialog");

                    // Display confirmation dialog
                    PerfTune.Views.Modals.VoltageModeChangeWindow window = new PerfTune.Views.Modals.VoltageModeChangeWindow();
                    window.Owner = Application.Current.MainWindow;
                    window.ShowDialog();
                    if (window.Continue == false)
                    {
                        Logging.LogInfo("Cancelling apply due to decline from voltage mode change dialog");
                        return;
                    }

                    // Check the suppression box
                    if (window.Suppress == true)
                    {
                        state.UpdateState(suppressSetting, true);
                    }
                }
            }

            // Check for ECore/PCore Ratio Change
            if (manualTuningManager.HasCoreRatioChanged() == true)
            {
                string suppressSetting = @"SuppressWarnCoreRatioChange";
                IStateManager state = IoC.Resolve<IStateManager>();
                bool suppress = state.GetBoolState(suppressSetting).GetValueOrDefault();
                if (suppress == false)
                {
                    Logging.LogInfo("Displaying core ratio change dialog");

                    // Display confirmation dialog
                    PerfTune.Views.Modals.CoreRatioChangeWindow window = new PerfTune.Views.Modals.CoreRatioChangeWindow();
                    window.Owner = Application.Current.MainWindow;
                    window.ShowDialog();
                    if (window.Continue == false)
                    {
                        Logging.LogInfo("Cancelling apply due to decline from core ratio change dialog");
                        return;
                    }

                    // Check the suppression box
                    if (window.Suppress == true)
                    {
                        state.UpdateState(suppressSetting, true);
                    }
                }
            }

            bool apply = true;
            if (manualTuningManager.RebootRequired == true)
            {
                IInputManager inputManager = IoC.Resolve<IInputManager>();
                IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                // A null answer becomes false and is treated as No, which cancels the apply.
                bool response = inputManager.MessageBoxYesNo(messageBox, string.Empty, "Applying this change requires a reboot, would you like to proceed?", "Yes", "No", false).GetValueOrDefault();
                if (response == false)
                {
                    apply = false;
                }
            }

            // Perform apply operation
            if (apply)
            {
                DisplayWaitCursor(true);
                // One-shot subscription: the handler clears the wait cursor and unsubscribes on
                // the first state change. It is attached before ApplyChanges, so a change raised
                // during that call is still caught.
                perfTuneModel.OnStateChanged += PerfTuneModel_OnStateChanged;
                // Passes the manager's current reboot requirement and the user's force reboot
                // choice.
                manualTuningManager.ApplyChanges(manualTuningManager.RebootRequired, ForceRebootSelected);
            }
        }

        private void PerfTuneModel_OnStateChanged()
        {
            DisplayWaitCursor(false);
            perfTuneModel.OnStateChanged -= PerfTuneModel_OnStateChanged;
        }

        public void ButtonClick(string propertyName)
        {
            // Tag names without a case do nothing.
            switch (propertyName)
            {
                case "Apply":
                    ApplyChanges();
                    break;
                case "Discard":
                    DiscardChanges();
                    break;
                case "Save":
                    SaveToProfile();
                    break;
                case "Refresh":
                    RefreshActiveValues();
                    break;
            }
        }

        void DiscardChanges()
        {
            DisplayWaitCursor(true);

            // FinishOperation sits in a finally, so the operation is closed even if the discard
            // throws.
            _operationNotifier.StartOperation(TuningOperation.TuningDiscarded);

            try
            {
                manualTuningManager.DiscardChanges();
            }
            finally
            {
                _operationNotifier.FinishOperation();
            }

            DisplayWaitCursor(false);
        }

        void SaveToProfile()
        {
            IProfiles profiles = IoC.Resolve<IProfiles>();
            IPrimaryDisplayViewModel primaryDisplay = IoC.Resolve<IPrimaryDisplayViewModel>();
            IInputManager input = IoC.Resolve<IInputManager>();

            // If the profile disclaimer is refused, the save prompt is not shown.
            if (primaryDisplay.ShowProfileWarningDisclaimer() == false)
            {
                return;
            }

            string savedProfileName;
            // The saved profile is selected only when the prompt reports success, using the name
            // it returned.
            if (input.PromptSaveProfile(string.Empty, out savedProfileName) == true)
            {
                profiles.SelectItem(savedProfileName);
            }
        }

        void OnTuningStateChanged(object sender, EventArgs e)
        {
            IsRebootRequired = manualTuningManager.RebootRequired;
            // Same rule as in Initialize, re-evaluated on each tuning state change.
            IsForceRestartAllowed = manualTuningManager.ForceRebootAllowed && !manualTuningManager.RebootRequired;
            if (IsForceRestartAllowed == false)
            {
                // ForceRebootSelected is an auto-property, so it is cleared and announced here.
                // This stops a stale force reboot choice from reaching ApplyChanges.
                ForceRebootSelected = false;
                NotifyPropertyChanged(p => p.ForceRebootSelected);
            }

            // Ignored while navigation is locked; the unlock paths read ApplyValid again.
            IsApplyValid = manualTuningManager.ApplyValid;
        }

        void RefreshActiveValues()
        {
            // Refresh is skipped while another tracked operation, such as a discard, is in
            // progress.
            if (_operationNotifier.IsOperating)
                return;

            _exclusiveExecutor.Execute(DoRefreshActiveValues);
        }

        /// <summary>
        /// The inner finally closes the notifier operation; the outer finally releases the executor
        /// even if the refresh throws.
        /// </summary>
        void DoRefreshActiveValues(ExclusiveExecutor executor)
        {
            try
            {
                DisplayWaitCursor(true);
                _operationNotifier.StartOperation(TuningOperation.ActiveValuesRefreshed);

                try
                {
                    manualTuningManager.RefreshActiveValues();
                }
                finally
                {
                    _operationNotifier.FinishOperation();
                }

                DisplayWaitCursor(false);
            }
            finally
            {
                executor.EndExecute();
            }
        }

        void OnNavigationModeChanged()
        {
            if (navigationViewModel.CurrentMode == NavigationMode.MidnightCanyon ||
                navigationViewModel.CurrentMode == NavigationMode.VFCurveScan)
            {
                // Apply must be cleared before locking because IsApplyValid ignores writes once
                // IsNavigationLocked is true. Clearing it re-enables Refresh, and the lock then
                // disables it again.
                IsApplyValid = false; // This will effectively disable Apply, discard and refresh
                IsNavigationLocked = true;
            }
            else if (IsNavigationLocked == true && previousNavigationMode == NavigationMode.MidnightCanyon)
            {
                // Apply was valid when the MidnightCanyon or VFCurveScan was started
                // do not enable just yet
                navLockTimer.Start();
            }
            else
            {
                // Reached when not locked, or when leaving a locked mode that was not
                // MidnightCanyon. For example, VFCurveScan to another mode unlocks at once, while
                // MidnightCanyon to another mode waits one timer tick.
                IsNavigationLocked = false;
                IsApplyValid = manualTuningManager.ApplyValid;
            }

            // Recorded after the decision so the next change sees the mode being left.
            previousNavigationMode = navigationViewModel.CurrentMode;
        }

        void navLockTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the unlock runs once per start.
            navLockTimer.Stop();
            // Unlock comes before the Apply restore, because IsApplyValid ignores writes while
            // locked.
            IsNavigationLocked = false;
            IsApplyValid = manualTuningManager.ApplyValid;
        }

        void OnBenchmarkStart(BenchmarkId benchmarkType)
        {
            IsBenchmarkRunning = true;
        }
        void OnBenchmarkStop(XtuBenchmarkData benchmarkData)
        {
            IsBenchmarkRunning = false;
        }
        void OnStressTestStart(object sender, EventArgs e)
        {
            IsStressRunning = true;
        }
        void OnStressTestStop(object sender, EventArgs e)
        {
            IsStressRunning = false;
        }
    }
}
