/*
 * Pairs applications, by process name, with AC and battery tuning profiles through the resolved
 * IMidnightCanyonManager, and pairs hotkeys with profiles through the AppProfileLibrary singleton.
 * The constructor resolves services and builds the hotkey list. Initialize must run before
 * ButtonClick or the manager handlers, because it subscribes to manager events and builds
 * ProfileList, ProcessList and ProcessProfileList, which those handlers use. App-profile pairing
 * and hotkey pairing exclude each other: starting either one stops the other, with a confirmation
 * prompt where the code asks for one. Power and support events from the manager are marshalled
 * onto the dispatcher and switch availability on or off, and ForcedStopped records a stop caused
 * by power so that pairing can resume later.
 */
namespace PerfTune.ViewModels
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using System.Linq;

    using BravaRex.Common;
    using BravaRex.Common.ProcessWatcher;
    using PowerLineStatus = BravaRex.Common.ProcessWatcher.PowerLineStatus;

    using PerfTune.Interfaces;
    using PerfTune.Managers;
    using PerfTune.Managers.Interfaces;
    using PerfTune.ViewModelHelpers;

    using static BravaRex.Common.EnumerableExtensionMethods;
    using static BravaRex.Common.Contract;
    using static BravaRex.Common.Log;
    using Intel.Overclocking.SDK.Profile;
    using PerfTune.Views.Modals;
    using PerfTune.ViewModels.Modals;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Also acts as an IButtonViewModel: each ButtonTag below carries the name that ButtonClick
    /// switches on.
    /// </summary>
    public class MidnightCanyonViewModel : ViewModelBase<MidnightCanyonViewModel>, IButtonViewModel
    {
        #region Private Variables
        /// <summary>
        /// Telemetry event name that the EnableButton branch of ButtonClick records with a count of
        /// 1.
        /// </summary>
        private const string AppProfilePair = "AppProfile";
        /// <summary>
        /// Suffix appended to a failure message whenever the manager reports HavePairsBeenRemoved.
        /// The leading space separates it from the first sentence.
        /// </summary>
        private const string AppProfilePairsRemovedMessage = " Invalid File Format. All existing App-Profile Pairs have been removed.";
        /// <summary>
        /// Key in the GUI state store. A missing value counts as true, so the first-hotkey prompt
        /// is offered once and then the key is stored as false.
        /// </summary>
        const string HOTKEY_FIRST_TIMER = "FirstTimeAddedHotkey";

        /// <summary>
        /// Mirrors whether app-profile pairing is running. StopMidnightCanyon calls the manager
        /// only while this is true, so it must stay in step with the manager;
        /// OnAppProfilePairingRunningChanged resyncs it.
        /// </summary>
        private bool midnightCanyonToggle = false;
        private bool addNewProcessProfile = false;
        private bool hasPairedProfiles = false;
        private string selectedApplicationName = string.Empty;
        private string selectedProcessName = string.Empty;
        private string selectedACProfileName = string.Empty;
        private string selectedBatteryProfileName = string.Empty;

        private IViewModelDispatcher dispatcher;
        private IMidnightCanyonManager midnightCanyonMgr;
        private INavigationViewModel navigationViewModel;
        private IInputManager inputManager;
        private IMessageBox messageBox;
        /// <summary>
        /// Set only by DisableMidnightCanyon when it stops a running pairing; EnableMidnightCanyon
        /// reads and clears it to decide whether to restart.
        /// </summary>
        private bool forcedStopped = false;
        private bool midnightCanyonEnabled = false;
        private Visibility errorVisibility;
        /// <summary>
        /// Shared singleton that owns the hotkey pairings; this class reads HotkeyPairs and
        /// IsHotkeyPairingRunning from it.
        /// </summary>
        private IAppProfileLibrary _appLibrary;
        private IStateManager _guiState;

        #endregion

        #region Constructors

        /// <summary>
        /// The dispatcher is asserted non-null because power, support and list events are pushed
        /// through it onto the UI thread.
        /// </summary>
        public MidnightCanyonViewModel(IViewModelDispatcher dispatch, IStateManager guiState)
        {
            // The library is initialized before its HotkeyPairs are read further down to build
            // HotkeyProfileList.
            _appLibrary = AppProfileLibrary.Instance;
            _appLibrary.Initialize();
            _guiState = guiState;
            Contract.Assert(dispatch != null, "Dispatcher must not be null");
            dispatcher = dispatch;

            midnightCanyonMgr = IoC.Resolve<IMidnightCanyonManager>();
            Contract.Assert(midnightCanyonMgr != null, "MidnightCanyonManager must not be null");

            navigationViewModel = IoC.Resolve<INavigationViewModel>();
            Contract.Assert(navigationViewModel != null, "NavigationViewModel must not be null");

            inputManager = IoC.Resolve<IInputManager>();
            messageBox = IoC.Resolve<IMessageBox>();

            // Each PropertyName is the nameof its own property, which is exactly the string
            // ButtonClick compares against.
            EnableButton = new ButtonTag { PropertyName = nameof(EnableButton), ViewModel = this };
            PairButton = new ButtonTag { PropertyName = nameof(PairButton), ViewModel = this };
            BrowseButton = new ButtonTag { PropertyName = nameof(BrowseButton), ViewModel = this };
            AddButton = new ButtonTag { PropertyName = nameof(AddButton), ViewModel = this };
            RefreshButton = new ButtonTag { PropertyName = nameof(RefreshButton), ViewModel = this };
            ClearButton = new ButtonTag { PropertyName = nameof(ClearButton), ViewModel = this };

            // Each HotkeyPairs entry becomes a row: the entry's Value is passed as the profile
            // name and its Key as the hotkey pattern, the same argument order used in
            // ExecuteAddHotkeyProfilePair.
            HotkeyProfileList = new ObservableCollection<HotkeyProfileViewModel>(
                _appLibrary.HotkeyPairs.Select(hp => new HotkeyProfileViewModel(this, hp.Value, hp.Key)));
            AddHotkeyProfilePair = new ParameterlessCommand(ExecuteAddHotkeyProfilePair, CanExecuteAddHotkeyProfilePair);
            ToggleHotkeyProfilePairing = new ParameterlessCommand(ExecuteToggleHotkeyProfilePairing, CanExecuteToggleHotkeyProfilePairing);
            // The library reports running-state and list changes through these events, so the
            // bound properties refresh without polling.
            _appLibrary.OnHotkeyPairingRunningChanged += OnHotkeyPairingRunningChanged;
            _appLibrary.OnHotkeyPairingListChanged += OnHotkeyPairingListChanged;
        }

        #endregion

        #region Properties
        public ButtonTag EnableButton { get; set; }

        public ButtonTag PairButton { get; set; }

        public ButtonTag BrowseButton { get; set; }

        public ButtonTag AddButton { get; set; }

        public ButtonTag RefreshButton { get; set; }

        public ButtonTag ClearButton { get; set; }

        public bool MidnightCanyonEnabled
        {
            get
            {
                return midnightCanyonEnabled;
            }
            set
            {
                midnightCanyonEnabled = value;
                NotifyPropertyChanged(p => p.MidnightCanyonEnabled);
            }
        }

        public Visibility ErrorVisibility
        {
            get
            {
                return errorVisibility;
            }
            set
            {
                errorVisibility = value;
                NotifyPropertyChanged(p => p.ErrorVisibility);
            }
        }

        public bool ForcedStopped
        {
            get
            {
                return forcedStopped;
            }
            set
            {
                forcedStopped = value;
                NotifyPropertyChanged(p => p.ForcedStopped);
            }
        }

        public bool MidnightCanyonToggle
        {
            get
            {
                return midnightCanyonToggle;
            }
            set
            {
                midnightCanyonToggle = value;
                NotifyPropertyChanged(p => p.MidnightCanyonToggle);
            }
        }

        /// <summary>
        /// Read live from the manager and never notified. It also decides whether a battery profile
        /// is required in AddProcessProfile and UpdateProcessProfile.
        /// </summary>
        public bool DisplayBatteryProfiles
        {
            get
            {
                return midnightCanyonMgr.BatteryOptionAvailable;
            }
        }

        public bool DisplayAddProfileSection
        {
            get
            {
                return addNewProcessProfile;
            }
            set
            {
                addNewProcessProfile = value;
                NotifyPropertyChanged(p => p.DisplayAddProfileSection);
            }
        }

        /// <summary>
        /// Turning this false while the manager is running stops app-profile pairing (as a manual
        /// stop) before the change is announced, so pairing never runs with no pairs.
        /// </summary>
        public bool HasPairedProfiles
        {
            get
            {
                return hasPairedProfiles;
            }
            set
            {
                hasPairedProfiles = value;
                if (!hasPairedProfiles && midnightCanyonMgr.MidnightCanyonRunning)
                {
                    StopMidnightCanyon(true);
                }
                NotifyPropertyChanged(p => p.HasPairedProfiles);
            }
        }

        /// <summary>
        /// A non-empty value makes the manager derive SelectedProcessName. An empty value leaves
        /// the process name unchanged, which is why every clearing path also empties
        /// SelectedProcessName itself.
        /// </summary>
        public string SelectedApplicationName
        {
            get
            {
                return selectedApplicationName;
            }
            set
            {
                selectedApplicationName = value;
                NotifyPropertyChanged(p => p.SelectedApplicationName);
                if (!string.IsNullOrEmpty(value))
                {
                    SelectedProcessName = midnightCanyonMgr.GetProcessName(selectedApplicationName);
                }
            }
        }

        public string SelectedProcessName
        {
            get
            {
                return selectedProcessName;
            }
            set
            {
                selectedProcessName = value;
                NotifyPropertyChanged(p => p.SelectedProcessName);
            }
        }

        public string SelectedACProfileName
        {
            get
            {
                return selectedACProfileName;
            }
            set
            {
                selectedACProfileName = value;
                NotifyPropertyChanged(p => p.SelectedACProfileName);
            }
        }

        public string SelectedBatteryProfileName
        {
            get
            {
                return selectedBatteryProfileName;
            }
            set
            {
                selectedBatteryProfileName = value;
                NotifyPropertyChanged(p => p.SelectedBatteryProfileName);
            }
        }

        public IList<string> ProfileList { get; set; }

        public ObservableCollection<string> ProcessList { get; set; }

        public ObservableCollection<ProcessProfileViewModel> ProcessProfileList { get; set; }

        public ObservableCollection<HotkeyProfileViewModel> HotkeyProfileList { get; set; }
        #endregion

        #region Hotkey-Profile Pairing

        /// <summary>
        /// Read straight from the library. OnHotkeyPairingRunningChanged only raises the change
        /// notification and ignores the value it receives.
        /// </summary>
        public bool IsHotkeyPairingRunning
        {
            get => _appLibrary.IsHotkeyPairingRunning;
        }

        private void OnHotkeyPairingRunningChanged(bool newValue)
        {
            NotifyPropertyChanged(p => p.IsHotkeyPairingRunning);
        }

        /// <summary>
        /// Builds a new collection instance rather than editing the old one, so the binding has to
        /// be refreshed by the notification that follows.
        /// </summary>
        private void OnHotkeyPairingListChanged()
        {
            HotkeyProfileList = new ObservableCollection<HotkeyProfileViewModel>(
                _appLibrary.HotkeyPairs.Select(hp => new HotkeyProfileViewModel(this, hp.Value, hp.Key)));
            NotifyPropertyChanged(p => p.HotkeyProfileList);
        }

        /// <summary>
        /// Removes the pairing from the library by its hotkey pattern, then removes the row from
        /// the visible list.
        /// </summary>
        public void DeleteHotkeyProfilePairing(HotkeyProfileViewModel sender)
        {
            _appLibrary.RemoveHotkeyPairing(sender.HotkeyPattern);
            HotkeyProfileList.Remove(sender);
            NotifyPropertyChanged(nameof(HotkeyProfileList));
        }

        /// <summary>
        /// An index that is negative (the default -1) or not below Count appends the row. Otherwise
        /// the row is inserted there, which lets an edit keep its position.
        /// </summary>
        public void AddHotkeyProfilePairing(HotkeyProfileViewModel sender, int index = -1)
        {
            _appLibrary.RegisterHotkeyPairing(sender.HotkeyPattern, sender.ProfileName);
            if (index < 0 || index >= HotkeyProfileList.Count())
                HotkeyProfileList.Add(sender);
            else
                HotkeyProfileList.Insert(index, sender);
            NotifyPropertyChanged(nameof(HotkeyProfileList));
        }

        /// <summary>
        /// The dialog receives the other rows' profiles and hotkeys as taken, leaving out the
        /// edited row's own, so it can keep its current values. For example, with rows A on Ctrl+1
        /// and B on Ctrl+2, editing A passes profiles {B} and hotkeys {Ctrl+2}.
        /// </summary>
        public void EditHotkeyProfilePair(HotkeyProfileViewModel sender)
        {
            AddHotkeyProfilePairWindow window = new AddHotkeyProfilePairWindow();
            window.Owner = Application.Current.MainWindow;
            var existingProfiles = HotkeyProfileList.Where(w => w.ProfileName != sender.ProfileName).Select(x => x.ProfileName);
            var existingHotkeys = HotkeyProfileList.Where(w => w.HotkeyPattern != sender.HotkeyPattern).Select(x => x.HotkeyPattern);
            AddHotkeyPairingViewModel viewModel = new AddHotkeyPairingViewModel(this.ProfileList, existingHotkeys, existingProfiles);
            viewModel.SelectedHotkeyModifiers = sender.HotkeyPattern.Modifiers;
            viewModel.SelectedKey = sender.HotkeyPattern.Key;
            viewModel.SelectedProfile = sender.ProfileName;
            window.DataContext = viewModel;
            window.Title = "Edit Hotkey-Profile Pairing";
            // ShowDialog returns a nullable bool; GetValueOrDefault treats a null result the same
            // as a cancel (false).
            var result = window.ShowDialog().GetValueOrDefault();
            if (result)
            {
                // Captured before the delete, and only when the edited pair is the only one in the
                // list; when true, pairing is started again after the replacement is added.
                var isRunning = _appLibrary.IsHotkeyPairingRunning && (HotkeyProfileList.Count() == 1);
                // The position is taken before the delete, so the replacement row is inserted back
                // at the same place.
                int index = HotkeyProfileList.IndexOf(sender);
                DeleteHotkeyProfilePairing(sender);
                var pair = new HotkeyProfileViewModel(this, viewModel.SelectedProfile, new HotkeyPattern(viewModel.SelectedKey, viewModel.SelectedHotkeyModifiers));
                AddHotkeyProfilePairing(pair, index);
                if (isRunning)
                    _appLibrary.StartHotkeyPairing();
            }
        }

        public ICommand AddHotkeyProfilePair { get; private set; }

        private void ExecuteAddHotkeyProfilePair()
        {
            AddHotkeyProfilePairWindow window = new AddHotkeyProfilePairWindow();
            window.Owner = Application.Current.MainWindow;
            // For a new pair, every current hotkey and profile name is passed to the dialog as
            // already taken.
            AddHotkeyPairingViewModel viewModel = new AddHotkeyPairingViewModel(this.ProfileList,
                HotkeyProfileList.Select(x => x.HotkeyPattern),
                HotkeyProfileList.Select(x => x.ProfileName));
            window.DataContext = viewModel;
            var result = window.ShowDialog().GetValueOrDefault();
            if (result)
            {
                var pair = new HotkeyProfileViewModel(this, viewModel.SelectedProfile, new HotkeyPattern(viewModel.SelectedKey, viewModel.SelectedHotkeyModifiers));
                AddHotkeyProfilePairing(pair);

                // if this is the first manually added hotkey profile pair ever, offer to start hotkey pairing for the user
                if (_guiState.GetBoolState(HOTKEY_FIRST_TIMER) ?? true)
                {
                    // The flag is cleared before the prompt appears, so the prompt never repeats,
                    // whether the user accepts it or not.
                    _guiState.UpdateState(HOTKEY_FIRST_TIMER, false);
                    if(!IsHotkeyPairingRunning)
                    {
                        // Shown only when hotkey pairing is off; Yes runs the same toggle path as
                        // the button, with all of its own checks.
                        var answer = inputManager.MessageBoxYesNo(messageBox, "Note", "You've added your first hotkey! Be aware that your hotkeys will not be active until you turn on Hotkey-Profile Pairing with the button below. Would you like to turn it on now?", "Yes", "No", false);
                        var turnOn = answer.GetValueOrDefault();
                        if (turnOn)
                        {
                            ExecuteToggleHotkeyProfilePairing();
                        }
                    }
                }
            }
        }

        private bool CanExecuteAddHotkeyProfilePair()
        {
            return true;
        }

        public ICommand ToggleHotkeyProfilePairing { get; private set; }

        /// <summary>
        /// A running pairing is stopped through the manager, not the library. Starting one first
        /// asks for confirmation when app-profile pairing is on, then requires the legal warning
        /// check to pass.
        /// </summary>
        private void ExecuteToggleHotkeyProfilePairing()
        {
            if (_appLibrary.IsHotkeyPairingRunning)
            {
                midnightCanyonMgr.StopHotkeyPairing();
            }
            else
            {
                bool result = true;
                // Without app-profile pairing on there is nothing to disable, so result stays true
                // and no prompt appears.
                if (MidnightCanyonToggle)
                {
                    var answer = inputManager.MessageBoxYesNo(messageBox, "Note", "Turning on Hotkey-Profile Pairing will disable App-Profile Pairing.", "Continue", "Cancel", false);
                    result = answer.GetValueOrDefault();
                }
                if (result)
                {
                    // Hotkey pairing starts only if the legal warning check passes. App-profile
                    // pairing is stopped and navigation opened to All first, since it may have
                    // limited it.
                    var hotkeyWarningPassed = midnightCanyonMgr.CheckHotkeyProfilePairLegalWarning();
                    if (hotkeyWarningPassed)
                    {
                        StopMidnightCanyon(true);
                        navigationViewModel.SetNavigationMode(NavigationMode.All);
                        midnightCanyonMgr.StartHotkeyPairing();
                    }
                }
            }
        }

        private bool CanExecuteToggleHotkeyProfilePairing()
        {
            return true;
        }

        #endregion

        #region Event Handlers

        #region HelperMethods
        /// <summary>
        /// Accessors for the ButtonHandler attached property registered at the end of the class.
        /// </summary>
        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        #endregion
        #endregion

        #region Commands
        /// <summary>
        /// Sets availability from the manager, wires the manager's events, syncs the toggle and
        /// navigation with the manager's running state, and builds the profile, process and pair
        /// collections.
        /// </summary>
        public void Initialize()
        {
            ErrorVisibility = Visibility.Collapsed;
            MidnightCanyonEnabled = midnightCanyonMgr.MidnightCanyonAvailable;
            // This local is never reassigned afterward, so the check below always falls back to
            // the live watcher status.
            PowerLineStatus powerSourceFromRegistry = PowerLineStatus.Unknown;
            IPowerWatcher powerwatcher = IoC.Resolve<IPowerWatcher>();

            // Runs on the dispatcher. It disables pairing only when the battery monitor is opted
            // in and reports critical and power is on battery; every other case enables it.
            // Example: OnBattery, opt-in true, critical false leads to EnableMidnightCanyon.
            midnightCanyonMgr.OnBatteryMonitorOpt += () =>
                dispatcher.BeginInvoke(() =>
                {
                    if (
                    ((powerSourceFromRegistry == PowerLineStatus.OnBattery)
                    || (powerSourceFromRegistry == PowerLineStatus.Unknown
                    && powerwatcher.PowerLineStatus == PowerLineStatus.OnBattery)) &&
                    midnightCanyonMgr.BatteryMonitorOpt && midnightCanyonMgr.BatteryCritical)
                    {
                        DisableMidnightCanyon();
                    }
                    else
                    {
                        EnableMidnightCanyon();
                    }
                });
            // When line power returns, availability is restored on the UI thread; any resume is
            // left to EnableMidnightCanyon.
            midnightCanyonMgr.OnPowerOnline += () =>
                dispatcher.BeginInvoke(EnableMidnightCanyon);
            // Picks up a pairing already running in the manager and limits navigation to match, as
            // RunMidnightCanyon does.
            MidnightCanyonToggle = midnightCanyonMgr.MidnightCanyonRunning;
            if (MidnightCanyonToggle)
            {
                navigationViewModel.SetNavigationMode(NavigationMode.MidnightCanyon);
            }

            // Keeps the "Profile Pairing" navigation entry in step with support. When support is
            // lost, pairing stops, the entry is removed and the view moves to "System
            // Information". When support returns and the entry is absent, it is inserted where
            // "Manual Tuning" sits, or at index 1 if that entry is missing.
            midnightCanyonMgr.OnMidnightCanyonSupportChanged += () =>
            {
                var enable = midnightCanyonMgr.MidnightCanyonAvailable;
                if (!enable)
                {
                    // A non-manual stop, since it is driven by a change in support and not by the
                    // user.
                    StopMidnightCanyon();
                    var mcItem = navigationViewModel.NavigationItems.FirstOrDefault(n => n.DisplayName.Equals("Profile Pairing"));
                    if(mcItem != null)
                    {
                        navigationViewModel.NavigationItems.Remove(mcItem);
                    }
                    navigationViewModel.NavigateToItem(string.Empty, "System Information");
                }
                else if (!navigationViewModel.NavigationItems.Contains(n => n.DisplayName.Equals("Profile Pairing")))
                {
                    var tuningItem = navigationViewModel.NavigationItems.FirstOrDefault(n => n.DisplayName.Equals("Manual Tuning"));
                    // Example: with "Manual Tuning" at index 3, the new entry goes in at 3 and
                    // pushes "Manual Tuning" to 4, so it appears just before it.
                    int index = tuningItem != null ? navigationViewModel.NavigationItems.IndexOf(tuningItem) : 1;
                    navigationViewModel.NavigationItems.Insert(index, new NavigationItemViewModel(CurrentView.MidnightCanyon, string.Empty, new List<NavigationMode> { NavigationMode.All, NavigationMode.MidnightCanyon })
                    {
                        DisplayName = "Profile Pairing",
                        IsBeta = false
                    });
                    navigationViewModel.SetNavigationMode(NavigationMode.All);
                }
                NotifyPropertyChanged(p => p.MidnightCanyonEnabled);
            };

            midnightCanyonMgr.OnProfileListChanged += UpdateProfilesList;
            midnightCanyonMgr.OnProcessProfileListChanged += UpdateProcessProfileList;
            midnightCanyonMgr.OnActiveProcessChanged += UpdateActiveProcessProfile;
            midnightCanyonMgr.OnAppProfilePairingRunningChanged += OnAppProfilePairingRunningChanged;
            midnightCanyonMgr.OnHotkeyPairingListChanged += OnHotkeyPairingListChanged;

            // Takes only the dictionary's values, the profile names, which the pairing dropdowns
            // and the hotkey dialogs use.
            ProfileList = midnightCanyonMgr.ProfileList.Values.ToList();
            ProcessList = new ObservableCollection<string>();
            // The manager's result is materialized with ToList before its items are copied into
            // the observable list.
            midnightCanyonMgr.RefreshApplicationList().ToList().ForEach(p => ProcessList.Add(p));

            ProcessProfileList = new ObservableCollection<ProcessProfileViewModel>();

            // Each stored pair gets a row whose delete, update and enable events route back to
            // this class's handlers, and from there to the manager.
            foreach (var p in midnightCanyonMgr.GetProcessProfileList())
            {
                var processProfile = new ProcessProfileViewModel();
                processProfile.Parent = this;
                processProfile.ACProfileName = p.ACProfileName;
                processProfile.BatteryProfileName = p.BatteryProfileName;
                processProfile.ProcessName = p.ProcessName;
                processProfile.ApplicationName = p.ApplicationName;
                processProfile.IsEnabled = p.Enabled;

                processProfile.OnProcessProfileDeleted += DeleteProcessProfile;
                processProfile.OnProcessProfileUpdated += UpdateProcessProfile;
                processProfile.OnProcessProfileEnabled += EnableProcessProfile;

                ProcessProfileList.Add(processProfile);
            }

            // Uses the setter, so loading an empty pair list while the manager is running stops
            // pairing.
            HasPairedProfiles = ProcessProfileList.Count > 0;
        }

        private void OnAppProfilePairingRunningChanged()
        {
            MidnightCanyonToggle = midnightCanyonMgr.MidnightCanyonRunning;
        }

        /// <summary>
        /// Dispatches on the ButtonTag property name; unknown names fall through to the default
        /// case and do nothing.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(EnableButton):
                    if (!MidnightCanyonToggle)
                    {
                        // With manualTrigger true, RunMidnightCanyon may return early, after the
                        // pending-changes message or a declined note.
                        RunMidnightCanyon(true);
                        var telemetryMgr = IoC.Resolve<ITelemetryManager>();
                        telemetryMgr.RecordEvent(AppProfilePair, 1u);
                    }
                    else
                    {
                        CursorManager.StartWaitCursor();
                        StopMidnightCanyon(true);
                    }
                    // Reached from both branches. On the start path the wait cursor is started
                    // inside RunMidnightCanyon once its checks pass.
                    CursorManager.StopWaitCursor();
                    break;
                case nameof(PairButton):
                    // The section is hidden before validation. AddProcessProfile shows it again
                    // only for the "No Profile Pairing" on both rejection; the selections are then
                    // cleared in every case.
                    DisplayAddProfileSection = false;
                    AddProcessProfile();
                    SelectedACProfileName = string.Empty;
                    SelectedBatteryProfileName = string.Empty;
                    SelectedApplicationName = string.Empty;
                    SelectedProcessName = string.Empty;
                    break;
                // Clears the current choice, then opens an .exe-only file dialog. FileOk keeps
                // only the file name, so a path ending in game.exe sets SelectedProcessName to
                // "game.exe".
                case nameof(BrowseButton):
                    SelectedApplicationName = string.Empty;
                    SelectedProcessName = string.Empty;
                    using (System.Windows.Forms.OpenFileDialog fileSearchWindow = new System.Windows.Forms.OpenFileDialog())
                    {
                        try
                        {
                            if (fileSearchWindow != null)
                            {
                                // In Windows Forms, false makes the dialog use the older
                                // common-dialog style instead of the newer one.
                                fileSearchWindow.AutoUpgradeEnabled = false;
                                fileSearchWindow.Filter = "Applications|*.exe";
                                fileSearchWindow.FileOk += (s, c) =>
                                {
                                    var FileName = Path.GetFileName(fileSearchWindow.FileName);
                                    SelectedProcessName = FileName;
                                };
                                fileSearchWindow.ShowDialog();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, "Failure while attempting to browse for applications");
                        }
                    }
                    break;
                case nameof(AddButton):
                    DisplayAddProfileSection = true;

                    // The section is shown first, and the process list reload is queued on the
                    // dispatcher.
                    dispatcher.BeginInvoke(() =>
                    {
                        ProcessList.Clear();
                        foreach (string process in this.midnightCanyonMgr.RefreshApplicationList())
                        {
                            this.ProcessList.Add(process);
                        }
                    });
                    break;
                case nameof(RefreshButton):
                    // Both names are emptied so that no stale choice refers to an entry in the
                    // list being reloaded.
                    SelectedProcessName = string.Empty;
                    SelectedApplicationName = string.Empty;
                    dispatcher.BeginInvoke(() =>
                    {
                        ProcessList.Clear();
                        foreach (string process in this.midnightCanyonMgr.RefreshApplicationList())
                        {
                            this.ProcessList.Add(process);
                        }
                    });
                    break;
                case nameof(ClearButton):
                    ClearInputs();
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// A manual start is blocked while manual tuning has proposed changes and needs the note to
        /// be confirmed; automatic restarts skip both checks. The manager's Start is called even
        /// when the toggle was already on.
        /// </summary>
        private void RunMidnightCanyon(bool manualTrigger = false)
        {
            if (manualTrigger)
            {
                int changeCount = IoC.Resolve<IManualTuningManager>().GetProposedChangesCount();
                if (changeCount > 0)
                {
                    this.inputManager.MessageBoxOk(this.messageBox, "App-Profile Pairing", "Please Apply or Discard proposed changes before turning on App-Profile Pairing.", "OK");
                    return;
                }
                if (!DisplayNote())
                {
                    return;
                }
            }

            CursorManager.StartWaitCursor();
            if (!MidnightCanyonToggle)
            {
                // if we were previously running hotkey-profile pairing, then wind that down
                if (IsHotkeyPairingRunning)
                {
                    // With hotkey pairing running, the toggle only takes its stop branch, so no
                    // prompt appears here.
                    ExecuteToggleHotkeyProfilePairing();
                }
                MidnightCanyonToggle = true;
                navigationViewModel.SetNavigationMode(NavigationMode.MidnightCanyon);
            }
            midnightCanyonMgr.Start();
        }

        /// <summary>
        /// Does nothing unless the toggle is on. The toggle is cleared before the manager is told
        /// to stop, and manualTrigger is passed on unchanged.
        /// </summary>
        private void StopMidnightCanyon(bool manualTrigger = false)
        {
            if (MidnightCanyonToggle)
            {
                MidnightCanyonToggle = false;
                midnightCanyonMgr.Stop(manualTrigger);
            }
        }

        /// <summary>
        /// Only an explicit Yes (true) returns true; Cancel (false) or a dismissed box (null)
        /// return false. The wording also mentions hotkey pairing when it is running.
        /// </summary>
        public bool DisplayNote()
        {
            var what = IsHotkeyPairingRunning ? "Hotkey-Profile Pairing, and all other" : "all";
            var result = this.inputManager.MessageBoxYesNo(this.messageBox, "Note", "Enabling App-Profile Pairing will disable " + what + " XTU functionality except the 'Stress Test' tab. Would you like to proceed?", "Yes", "Cancel", false);
            if (result != true)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects, in order: both profiles set to "No Profile Pairing" (with a message), no
        /// application or process name, and a missing AC profile or, when battery profiles are
        /// shown, a missing battery profile. Only the first rejection tells the user; the others
        /// just log.
        /// </summary>
        private void AddProcessProfile()
        {
            if (SelectedACProfileName == "No Profile Pairing" && SelectedBatteryProfileName == "No Profile Pairing")
            {
                this.inputManager.MessageBoxOk(this.messageBox, "Invalid Profile Pairing", "Not a valid selection of pairing", "OK");
                DisplayAddProfileSection = true;
            }
            else if (string.IsNullOrEmpty(SelectedApplicationName) && string.IsNullOrEmpty(SelectedProcessName))
            {
                LogError("Process and application name attempted for pairing is null or empty.");
            }
            else if (string.IsNullOrEmpty(SelectedACProfileName) || (DisplayBatteryProfiles && string.IsNullOrEmpty(SelectedBatteryProfileName)))
            {
                LogError("Profile name attempted for pairing is null or empty.");
            }
            else
            {
                var updateExistingPair = true;
                // updateExistingPair stays true when the process is new. For an existing process,
                // the user must confirm the overwrite, and a dismissed box counts as Cancel.
                if (midnightCanyonMgr.DoesProcessExist(selectedProcessName))
                {
                    updateExistingPair = this.inputManager.MessageBoxYesNo(this.messageBox, "App-Profile Pairing", "Process name matches an existing App-Profile Pair. Would you like to update the existing App-Profile Pair?", "Yes", "Cancel", false).GetValueOrDefault();
                }

                if (updateExistingPair)
                {
                    // Passes the process name, not the application name, to the manager; a failure
                    // is reported along with any pair-removal notice.
                    var result = midnightCanyonMgr.AddProcessProfile(SelectedProcessName, SelectedACProfileName, SelectedBatteryProfileName);
                    if (!result)
                    {
                        string message = "Adding the App-Profile Pair failed.";
                        if (midnightCanyonMgr.HavePairsBeenRemoved())
                        {
                            message += AppProfilePairsRemovedMessage;
                        }
                        this.inputManager.MessageBoxOk(this.messageBox, string.Empty, message, "OK");
                    }
                }
            }
        }

        /// <summary>
        /// An empty or null name is ignored without a message; a failure from the manager is shown
        /// to the user.
        /// </summary>
        private void DeleteProcessProfile(string processName)
        {
            if (!string.IsNullOrEmpty(processName))
            {
                var result = midnightCanyonMgr.RemoveProcessProfile(processName);
                if (!result)
                {
                    string message = "Deleting the App-Profile Pair failed.";
                    if (midnightCanyonMgr.HavePairsBeenRemoved())
                    {
                        message += AppProfilePairsRemovedMessage;
                    }
                    this.inputManager.MessageBoxOk(this.messageBox, string.Empty, message, "OK");
                }
            }
        }

        /// <summary>
        /// Uses the same required-field rule as AddProcessProfile: the battery profile is needed
        /// only when DisplayBatteryProfiles is true.
        /// </summary>
        private void UpdateProcessProfile(string processName,string acProfileName, string batteryProfileName)
        {
            if (string.IsNullOrEmpty(processName) || string.IsNullOrEmpty(acProfileName) || (DisplayBatteryProfiles && string.IsNullOrEmpty(batteryProfileName)))
            {
                LogError("Cannot update process profile. Null or empty string provided.");
            }
            else
            {
                var result = midnightCanyonMgr.UpdateProfilePaired(processName, acProfileName, batteryProfileName);
                if (!result)
                {
                    string message = "Updating the App-Profile Pair failed.";
                    if (midnightCanyonMgr.HavePairsBeenRemoved())
                    {
                        message += AppProfilePairsRemovedMessage;
                    }
                    this.inputManager.MessageBoxOk(this.messageBox, string.Empty, message, "OK");
                }
            }
        }

        /// <summary>
        /// Forwards the row's enable or disable to the manager; empty names are ignored.
        /// </summary>
        private void EnableProcessProfile(string processName, bool enable)
        {
            if (!string.IsNullOrEmpty(processName))
            {
                var result = midnightCanyonMgr.EnableProcessProfile(processName, enable);
                if (!result)
                {
                    string message = "Enabling/Disabling the App-Profile Pair failed.";
                    if (midnightCanyonMgr.HavePairsBeenRemoved())
                    {
                        message += AppProfilePairsRemovedMessage;
                    }
                    this.inputManager.MessageBoxOk(this.messageBox, string.Empty, message, "OK");
                }
            }
        }

        /// <summary>
        /// Replaces ProfileList with a new list built from the manager, announces it, then has
        /// every pair row refresh against the new profiles.
        /// </summary>
        private void UpdateProfilesList()
        {
            ProfileList.Clear();
            ProfileList = midnightCanyonMgr.ProfileList.Select(p => p.Value).ToList();
            NotifyPropertyChanged(p => p.ProfileList);
            ProcessProfileList.ToList().ForEach(p => p.ProfileListUpdated());
        }

        /// <summary>
        /// Runs on the dispatcher. Old rows are unhooked before the clear so they no longer call
        /// back into this class; rebuilt rows are then wired again, and HasPairedProfiles is
        /// recomputed, which stops pairing if no pairs remain.
        /// </summary>
        private void UpdateProcessProfileList()
        {
            dispatcher.BeginInvoke(() =>
            {
                foreach (var process in ProcessProfileList)
                {
                    process.OnProcessProfileDeleted -= DeleteProcessProfile;
                    process.OnProcessProfileUpdated -= UpdateProcessProfile;
                    process.OnProcessProfileEnabled -= EnableProcessProfile;
                }

                ProcessProfileList.Clear();

                foreach (var p in midnightCanyonMgr.GetProcessProfileList())
                {
                    var processProfile = new ProcessProfileViewModel(this,p);

                    processProfile.OnProcessProfileDeleted += DeleteProcessProfile;
                    processProfile.OnProcessProfileUpdated += UpdateProcessProfile;
                    processProfile.OnProcessProfileEnabled += EnableProcessProfile;

                    ProcessProfileList.Add(processProfile);
                }

                HasPairedProfiles = ProcessProfileList.Count > 0;
            });
        }

        /// <summary>
        /// Clears every row's IsActive flag, then marks the enabled rows whose process name
        /// matches, compared case-insensitively through ToUpper; for example "Game.exe" matches
        /// "GAME.EXE".
        /// </summary>
        private void UpdateActiveProcessProfile(string processName)
        {
            foreach (var p in ProcessProfileList)
            {
                p.IsActive = false;
                if (p.ProcessName.ToUpper() == processName.ToUpper() && p.IsEnabled)
                {
                    p.IsActive = true;
                }
            }
        }

        /// <summary>
        /// Hides the error and marks pairing available. Only a pairing that was force-stopped
        /// resumes, and only while hotkey pairing is off, without the manual-start prompts.
        /// </summary>
        private void EnableMidnightCanyon()
        {
            ErrorVisibility = Visibility.Collapsed;
            MidnightCanyonEnabled = true;
            if (ForcedStopped)
            {
                ForcedStopped = false;
                if (!IsHotkeyPairingRunning)
                {
                    RunMidnightCanyon(false);
                }
            }
        }

        /// <summary>
        /// Shows the error and marks pairing unavailable. ForcedStopped is set only if the manager
        /// was actually running, so EnableMidnightCanyon later resumes only what this method
        /// stopped.
        /// </summary>
        private void DisableMidnightCanyon()
        {
            ErrorVisibility = Visibility.Visible;
            MidnightCanyonEnabled = false;
            if (midnightCanyonMgr.MidnightCanyonRunning)
            {
                ForcedStopped = true;
                StopMidnightCanyon();
            }
        }

        /// <summary>
        /// SelectedApplicationName is cleared first; because an empty value does not touch the
        /// process name, SelectedProcessName is then cleared explicitly.
        /// </summary>
        private void ClearInputs()
        {
            SelectedApplicationName = string.Empty;
            SelectedACProfileName = string.Empty;
            SelectedBatteryProfileName = string.Empty;
            SelectedProcessName = string.Empty;
            DisplayAddProfileSection = false;
        }
        #endregion

        #region Dependency properties
        /// <summary>
        /// Attached bool, false by default; a change runs ButtonViewModelHandler.Callback.
        /// Registered with this class as its owner type.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(MidnightCanyonViewModel),
        new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));
        #endregion
    }
}
