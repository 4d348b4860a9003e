/*
 * Backs the settings screen and the update indicator with bindable state. SettingsViewModel
 * forwards most options straight to injected managers, but keeps tuning step sizes in local
 * buffers until UserChangedStep commits them. Theme selection lives in static fields shared by
 * every instance and by the static startup, registry and telemetry helpers. Update status flows
 * from the update model's OnStatusChanged event into SettingsViewModel's status text and into
 * SoftwareUpdateViewModel's indicator, whose buttons reach ButtonClick through ButtonTag names.
 * BetaFeatureViewModel wraps one toggle and raises an event on each change, which
 * SettingsViewModel uses to push the flag into its manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using Intel.Overclocking.SDK;
using BravaRex.Common;
using Microsoft.Win32;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.Managers.Interfaces;
using PerfTune.Models.SoftwareUpdate;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon;
using XtuCoreClient;
using Logging = PerfTuneCommon.Logging;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// Settings View Model for the Settings View
    /// </summary>
    public class SettingsViewModel : ViewModelBase<SettingsViewModel>
    {
        /// <summary>
        /// Label and explanatory text handed to the single BetaFeatureViewModel that the
        /// constructor builds when the platform reports support; they become that feature's
        /// FeatureName and FeatureDescription.
        /// </summary>
        static readonly string MidnightCanyonFeature = "Enable App-Profile Pairing";
        static readonly string MidnightCanyonDescription = "App-Profile Pairing allows you to dynamically tune your system to optimize the performance of a set of applications.";

        /// <summary>
        /// Holds no cached copies: EnableMidnightCanyon, BatteryMonitorOpt and PercentageValue read
        /// and write this manager directly, so their values always come from it.
        /// </summary>
        private readonly IMidnightCanyonManager midnightCanyonManager;
        private Visibility batteryAvailable;

        private IStateManager stateManager;
        private ITelemetryMessageViewModel teleViewModel;
        private IManualTuningManager manualTuningManager;
        private IUpdateModel updateModel;

        private string telemetryMessage = string.Empty;
        private bool telemetryEnabled = false;
        private string message = string.Empty;
        /// <summary>
        /// Starts true when the update model already holds a non-empty IgnoreVersion; after
        /// construction it changes only through IgnoreVersionExists.
        /// </summary>
        private bool ignoreVersionExists = false;
        private bool allowIgnoreUpdates = false;
        private bool isViewLogEnabled;

        private bool restored = false;
        /// <summary>
        /// Holds zero or one entry, because the constructor adds the beta feature only when the
        /// platform supports it; exposed read-only through BetaFeatureAvailability.
        /// </summary>
        private IList<BetaFeatureViewModel> betaFeatures = new List<BetaFeatureViewModel>();

        private string selectedPowerPlan;

        /// <summary>
        /// Pending step sizes chosen in the drop-downs. Nothing reaches the tuning manager until
        /// UserChangedStep is set while userStepSizeInputChanged is true, and then all five are
        /// written together.
        /// </summary>
        private decimal powerStepValue;
        private decimal volatgeStepValue;
        private decimal currentStepValue;
        private decimal timeStepValue;
        private decimal bclkStepValue;

        /// <summary>
        /// Set by any of the five step-value setters and cleared after UserChangedStep commits the
        /// buffers, so an untouched form commits nothing.
        /// </summary>
        private bool userStepSizeInputChanged = false;

        /// <summary>
        /// Position of each current step size within its manager list of valid sizes, found with
        /// FindIndex in the constructor; -1 when the current size is not in its list.
        /// </summary>
        private int powerStepSizeIndex;
        private int voltageStepSizeIndex;
        private int currentStepSizeIndex;
        private int timeStepSizeIndex;
        private int bclkStepSizeIndex;

        /// <summary>
        /// Theme state is static, so every instance and the static helpers below share one selected
        /// theme, one startup theme and one enable flag.
        /// </summary>
        public static bool themeSwitchButtonsEnabled;
        public static UI_THEME activeTheme;
        public static UI_THEME applicationStartUpTheme;

        /// <summary>
        /// Registry value name under which SetColorThemeRegistry stores the theme as the text of
        /// its integer enum value, and from which GetIntelUIThemeColor reads it back.
        /// </summary>
        private const string IntelUIThemeRegistry = "UIColorTheme";
        /// <summary>
        /// Event names passed to the telemetry manager by RecordThemeChangeTelemetryEvent.
        /// </summary>
        private const string IntelDarkThemeKey = "IntelDarkTheme";
        private const string IntelLightThemeKey = "IntelLightTheme";

        /// <summary>
        /// Radio-button backing flags; both theme properties keep these two as complements whenever
        /// either property is set.
        /// </summary>
        private static bool lightRadioButtonOn = false;

        private static bool darkRadioButtonOn = false;

        public static string restartMessageText = string.Empty;

        public static readonly string darkThemeText = "Dark";

        public static readonly string lightThemeText = "Light";

        /// <summary>
        /// Resolved from the IoC container by the field initializer, before the constructor body
        /// runs; DisableXtuLogging forwards each change to it.
        /// </summary>
        IMonitoringManager monitoringManager = IoC.Resolve<IMonitoringManager>();
        private readonly IPrimaryDisplayViewModel primaryDisplayViewModel;
        private Visibility optionVisibility;
        /// <summary>
        /// Read once when the type is first used, so every instance starts from the logging state
        /// Log reports; later changes go through DisableXtuLogging.
        /// </summary>
        private static bool disableLogging = Log.IsXtuLoggingDisabled();

        /// <summary>
        /// Requires every dependency except primaryDisplayViewModel to be non-null, checked by
        /// Contract.Assert. It wires the update-status feed, builds the optional beta feature,
        /// derives the visibility flags, and loads the five step-size indexes, buffers and
        /// availability flags from the tuning manager.
        /// </summary>
        public SettingsViewModel(
            IManualTuningManager tuningManager,
            IUiPlatformDetect platformDetect,
            IMidnightCanyonManager mncManager,
            IStateManager stateMgr,
            ITelemetryMessageViewModel telemetryVm,
            IUpdateModel swupdate,
            IPrimaryDisplayViewModel primaryDisplayViewModel)
        {
            BravaRex.Common.Contract.Assert(tuningManager != null, "registryAbstraction must not be null");
            BravaRex.Common.Contract.Assert(mncManager != null, "midnightCanyonManager must not be null");
            BravaRex.Common.Contract.Assert(platformDetect != null, "platformDetect must not be null");
            BravaRex.Common.Contract.Assert(stateMgr != null, "stateManager must not be null");
            BravaRex.Common.Contract.Assert(telemetryVm != null, "TelemetryViewModel must not be null");
            BravaRex.Common.Contract.Assert(swupdate != null, "UpdateModel must not be null");
            midnightCanyonManager = mncManager;
            stateManager = stateMgr;
            var midnightCanyonSupported = platformDetect.IsMidnightCanyonSupported;
            this.manualTuningManager = tuningManager;
            this.teleViewModel = telemetryVm;
            // Copied once; nothing here rereads the telemetry view model's message later.
            this.TelemetryMessage = this.teleViewModel.TelemetryInfoMessage;
            this.updateModel = swupdate;
            // Null and empty both give false; any other text counts as an ignored version
            // existing.
            ignoreVersionExists = !string.IsNullOrEmpty(this.updateModel.IgnoreVersion);

            // Subscribing and then calling the handler with the current status makes UpdaterStatus
            // and AllowIgnoreUpdates correct at once instead of only after the next status change;
            // updateModel must already be assigned at this point.
            updateModel.OnStatusChanged += OnStatusChanged;
            OnStatusChanged(updateModel.UpdateStatus);

            // The log-folder button is enabled only if the log directory exists at construction
            // time; it is not rechecked afterwards.
            IsViewLogEnabled = Directory.Exists(FileSystemCommon.XtuLogDataDirectory);
            this.primaryDisplayViewModel = primaryDisplayViewModel;
            // Queried once here; EnableBootPersistence reports true only when this is true.
            IsWatchdogPresent = Intel.Overclocking.SDK.ServiceInfo.ServiceInfoLibrary.Instance.WatchdogTimer.IsWatchdogTimerPresent();

            if (midnightCanyonSupported)
            {
                // The initial FeatureEnable is assigned in the initializer, before the handler
                // below is attached, so this first assignment does not write back into
                // EnableMidnightCanyon.
                BetaFeatureViewModel midnightCanyonFeature = new BetaFeatureViewModel(MidnightCanyonFeature, MidnightCanyonDescription)
                {
                    FeatureEnable = EnableMidnightCanyon
                };

                // After construction, each toggle copies the feature flag into
                // EnableMidnightCanyon, which writes the manager.
                midnightCanyonFeature.OnFeatureVisibilityUpdated += () =>
                {
                    EnableMidnightCanyon = midnightCanyonFeature.FeatureEnable;
                };

                betaFeatures.Add(midnightCanyonFeature);
            }

            // Hidden keeps the drop-down's layout space while invisible, whereas BatteryAvailable
            // uses Collapsed, which removes the row; the battery row appears only when the manager
            // reports both the battery option and the feature as available.
            OptionVisibility = BatteryMonitorOpt ? Visibility.Visible : Visibility.Hidden;
            BatteryAvailable = midnightCanyonManager.BatteryOptionAvailable && midnightCanyonManager.MidnightCanyonAvailable ? Visibility.Visible : Visibility.Collapsed;

            // GetValueOrDefault treats a missing stored state as false. Assigning TelemetryEnabled
            // also calls UpdateState, so the value read here is written back through the telemetry
            // view model.
            bool themeTelemetryEnabled = stateMgr.GetBoolState(teleViewModel.TelemetryEnableKey).GetValueOrDefault();
            if (themeTelemetryEnabled)
            {
                TelemetryEnabled = true;
            }
            else
            {
                TelemetryEnabled = false;
            }

            // FindIndex compares with decimal equality, so 5 and 5.0 match; a current size missing
            // from its list leaves that index at -1.
            powerStepSizeIndex = manualTuningManager.PowerPossibleValidStepSize.FindIndex(x => x.Equals(manualTuningManager.PowerStepSize));
            voltageStepSizeIndex = manualTuningManager.VoltagePossibleValidStepSize.FindIndex(x => x.Equals(manualTuningManager.VoltageStepSize));
            currentStepSizeIndex = manualTuningManager.CurrentPossibleValidStepSize.FindIndex(x => x.Equals(manualTuningManager.CurrentStepSize));
            timeStepSizeIndex = manualTuningManager.TimePossibleValidStepSize.FindIndex(x => x.Equals(manualTuningManager.TimeDurationStepSize));
            bclkStepSizeIndex = manualTuningManager.BclkPossibleValidStepSize.FindIndex(x => x.Equals(manualTuningManager.BclkStepSize));

            // The buffers start at the current step sizes, so committing one changed step size
            // keeps the others instead of writing zero for them.
            powerStepValue = manualTuningManager.PowerStepSize;
            volatgeStepValue = manualTuningManager.VoltageStepSize;
            currentStepValue = manualTuningManager.CurrentStepSize;
            timeStepValue = manualTuningManager.TimeDurationStepSize;
            bclkStepValue = manualTuningManager.BclkStepSize;

            // A kind of step is offered only when its controls exist and the manager lists at
            // least one valid size; these flags are set once here without change notification.
            IsPowerStepsAvailable = manualTuningManager.PowerControlsAvailable && manualTuningManager.PowerPossibleValidStepSize.Count != 0;
            IsVoltageStepsAvailable = manualTuningManager.VoltageControlsAvailable && manualTuningManager.VoltagePossibleValidStepSize.Count != 0;
            IsCurrentStepsAvailable = manualTuningManager.CurrentControlsAvailable && manualTuningManager.CurrentPossibleValidStepSize.Count != 0;
            IsTimeStepsAvailable = manualTuningManager.TimeControlsAvailable && manualTuningManager.TimePossibleValidStepSize.Count != 0;
            IsBclkStepsAvailable = manualTuningManager.BclkControlAvailable && manualTuningManager.BclkPossibleValidStepSize.Count != 0;
        }

        /// <summary>
        /// Gets and sets if minimize on startup is checked
        /// </summary>
        public bool MinimizeOnStartup
        {
            // Stored in the primary display view model; this property only forwards the value and
            // raises its own notification.
            get => primaryDisplayViewModel.MinimizeOnStartup;
            set
            {
                primaryDisplayViewModel.MinimizeOnStartup = value;
                NotifyPropertyChanged(nameof(MinimizeOnStartup));
            }
        }


        /// <summary>
        /// Get and sets if Battery Monitor option is enabled
        /// </summary>
        public bool BatteryMonitorOpt
        {
            // Setting the option also recomputes OptionVisibility: true shows the drop-down, false
            // hides it while keeping its space.
            get { return midnightCanyonManager.BatteryMonitorOpt; }
            set
            {
                midnightCanyonManager.BatteryMonitorOpt = value;
                OptionVisibility = (value ? Visibility.Visible : Visibility.Hidden);
                NotifyPropertyChanged(p => p.BatteryMonitorOpt);
            }
        }

        /// <summary>
        /// Gets and sets the visibility of the Battery Monitor option
        /// </summary>
        public Visibility BatteryAvailable
        {
            get { return batteryAvailable; }
            set
            {
                batteryAvailable = value;
                NotifyPropertyChanged(p => p.BatteryAvailable);
            }
        }

        /// <summary>
        /// Gets or sets the option drop down list visibility value.
        /// </summary>
        public Visibility OptionVisibility
        {
            get
            {
                return optionVisibility;
            }
            set
            {
                optionVisibility = value;
                NotifyPropertyChanged(p => p.OptionVisibility);
            }
        }

        /// <summary>
        /// Gets or Sets Percentage Value 
        /// </summary>
        public string PercentageValue
        {
            // Kept as text in the manager; no parsing or range check happens here.
            get { return midnightCanyonManager.PercentageValue; }
            set
            {
                midnightCanyonManager.PercentageValue = value;
                NotifyPropertyChanged(p => p.PercentageValue);
            }
        }

        /// <summary>
        /// Gets and sets if Disable Updates is checked
        /// </summary>
        public bool DisableUpdates
        {
            // Forwarded straight to the update model; this setter starts or stops nothing itself.
            get { return updateModel.UpdateDisable; }
            set
            {
                updateModel.UpdateDisable = value;
                NotifyPropertyChanged(p => p.DisableUpdates);
            }
        }

        /// <summary>
        /// Gets and sets the updater message string
        /// </summary>
        public string UpdaterStatus
        {
            // Filled by OnStatusChanged from the update model's status; see that method for the
            // texts.
            get { return message; }
            set
            {
                message = value;
                NotifyPropertyChanged(p => p.UpdaterStatus);
            }
        }

        /// <summary>
        /// Gets and sets can ignore updates is checked
        /// </summary>
        public bool AllowIgnoreUpdates
        {
            // True only while an update is Available, as set by OnStatusChanged.
            get { return allowIgnoreUpdates; }
            set
            {
                allowIgnoreUpdates = value;
                NotifyPropertyChanged(p => p.AllowIgnoreUpdates);
            }
        }

        /// <summary>
        /// Gets and sets if a version is still ignored
        /// </summary>
        public bool IgnoreVersionExists
        {
            get { return ignoreVersionExists; }
            set
            {
                ignoreVersionExists = value;
                NotifyPropertyChanged(p => p.IgnoreVersionExists);
            }
        }

        /// <summary>
        /// Gets and sets if logging is disabled
        /// </summary>
        public bool DisableXtuLogging
        {
            // Pushes the change to the monitoring manager and to both logging facilities, in that
            // order, before notifying the view; since the field is static, every instance reports
            // the same value.
            get { return disableLogging; }
            set
            {
                disableLogging = value;
                monitoringManager.UpdateLoggingStatus(disableLogging);
                Logging.DisableXtuLogging(disableLogging);
                Log.DisableXtuLogging(disableLogging);
                NotifyPropertyChanged(nameof(DisableXtuLogging));
            }
        }

        /// <summary>
        /// Gets and sets if retune on boot is enabled
        /// </summary>
        public bool EnableBootPersistence
        {
            // True only when the manager has the flag set and a watchdog timer was found; the
            // setter writes the manager regardless, so with no watchdog, setting true still reads
            // back false.
            get { return manualTuningManager.EnableBootPersistence && IsWatchdogPresent; }
            set
            {
                manualTuningManager.EnableBootPersistence = value;
                NotifyPropertyChanged(nameof(EnableBootPersistence));
            }
        }

        /// <summary>
        /// Gets and sets if the View Log Folder button is enabled
        /// </summary>
        public bool IsViewLogEnabled
        {
            get => isViewLogEnabled;
            set
            {
                isViewLogEnabled = value;
                NotifyPropertyChanged(nameof(IsViewLogEnabled));
            }
        }

        /// <summary>
        /// Set once by the constructor from the service-info library; it raises no change
        /// notification.
        /// </summary>
        public bool IsWatchdogPresent
        {
            get; set;
        }

        /// <summary>
        /// Fixed label texts for the two theme radio buttons, taken from the shared static strings.
        /// </summary>
        public String LightThemeLablelText
        {
            get
            {
                return lightThemeText;
            }
        }

        public string DarkThemeLablelText
        {
            get
            {
                return darkThemeText;
            }
        }

        /// <summary>
        /// Setting either theme property sets the other to the opposite value and notifies both, so
        /// the radio buttons stay exclusive; setting one to false selects the other.
        /// </summary>
        public bool LightThemeSelected
        {
            get
            {
                return lightRadioButtonOn;
            }

            set
            {
                lightRadioButtonOn = value;
                NotifyPropertyChanged(nameof(LightThemeSelected));

                darkRadioButtonOn = !value;
                NotifyPropertyChanged(nameof(DarkThemeSelected));
            }
        }

        public bool DarkThemeSelected
        {
            get
            {
                return darkRadioButtonOn;
            }

            set
            {
                darkRadioButtonOn = value;
                NotifyPropertyChanged(nameof(DarkThemeSelected));

                lightRadioButtonOn = !value;
                NotifyPropertyChanged(nameof(LightThemeSelected));
            }
        }

        /// <summary>
        /// Get current Intel Color Theme
        /// </summary>
        public static string GetCurrentActiveTheme
        {
            // Maps the shared activeTheme to its label: INTEL_THEME_DARK gives Dark,
            // INTEL_THEME_LIGHT gives Light, and anything else gives the enum name of
            // INTEL_THEME_UNKNOWN.
            get
            {
                if(activeTheme == UI_THEME.INTEL_THEME_DARK)
                {
                    return darkThemeText;
                }
                else if (activeTheme == UI_THEME.INTEL_THEME_LIGHT)
                {
                    return lightThemeText;
                }
                else
                {
                    return UI_THEME.INTEL_THEME_UNKNOWN.ToString();
                }
            }
        }

        /// <summary>
        /// Get current Intel Color Theme
        /// </summary>
        public static string GetIntelUIThemeColor()
        {
            // Defaults to the dark theme's enum name, so a missing key, a missing value, a
            // non-string value or any unmatched text all yield dark.
            String currentIntelUITheme = UI_THEME.INTEL_THEME_DARK.ToString();
            try
            {
                RegistryKey parentRegistryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService", true);
                if (parentRegistryKey != null)
                {
                    string intelUIThemeRegistryValue = parentRegistryKey.GetValue(IntelUIThemeRegistry) as string;

                    // The stored value is the text of an integer enum value, as
                    // SetColorThemeRegistry writes it; only an exact match with the light theme's
                    // number switches the result to light.
                    if (intelUIThemeRegistryValue == ((int)UI_THEME.INTEL_THEME_LIGHT).ToString())
                    {
                        currentIntelUITheme = UI_THEME.INTEL_THEME_LIGHT.ToString();
                    }
                    parentRegistryKey.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception is written to the console and the dark default is returned.
                Console.WriteLine("Exception while getting Intel UI Color Theme" + ex.ToString());
            }
            return currentIntelUITheme;
        }

        /// <summary>
        /// Set initial theme setting on application startup
        /// </summary>
        public static void SetInitialThemeSettings(bool isVisible, UI_THEME theme)
        {
            // Seeds the shared theme state at startup: activeTheme and applicationStartUpTheme
            // take the same value, so RecordThemeChangeTelemetryEvent sees no change yet. Any
            // theme other than light turns the dark flag on; the opposite flag is left as it was.
            themeSwitchButtonsEnabled = isVisible;
            activeTheme = theme;
            applicationStartUpTheme = theme;

            if (theme == UI_THEME.INTEL_THEME_LIGHT)
            {
                lightRadioButtonOn = true;
            }
            else
            {
                darkRadioButtonOn = true;
            }
        }

        /// <summary>
        /// Set the Current selected theme, and store new theme value in the registry
        /// </summary>
        public static void SetColorThemeRegistry(UI_THEME keyValue)
        {
            try
            {
                // Creates the key when it does not exist yet, then stores the enum's integer as a
                // string value.
                RegistryKey parentRegistryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService", true);
                if (parentRegistryKey == null)
                {
                    parentRegistryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Intel\\XTUService");
                }
                parentRegistryKey.SetValue(IntelUIThemeRegistry, ((int)keyValue).ToString());
                parentRegistryKey.Close();
            }
            catch (Exception ex)
            {
                // Errors are only written to the console; the caller gets no sign that the theme
                // was not stored.
                Console.WriteLine("Exception while setting Intel UI Color Theme Registry" + ex.ToString());
            }
        }

        /// <summary>
        /// Record Telemetry events for Intel Color theme selected
        /// </summary>
        public static void RecordThemeChangeTelemetryEvent(ITelemetryManager telemetryManager)
        {
            // Records only when the active theme differs from the startup theme, and then only for
            // light or dark; an unknown theme records nothing. Each call records a count of 1, so
            // two calls after one change record two events.
            if (activeTheme != applicationStartUpTheme)
            {
                if (activeTheme == UI_THEME.INTEL_THEME_LIGHT)
                {
                    telemetryManager.RecordEvent(
                        IntelLightThemeKey,
                        1u);
                }
                else if (activeTheme == UI_THEME.INTEL_THEME_DARK)
                {
                    telemetryManager.RecordEvent(
                        IntelDarkThemeKey,
                        1u);
                }
            }
        }

        /// <summary>
        /// Theme switch buton clickable flag
        /// </summary>
        public bool ThemeSwitchButtonsEnabled
        {
            get
            {
                return themeSwitchButtonsEnabled;
            }

            set
            {
                // Writes the shared static flag, so the value applies to every instance.
                themeSwitchButtonsEnabled = value;
                NotifyPropertyChanged(nameof(ThemeSwitchButtonsEnabled));
            }
        }

        /// <summary>
        /// Gets and sets if telemetry is enabled
        /// </summary>
        public bool TelemetryEnabled
        {
            get { return telemetryEnabled; }
            set
            {
                // Also stores the value through the telemetry view model under its enable key, the
                // same key the constructor reads at startup.
                telemetryEnabled = value;
                teleViewModel.UpdateState(teleViewModel.TelemetryEnableKey, value);
                NotifyPropertyChanged(p => p.TelemetryEnabled);
            }
        }

        /// <summary>
        /// Gets and sets what the Telemetry Message is that is shown.
        /// </summary>
        public string TelemetryMessage
        {
            get { return telemetryMessage; }
            set
            {
                telemetryMessage = value;
                NotifyPropertyChanged(p => p.TelemetryMessage);
            }
        }

        /// <summary>
        /// Gets and sets the currently selected power plan
        /// </summary>
        public string SelectedPowerPlan
        {
            get { return selectedPowerPlan; }
            // Stores the value without raising a change notification, so bound views are not
            // refreshed by it.
            set
            {
                selectedPowerPlan = value;
            }
        }

        /// <summary>
        /// Gets and sets if options have been recently restored
        /// </summary>
        public bool Restored
        {
            get { return restored; }
            set
            {
                restored = value;
                NotifyPropertyChanged(p => p.Restored);
            }
        }

        /// <summary>
        /// Gets and sets if enabling Midnight Canyon is checked
        /// </summary>
        public bool EnableMidnightCanyon
        {
            // Reads and writes the manager's MidnightCanyonAvailable flag; the beta feature's
            // handler in the constructor sets it from the toggle.
            get { return midnightCanyonManager.MidnightCanyonAvailable; }
            set
            {
                midnightCanyonManager.MidnightCanyonAvailable = value;
                NotifyPropertyChanged(p => p.EnableMidnightCanyon);
            }
        }

        /// <summary>
        /// Gets and sets step size value for power
        /// </summary>
        public decimal PowerStepValue
        {
            // The getter returns the size already committed in the manager, while the setter only
            // fills the local buffer and marks input as changed; the manager changes when
            // UserChangedStep is set. The other four step properties follow the same pattern.
            get { return manualTuningManager.PowerStepSize; }
            set
            {
                userStepSizeInputChanged = true;
                powerStepValue = value;
                NotifyPropertyChanged(p => p.PowerStepValue);
            }
        }

        /// <summary>
        /// Gets and sets step size drop down index for Power
        /// </summary>
        public int PowerStepSizeIndex
        {
            get
            {
                return powerStepSizeIndex;
            }
            set
            {
                // Stores the index and feeds the list entry at that position into PowerStepValue;
                // with a list of 1, 5, 10, index 2 gives 10. An index outside the list throws from
                // the List indexer.
                powerStepSizeIndex = value;
                PowerStepValue = manualTuningManager.PowerPossibleValidStepSize[value];
            }
        }

        /// <summary>
        /// Gets the possible list of step size for power
        /// </summary>
        public List<string> PowerPossibleStepSizeValues
        {
            // Builds display strings from the valid sizes with the custom format "##.", which
            // prints no fractional digits; positions match the list PowerStepSizeIndex indexes
            // into.
            get { return manualTuningManager.PowerPossibleValidStepSize.ConvertAll(x => x.ToString("##.").ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Gets and sets if step sizes for power are available
        /// </summary>
        public bool IsPowerStepsAvailable
        {
            get; set;
        }

        /// <summary>
        /// Gets and sets step size value for voltage
        /// </summary>
        public decimal VoltageStepValue
        {
            get { return manualTuningManager.VoltageStepSize; }
            set
            {
                userStepSizeInputChanged = true;
                // Buffers only; the committed voltage size changes in UserChangedStep.
                volatgeStepValue = value;
                NotifyPropertyChanged(p => p.VoltageStepValue);
            }
        }

        /// <summary>
        /// Gets and sets step size drop down index for Voltage
        /// </summary>
        public int VoltageStepSizeIndex
        {
            get
            {
                return voltageStepSizeIndex;
            }
            set
            {
                voltageStepSizeIndex = value;
                // Same index-to-buffer step as PowerStepSizeIndex, using the voltage list.
                VoltageStepValue = manualTuningManager.VoltagePossibleValidStepSize[value];
            }
        }

        /// <summary>
        /// Gets the possible list of step size for Voltage
        /// </summary>
        public List<string> VoltagePossibleStepSizeValues
        {
            // Display strings for the voltage list, formatted as for power; positions match
            // VoltageStepSizeIndex.
            get { return manualTuningManager.VoltagePossibleValidStepSize.ConvertAll(x => x.ToString("##.").ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Gets and sets if step sizes for voltage are available
        /// </summary>
        public bool IsVoltageStepsAvailable
        {
            get; set;
        }

        /// <summary>
        /// Gets and sets step size value for current
        /// </summary>
        public decimal CurrentStepValue
        {
            get { return manualTuningManager.CurrentStepSize; }
            set
            {
                userStepSizeInputChanged = true;
                // Buffers only; the committed current size changes in UserChangedStep.
                currentStepValue = value;
                NotifyPropertyChanged(p => p.CurrentStepValue);
            }
        }

        /// <summary>
        /// Gets and sets step size drop down index for Current
        /// </summary>
        public int CurrentStepSizeIndex
        {
            get
            {
                return currentStepSizeIndex;
            }
            set
            {
                currentStepSizeIndex = value;
                // Same index-to-buffer step as PowerStepSizeIndex, using the current list.
                CurrentStepValue = manualTuningManager.CurrentPossibleValidStepSize[value];
            }
        }

        /// <summary>
        /// Gets the possible list of step size for Current
        /// </summary>
        public List<string> CurrentPossibleStepSizeValues
        {
            get { return manualTuningManager.CurrentPossibleValidStepSize.ConvertAll(x => x.ToString("##.").ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Gets and sets if step sizes for Current are available
        /// </summary>
        public bool IsCurrentStepsAvailable
        {
            get; set;
        }

        /// <summary>
        /// Gets and sets step size value for time
        /// </summary>
        public decimal TimeDurationStepValue
        {
            get { return manualTuningManager.TimeDurationStepSize; }
            set
            {
                userStepSizeInputChanged = true;
                // Buffers only; the committed time-duration size changes in UserChangedStep.
                timeStepValue = value;
                NotifyPropertyChanged(p => p.TimeDurationStepValue);
            }
        }

        /// <summary>
        /// Gets and sets step size drop down index for Time
        /// </summary>
        public int TimeStepSizeIndex
        {
            get
            {
                return timeStepSizeIndex;
            }
            set
            {
                timeStepSizeIndex = value;
                // Same index-to-buffer step as PowerStepSizeIndex, using the time list.
                TimeDurationStepValue = manualTuningManager.TimePossibleValidStepSize[value];
            }
        }

        /// <summary>
        /// Gets the possible list of step size for time
        /// </summary>
        public List<string> TimePossibleStepSizeValues
        {
            get { return manualTuningManager.TimePossibleValidStepSize.ConvertAll(x => x.ToString("##.").ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Gets and sets if step sizes for time are available
        /// </summary>
        public bool IsTimeStepsAvailable
        {
            get; set;
        }

        /// <summary>
        /// Gets and sets step size value for bclk
        /// </summary>
        public decimal BclkStepValue
        {
            get { return manualTuningManager.BclkStepSize; }
            set
            {
                userStepSizeInputChanged = true;
                // Buffers only; the committed bclk size changes in UserChangedStep.
                bclkStepValue = value;
                NotifyPropertyChanged(p => p.BclkStepValue);
            }
        }

        /// <summary>
        /// Gets and sets step size drop down index for Bclk
        /// </summary>
        public int BclkStepSizeIndex
        {
            get
            {
                return bclkStepSizeIndex;
            }
            set
            {
                bclkStepSizeIndex = value;
                // Same index-to-buffer step as PowerStepSizeIndex, using the bclk list.
                BclkStepValue = manualTuningManager.BclkPossibleValidStepSize[value];
            }
        }

        /// <summary>
        /// Gets the possible list of step size for Bclk
        /// </summary>
        public List<string> BclkPossibleStepSizeValues
        {
            get { return manualTuningManager.BclkPossibleValidStepSize.ConvertAll(x => x.ToString("##.").ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Gets and sets if step sizes for bclk are available
        /// </summary>
        public bool IsBclkStepsAvailable
        {
            get; set;
        }

        /// <summary>
        /// Gets and sets the user changed step size to true
        /// </summary>
        public bool UserChangedStep
        {
            // Reads the manager's flag, not the local change marker.
            get { return manualTuningManager.UserChangedStepSize; }
            set
            {
                // Commits only if some step value was set since the last commit; otherwise the
                // assignment, including its value, is ignored. All five buffers are written, so
                // untouched kinds get the sizes loaded in the constructor or chosen earlier.
                if (userStepSizeInputChanged)
                {
                    manualTuningManager.PowerStepSize = powerStepValue;
                    manualTuningManager.VoltageStepSize = volatgeStepValue;
                    manualTuningManager.CurrentStepSize = currentStepValue;
                    manualTuningManager.TimeDurationStepSize = timeStepValue;
                    manualTuningManager.BclkStepSize = bclkStepValue;
                    manualTuningManager.UserChangedStepSize = value;

                    // Cleared so a second commit without new input writes nothing.
                    userStepSizeInputChanged = false;
                }
            }
        }

        /// <summary>
        /// Gets Beta Feature Lists
        /// </summary>
        public IEnumerable<BetaFeatureViewModel> BetaFeatureAvailability
        {
            get { return betaFeatures; }
        }

        /// <summary>
        /// Turns an update status into the settings text: Available and Ignored name the version,
        /// Checking shows progress, and every other status shows the last up-to-date time when
        /// known, or empty text. Ignoring is allowed only while a version is Available.
        /// </summary>
        private void OnStatusChanged(UpdateStatus updateStatus)
        {
            switch (updateStatus)
            {
                case UpdateStatus.Available:
                    UpdaterStatus = "XTU " + updateModel.UpdateVersion + " is available.";
                    AllowIgnoreUpdates = true;
                    break;
                case UpdateStatus.Ignored:
                    UpdaterStatus = "XTU " + updateModel.UpdateVersion + " has been ignored.";
                    AllowIgnoreUpdates = false;
                    break;
                case UpdateStatus.Checking:
                    UpdaterStatus = "Checking for updates...";
                    AllowIgnoreUpdates = false;
                    break;
                default:
                    if (updateModel.LastUpToDate != null)
                        UpdaterStatus = "XTU is up-to-date as of " + updateModel.LastUpToDate;
                    else
                        UpdaterStatus = string.Empty;
                    AllowIgnoreUpdates = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Beta Feature View Model
    /// </summary>
    public class BetaFeatureViewModel : ViewModelBase<BetaFeatureViewModel>
    {
        private bool featureEnable = false;

        /// <summary>
        /// Starts with an empty handler, so raising it before anyone subscribes does nothing.
        /// </summary>
        public event Action OnFeatureVisibilityUpdated = () => { };

        public BetaFeatureViewModel(string name, string description)
        {
            this.FeatureName = name;
            this.FeatureDescription = description;
        }

        /// <summary>
        /// Gets /sets the value of feature enable flag
        /// </summary>
        public bool FeatureEnable
        {
            get { return featureEnable; }
            set
            {
                // Raises the change notification first, then the event; SettingsViewModel uses the
                // event to push the flag into its manager.
                featureEnable = value;
                NotifyPropertyChanged(p => p.FeatureEnable);
                if (this.OnFeatureVisibilityUpdated != null)
                {
                    this.OnFeatureVisibilityUpdated();
                }
            }
        }

        /// <summary>
        /// Gets the feature name.
        /// </summary>
        public string FeatureName { get; private set; }

        /// <summary>
        /// Gets the description of feature.
        /// </summary>
        public string FeatureDescription { get; private set; }
    }

    /// <summary>
    /// Software Update ViewModel
    /// </summary>
    public class SoftwareUpdateViewModel : ViewModelBase<SoftwareUpdateViewModel>, IButtonViewModel, ISoftwareUpdateViewModel
    {
        /// <summary>
        /// Represents the Software Update Status.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(SoftwareUpdateViewModel), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        private IUpdateModel updateModel;
        
        private UpdateStatus status;
        private bool statusVisible = false;
        private bool clickable = false;

        private string downloadButtonTag = "DownloadUpdate";
        private string closeButtonTag = "CloseUpdate";

        /// <summary>
        /// Takes its update model from the IoC container. Only an Available status at creation
        /// shows a clickable indicator; any other status leaves it hidden and not clickable until a
        /// status event arrives.
        /// </summary>
        public SoftwareUpdateViewModel()
        {
            updateModel = IoC.Resolve<IUpdateModel>();

            Status = updateModel.UpdateStatus;
            if (Status == UpdateStatus.Available)
            {
                StatusVisible = true;
                Clickable = true;
            }

            // Later status and disable changes drive the indicator through the two handlers below.
            updateModel.OnStatusChanged += OnStatusChanged;
            updateModel.OnDisableChanged += OnDisableChanged;

            // Each tag pairs this view model with a name; ButtonClick compares the name it
            // receives against these two to choose the action.
            DownloadTag = new ButtonTag
            {
                PropertyName = downloadButtonTag,
                ViewModel = this
            };
            CloseTag = new ButtonTag
            {
                PropertyName = closeButtonTag,
                ViewModel = this
            };
        }

        public ButtonTag DownloadTag { get; private set; }

        public ButtonTag CloseTag { get; private set; }
        
        /// <summary>
        /// Gets and sets the update status
        /// </summary>
        public UpdateStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                NotifyPropertyChanged(p => p.Status);
            }
        }

        /// <summary>
        /// Gets and sets the update status visibility
        /// </summary>
        public bool StatusVisible
        {
            get { return statusVisible; }
            set
            {
                statusVisible = value;
                NotifyPropertyChanged(p => p.StatusVisible);
            }
        }

        /// <summary>
        /// Gets and sets if the update indicator can be clicked
        /// </summary>
        public bool Clickable
        {
            get { return clickable; }
            set
            {
                clickable = value;
                NotifyPropertyChanged(p => p.Clickable);
            }
        }

        /// <summary>
        /// Checks if manual check for updates is in progress
        /// </summary>
        private bool ManualCheck
        {
            get { return updateModel.ManualCheck; }
        }

        /// <summary>
        /// Accessors for the attached ButtonHandler property registered above, whose default is
        /// false and whose change callback is ButtonViewModelHandler.Callback.
        /// </summary>
        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// Dispatches on the tag name: the download name opens the download center, logging any
        /// exception instead of throwing, and the close name dismisses the indicator. The name must
        /// not be null, since Equals is called on it; an unknown name does nothing.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            if (propertyName.Equals(downloadButtonTag))
            {
                try
                {
                    updateModel.LaunchDownloadCenter();
                }
                catch (Exception ex)
                {
                    PerfTuneCommon.Logging.LogError("Exception occurred opening download center in browser: " + ex.ToString());
                }
            }
            if (propertyName.Equals(closeButtonTag))
            {
                CloseUpdate();
            }
        }

        /// <summary>
        /// Resets the status to None and hides the indicator; Clickable keeps its value.
        /// </summary>
        private void CloseUpdate()
        {
            Status = UpdateStatus.None;
            StatusVisible = false;
        }

        private void OnStatusChanged(UpdateStatus updateStatus)
        {
            // Status mirrors every incoming value; visibility changes only for the listed cases,
            // so Checking, None and other statuses leave the indicator as it is.
            Status = updateStatus;
            switch (updateStatus)
            {
                case UpdateStatus.UpToDate:
                case UpdateStatus.Ignored:
                    StatusVisible = false;
                    break;
                // An error is shown but made non-clickable.
                case UpdateStatus.CheckError:
                    StatusVisible = true;
                    Clickable = false;
                    break;
                case UpdateStatus.Available:
                    StatusVisible = true;
                    Clickable = true;
                    break;
                default:
                    break;
            }
            
        }

        // only the manual update check should generate these updates
        // but in the case the manual check does not complete
        // we need to close out the statusbar indicator if one exists
        private void OnDisableChanged(bool disabled)
        {
            // The disabled value itself is unused; only whether a manual check is running decides.
            if (!ManualCheck)
                CloseUpdate();
        }
    }
}
