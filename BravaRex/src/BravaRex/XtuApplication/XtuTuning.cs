namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using IntelOverclockingSDK.Common;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using Intel.Overclocking.SDK.UpdateProcessing;
    using Microsoft.Win32;
    using Unity;
    using Log = BravaRex.Common.Log;
    using Constants = IntelOverclockingSDK.Common.Constants;

    /// <summary>
    /// XTU Tuning Business Rules Implementation
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Needs to be refactored, supressing for now as it is not a security issue")]
    public partial class XtuTuning : ITuning
    {
        /// <summary>
        /// Defines the visibility properties of a graphics tuning control
        /// </summary>
        private class GraphicsControlProperty
        {
            /// <summary>
            /// The control Id this class is referring to
            /// </summary>
            public uint ControlId;

            /// <summary>
            /// If the control is constrained on this property, true if the control shows on a locked system, otherwise false
            /// </summary>
            public bool VisibleOnLockedSystem;

            /// <summary>
            /// If the control is constrained on this property, true if the control shows on a system which is not GT4.
            /// </summary>
            public bool ShowOnNonGT4System;
        }

        /// <summary>
        /// List to hold all graphics tuning controls
        /// </summary>
        private static List<GraphicsControlProperty> graphicsControls = new List<GraphicsControlProperty>()
            {
                new GraphicsControlProperty() { ControlId = 58, VisibleOnLockedSystem = true,  ShowOnNonGT4System = true },
                new GraphicsControlProperty() { ControlId = 59, VisibleOnLockedSystem = true,  ShowOnNonGT4System = true },
                new GraphicsControlProperty() { ControlId = 81, VisibleOnLockedSystem = true,  ShowOnNonGT4System = true },
                new GraphicsControlProperty() { ControlId = 82, VisibleOnLockedSystem = true,  ShowOnNonGT4System = true },
                new GraphicsControlProperty() { ControlId = 83, VisibleOnLockedSystem = true,  ShowOnNonGT4System = true },
                new GraphicsControlProperty() { ControlId = 104, VisibleOnLockedSystem = true, ShowOnNonGT4System = true },
                new GraphicsControlProperty() { ControlId = 105, VisibleOnLockedSystem = true, ShowOnNonGT4System = true },
            };

        /// <summary>
        /// List of tuning controls exempted from the suspend restore point.
        /// </summary>
        private List<uint> restoreExcludeControlList = new List<uint>();

        /// <summary>
        /// List of tuning controls added to the suspend restore point.
        /// </summary>
        private List<uint> restoreControlList = new List<uint>();

        /// <summary>
        /// Boolean value to determine whether to use restore point at suspend.
        /// </summary>
        private bool restoreBootValueAtSuspend = true;

        /// <summary>
        /// List of all control ids for generalized Ratio limits
        /// </summary>
        private static List<uint> ratioLimitControls = BravaRex.Common.ControlIdHelper.CoreMaxTurboRatio.Concat(BravaRex.Common.ControlIdHelper.ProcessorCoreRatioLimit).ToList();

        /// <summary>
        /// List of all control ids for per P-core Ratio limits
        /// </summary>
        private static List<uint> pCoreRatioControls = BravaRex.Common.ControlIdHelper.ProcessorCoreRatioLimit.ToList();

        /// <summary>
        /// List of all control ids for ecore Ratio limits
        /// </summary>
        private static List<uint> eCoreRatioControls = BravaRex.Common.ControlIdHelper.EfficientCoreRatioLimits.ToList();

        /// <summary>
        /// List of all control ids for pcore tvb temperature
        /// </summary>
        private static List<uint> pCoreTvbTemp1Controls = BravaRex.Common.ControlIdHelper.TVBTemperature.ToList();

        /// <summary>
        /// List of all control ids for pcore tvb offset
        /// </summary>
        private static List<uint> pCoreTvbOffset1Controls = BravaRex.Common.ControlIdHelper.TVBRatioOffset.ToList();

        /// <summary>
        /// System platform types
        /// </summary>
        private static IPlatformInformation platformInfo = null;

        /// <summary>
        /// Collection of refreshable tuning controls
        /// </summary>
        private List<ProposableTuningControl> tuningControls = new List<ProposableTuningControl>();

        /// <summary>
        /// Tuning aggregator for the hardware-access tuning controls
        /// </summary>
        private ITuningAggregation tuningAggregator;

        /// <summary>
        /// Derived controls logic and implementation
        /// </summary>
        private IDerivedControls derivedControls;

        /// <summary>
        /// System methods implementation
        /// </summary>
        private ISystemMethods systemMethods;

        /// <summary>
        /// Dependency resolution
        /// </summary>
        private IDependencyResolution dependencyResolution;

        /// <summary>
        /// Watchdog Access
        /// </summary>
        private IWatchdogAccess watchdogAccess;

        /// <summary>
        /// Activation ordering
        /// </summary>
        private IActivationOrdering activationOrdering;

        /// <summary>
        /// Mailbox Access
        /// </summary>
        private IOcMailboxAccess mailboxAccess;

        /// <summary>
        /// Service Information Implementation
        /// </summary>
        private IServiceInformation serviceInformation;

        /// <summary>
        /// Saved pre-scan mode ratios for per-P-core and per-E-core
        /// Key is the control ID and value is the ratio
        /// </summary>
        private static Dictionary<uint, decimal> preScanPerCoreRatios = null;

        /// <summary>
        /// Saved pre-scan mode ratios for package P-core and E-core
        /// Key is the control ID and value is the ratio
        /// </summary>
        private static Dictionary<uint, decimal> preScanPackageCoreRatios = null;

        /// <summary>
        /// Saved pre-scan mode value of the EnhancedTVB enable control
        /// </summary>
        private static decimal preScanTvbValue = 0;

        /// <summary>
        /// Store ISO default ratios/values before ISO is activated in XTU
        /// </summary>
        private static Dictionary<uint, decimal> ISODefaultControlSettings = null;

        /// <summary>
        /// Application Settings Interface
        /// </summary>
        private IApplicationSettings applicationSettings;

        /// <summary>
        /// Control Packages and their Constituent Control Ids
        /// </summary>
        private Dictionary<uint, IEnumerable<uint>> _packageControlIdToPerCoreControlIds;

        /// <summary>
        /// flag to keep track of ISO state -- _isISOActivated
        /// </summary>
        private bool _isISOActivated = false;

        /// <summary>
        /// flag to keep track of ISO type activated -- used with isISOActivated to ensure activating ping & ping result is correct
        /// </summary>
        private IsoType _typeOfActivatedIso = IsoType.SpeedOptimizer;

        /// <summary>
        /// Event that occurs when tuning proposal changes
        /// </summary>
        public event System.Action<IEnumerable<TuningProposalResult>, SdkClientToken> OnTuningProposalChanged = (c, d) => { };

        /// <summary>
        /// Event that raised after finishing tuning control reset
        /// </summary>
        public event System.Action<SdkClientToken> XtuTuningControlReset;

        /// <summary>
        /// Event to be called when active values need to be refreshed from hardware
        /// </summary>
        public event System.Action RefreshActiveValues = () => { };

        /// <summary>
        /// Initializes a new instance of the XtuTuning class
        /// </summary>
        /// <param name="tuningAggregation">The tuning aggregator</param>
        /// <param name="dependencyResolution">The dependency resolution logic</param>
        /// <param name="derivedControls">The derived controls logic</param>
        /// <param name="systemMethods">The system methods implementation</param>
        /// <param name="watchdogAccess">The watchdog access</param>
        /// <param name="activationOrdering">The activation ordering</param>
        /// <param name="platInfo">The platform Information</param>
        /// <param name="ocMailboxAccess">The mailbox access</param>
        /// <param name="serviceInformation">The service information implementation</param>
        /// <param name="appSettings">The application settings implementation</param>
        public XtuTuning(ITuningAggregation tuningAggregation, IDependencyResolution dependencyResolution, IDerivedControls derivedControls, ISystemMethods systemMethods, IWatchdogAccess watchdogAccess, IActivationOrdering activationOrdering, IPlatformInformation platInfo, IOcMailboxAccess ocMailboxAccess, IServiceInformation serviceInformation, IApplicationSettings appSettings)
        {
            // Every dependency is required. Each is asserted before use, and Initialize relies on
            // all of them.
            BravaRex.Common.Contract.Assert(tuningAggregation != null, "tuningAggregation parameter must not be null");
            this.tuningAggregator = tuningAggregation;

            BravaRex.Common.Contract.Assert(derivedControls != null, "derivedControls parameter must not be null");
            this.derivedControls = derivedControls;

            BravaRex.Common.Contract.Assert(systemMethods != null, "systemMethods parameter must not be null");
            this.systemMethods = systemMethods;

            BravaRex.Common.Contract.Assert(dependencyResolution != null, "dependencyResolution parameter must not be null");
            this.dependencyResolution = dependencyResolution;

            BravaRex.Common.Contract.Assert(watchdogAccess != null, "watchdogAccess parameter must not be null");
            this.watchdogAccess = watchdogAccess;

            BravaRex.Common.Contract.Assert(activationOrdering != null, "activationOrdering parameter must not be null");
            this.activationOrdering = activationOrdering;

            BravaRex.Common.Contract.Assert(platInfo != null, "Platform Information must not be null");
            // The platform information is stored in a static field, so the newest instance
            // overwrites it for the static graphics helpers too.
            platformInfo = platInfo;

            BravaRex.Common.Contract.Assert(ocMailboxAccess != null, "ocMailboxAccess parameter must not be null");
            this.mailboxAccess = ocMailboxAccess;

            BravaRex.Common.Contract.Assert(serviceInformation != null, "serviceInformation parameter must not be null");
            this.serviceInformation = serviceInformation;

            BravaRex.Common.Contract.Assert(appSettings != null, "appSettings parameter must not be null");
            this.applicationSettings = appSettings;
        }

        /// <summary>
        /// Gets List of  tuning controls to be exempted from restore point.
        /// </summary>
        public List<uint> RestoreExcludeControlList
        {
            get { return this.restoreExcludeControlList; }
        }

        /// <summary>
        /// Gets List of  tuning controls to be included to restore point.
        /// </summary>
        public List<uint> RestoreControlList
        {
            get { return this.restoreControlList; }
        }

        /// <summary>
        /// Gets a value indicating whether tuning values will be restored to boot at suspend
        /// </summary>
        public bool DoRestoreAtSuspend
        {
            get { return this.restoreBootValueAtSuspend; }
        }

        /// <summary>
        /// Gets a value indicating whether tuning values will be restored to ISO or User values at restart
        /// </summary>
        public bool DoRestoreUserValuesAtBoot
        {
            get
            {
                return applicationSettings.ShouldRestoreOnBoot;
            }
            set
            {
                applicationSettings.ShouldRestoreOnBoot = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether tuning values will be restored to ISO if ISO is enabled
        /// </summary>
        public bool DoRestoreISOAtBoot
        {
            get
            {
                return applicationSettings.IsISOEnabled;
            }
            set
            {
                applicationSettings.IsISOEnabled = value;
            }
        }

        /// <summary>
        /// Gets the available controls
        /// </summary>
        public IEnumerable<ProposableTuningControl> AvailableControls
        {
            // Real controls come first, then derived ones. Lookups by id return the real control
            // when an id appears in both.
            get { return this.tuningControls.Concat(this.derivedControls.AvailableControls); }
        }

        /// <summary>
        /// Initializes the Xtu Tuning implementation
        /// </summary>
        /// <remarks>Function is required to be called by Unity framework after construction.</remarks>
        [InjectionMethod]
        public void Initialize()
        {
            BravaRex.Common.Contract.Assert(this.tuningAggregator.TuningControls != null, "Tuning controls collection must not be null");
            BravaRex.Common.Log.LogImportant("Initializing XTU tuning system");

            // Each package voltage id maps to its per-core constituents: P-core ids limited to the
            // physical P-core count, followed by E-core ids limited to the physical E-core count.
            // ActivateChanges uses this map to conform package results.
            _packageControlIdToPerCoreControlIds = new Dictionary<uint, IEnumerable<uint>>
            {
                { 34u, BravaRex.Common.ControlIdHelper.ProcessorCoreVoltageOffset.Take((int)platformInfo.NumPhysicalPCores).Concat(BravaRex.Common.ControlIdHelper.EfficientCoreVoltageOffsets.Take((int)platformInfo.NumPhysicalECores)).ToArray() },
                { 2u,  BravaRex.Common.ControlIdHelper.ProcessorCoreVoltageOverride.Take((int)platformInfo.NumPhysicalPCores).Concat(BravaRex.Common.ControlIdHelper.EfficientCoreVoltageOverrides.Take((int)platformInfo.NumPhysicalECores)).ToArray() },
                { 88u, BravaRex.Common.ControlIdHelper.ProcessorCoreVoltageMode.Take((int)platformInfo.NumPhysicalPCores).Concat(BravaRex.Common.ControlIdHelper.EfficientCoreVoltageModes.Take((int)platformInfo.NumPhysicalECores)).ToArray() }
            };

            // The first core max turbo ratio is looked up once, before the loop, because the
            // per-core ratio controls are conformed to its values while the list is built.
            TuningControlData oneAcControl = this.tuningAggregator.TuningControls.FirstOrDefault(x => x.ControlId == BravaRex.Common.ControlIdHelper.CoreMaxTurboRatio[0]);

            foreach (var control in this.tuningAggregator.TuningControls)
            {
                // Conforming has to happen before the values are copied, since Active, Default and
                // AtBoot are all snapshotted into the new control.
                ConformPerCoreValuesToOneACValues(oneAcControl, control);

                BravaRex.Common.Log.LogInformation("Found Control {0}", BravaRex.Common.ControlIdHelper.ControlIdToString(control.ControlId));
                // Proposed and AtBoot both start equal to Active, so nothing is pending right
                // after startup. SupportedValues is copied into a new list.
                var refreshableControl = new ProposableTuningControl()
                {
                    ControlId = control.ControlId,
                    Settable = control.Settable,
                    RebootRequired = control.RebootRequired,
                    Active = control.Active,
                    Proposed = control.Active,
                    Default = control.Default,
                    AtBoot = control.Active,
                    SupportedValues = new List<decimal>(control.SupportedValues),
                    Enabled = this.ShouldControlBeEnabled(control, true),
                    IsFavoredCore = control.IsFavoredCore
                };

                this.tuningControls.Add(refreshableControl);
            }

            // Dependencies are resolved against the startup state with an empty proposal. Per the
            // log text, only enable and disable changes take effect without an activation.
            this.RunDependencyCheck();

            BravaRex.Common.Log.LogInformation("Initializing derived controls");
            // Derived controls depend on the list just filled, so they are updated after it is
            // complete.
            this.derivedControls.UpdateDerivedControls(this.tuningControls, platformInfo);

            // Initialize ISO for this platform type
            DownloadLatestManifest(0);

            BravaRex.Common.Log.LogInformation("Completed initialization of XTU tuning system");
        }

        /// <summary>
        /// Custom dependency check that runs at startup
        /// </summary>
        private void RunDependencyCheck()
        {
            BravaRex.Common.Log.LogInformation("Running Dependency Check Now");
            var dependencyItems = this.dependencyResolution.ResolveDependencies(this.tuningControls, Enumerable.Empty<TuningProposal>());
            BravaRex.Common.Log.LogInformation("The following dependency updates were made during initialization. Non-enable/disable updates will require user activation to resolve.");

            foreach (var item in dependencyItems)
            {
                var matchingItem = this.tuningControls.FirstOrDefault(v => v.ControlId == item.ControlId);
                if (matchingItem != null)
                {
                    BravaRex.Common.Log.LogImportant("- {0}: {1} -> {2} ({3})", BravaRex.Common.ControlIdHelper.ControlIdToString(item.ControlId), matchingItem.Active, item.Value, item.Enabled ? "Enabled" : "Disabled");
                }
                else
                {
                    BravaRex.Common.Log.LogWarning("- {0}: {1} ({2}) - This control was reported as updated, but was not found in the tunable controls collection", BravaRex.Common.ControlIdHelper.ControlIdToString(item.ControlId), item.Value, item.Enabled ? "Enabled" : "Disabled");
                }
            }
        }

        /// <summary>
        /// Updates the per-core ratio to match the one-AC-core ratio, if the per-core ratio equals the max ratio or the current AtBoot is above the max
        /// </summary>
        /// <param name="oneACRatioControl">The tuning control that controls the active one-AC-core ratio</param>
        /// <param name="control">The tuning control to potentially update</param>
        private void ConformPerCoreValuesToOneACValues(TuningControlData oneACRatioControl, TuningControlData control)
        {
            // Only per P-core ratio limit controls are conformed. A Default or AtBoot at or above
            // the control's largest supported value is replaced with the first core max turbo
            // ratio's value, field by field. Active is only replaced inside this branch, when
            // Default or AtBoot already qualified. For example, with max 255 and Default 255,
            // Default becomes the one-AC Default.
            if (BravaRex.Common.ControlIdHelper.ProcessorCoreRatioLimit.Contains(control.ControlId))
            {
                var maxRatio = control.SupportedValues.Max();

                if (control.Default >= maxRatio || control.AtBoot >= maxRatio)
                {
                    // A control id of 0 is treated the same as no control found.
                    if (oneACRatioControl != null && oneACRatioControl.ControlId != 0) // oneACRatioControl.ControlId == 0 if nothing is found for it
                    {
                        if (control.Default >= maxRatio)
                        {
                            control.Default = oneACRatioControl.Default;
                        }

                        if (control.AtBoot >= maxRatio)
                        {
                            control.AtBoot = oneACRatioControl.AtBoot;
                        }

                        if (control.Active >= maxRatio)
                        {
                            control.Active = oneACRatioControl.Active;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates a control to determine if it should be enabled or disabled based off current hardware values
        /// </summary>
        /// <param name="control">The control being evaluated</param>
        /// <param name="currentEnableStatus">Current enable state for control. This is because we only need to evaluate this field on particular conditions </param>
        /// <returns>A boolean which indicates whether the control should be enabled (true) or disabled (false) based on the current platform state.</returns>
        private bool ShouldControlBeEnabled(TuningControlData control, bool currentEnableStatus)
        {
            // A control that is not settable is always disabled, ahead of every other rule.
            if (control.Settable == false)
            {
                return false;
            }

            var targetCpuPowerLimit = Enumerable.FirstOrDefault(this.tuningAggregator.TuningControls, v => v.ControlId == 49u);
            // This control's enabled state follows whether the other control's active value equals
            // 1, but only if that other control exists.
            if (control.ControlId == BravaRex.Common.ControlIdHelper.Platform2Limit && targetCpuPowerLimit != null)
            {
                return targetCpuPowerLimit.Active.Equals(1);
            }

            // With under-volt protection on, this control is disabled while its paired target
            // control is active at the zero value.
            if (control.ControlId == BravaRex.Common.ControlIdHelper.RingRatioLimit && platformInfo.IsUnderVoltProtectionEnabled)
            {
                var acUnderVoltTarget = Enumerable.FirstOrDefault(this.tuningAggregator.TuningControls, v => v.ControlId == 77u);
                if (acUnderVoltTarget != null && acUnderVoltTarget.Active.Equals(IntelOverclockingSDK.Common.Constants.TuningControlZeroValue))
                {
                    return false;
                }
            }

            if (control.ControlId == 59u && platformInfo.IsUnderVoltProtectionEnabled)
            {
                var dcUnderVoltTarget = Enumerable.FirstOrDefault(this.tuningAggregator.TuningControls, v => v.ControlId == 81u);
                if (dcUnderVoltTarget != null && dcUnderVoltTarget.Active.Equals(IntelOverclockingSDK.Common.Constants.TuningControlZeroValue))
                {
                    return false;
                }
            }

            if (BravaRex.Common.ControlIdHelper.IsXmpControl(control.ControlId))
            {
                uint profileIndex;
                uint dimmIndex;
                BravaRex.Common.ControlIdHelper.XmpControls xmpControl;
                BravaRex.Common.ControlIdHelper.ParseXmpControlId(control.ControlId, out profileIndex, out dimmIndex, out xmpControl);
                // Frequency-dependent XMP controls are enabled only when the matching profile and
                // DIMM frequency control exists and is nonzero. They are disabled when it is
                // missing or zero.
                if (BravaRex.Common.ControlIdHelper.FrequencyDependentXMPControls.Contains(xmpControl))
                {
                    uint relevantFrequencyControlId = BravaRex.Common.ControlIdHelper.GetXmpControlId(BravaRex.Common.ControlIdHelper.XmpControls.Frequency, profileIndex, dimmIndex);
                    var relevantFrequencyControl = this.tuningAggregator.TuningControls.FirstOrDefault(v => v.ControlId == relevantFrequencyControlId);
                    if (relevantFrequencyControl != null)
                    {
                        // If Memory Frequency is set to zero, these XMP points should be disabled
                        if (!relevantFrequencyControl.Active.Equals(0))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    return false;
                }
            }

            if (BravaRex.Common.ControlIdHelper.IsMemoryPointTimingControl(control.ControlId))
            {
                var relevantMemPointControl = this.tuningAggregator.TuningControls.FirstOrDefault(v => v.ControlId == BravaRex.Common.ControlIdHelper.MemoryPointSelector);
                if (relevantMemPointControl != null)
                {
                    BravaRex.Common.ControlIdHelper.RealTimeMemoryControls relevantRealTimeMemoryControl;
                    uint relevantTValue;
                    BravaRex.Common.ControlIdHelper.ParseMemoryPointTimingControlId(control.ControlId, out relevantRealTimeMemoryControl, out relevantTValue);
                    // A memory point timing control is disabled when the selector points at its
                    // own T value and more than one point can be selected. Otherwise it is enabled
                    // only when the selector is nonzero.
                    if (relevantMemPointControl.Active == relevantTValue && relevantMemPointControl.SupportedValues.Count() > 1)
                    {
                        return false;
                    }
                    else
                    {
                        return relevantMemPointControl.Active != IntelOverclockingSDK.Common.Constants.TuningControlZeroValue;
                    }
                }
            }

            // Controls that no rule covers keep the caller's enabled state.
            return currentEnableStatus;
        }

        /// <summary>
        /// Determines whether this current processor model is on the list of Speed Optimizer Overclocking capable processors
        /// </summary>
        /// <returns>Returns true or false depending if this processor is supported</returns>
        private bool IsISOCapableSystem(IsoType isoType)
        {
            var systemServiceInformation = this.serviceInformation.GetServiceInformation();
            // The service information must contain a parseable true or false under the key for
            // this ISO type. A missing key or other text throws, and callers catch that. The
            // registry switch can only add support, never remove it.
            bool isIsoSupported = bool.Parse(systemServiceInformation[isoType.ToServiceInformationKey()]);

            if (!isIsoSupported)
            {
                isIsoSupported = IsIntelSpeedOptimizerEnabledInRegistry();
            }

            return isIsoSupported;
        }

        /// <summary>
        /// Support a SpeedOptimizer for PCD CSME/Tool team to verify Performance Boost CSME without Cloud connection
        ///     HKCU\Software\Intel\XTU
        ///     The value name is “SpeedOptimizer”, the value type is String
        /// Set value “1” to enable this feature, set value “0” or remove the registry item disable this feature
        /// </summary>
        private bool IsIntelSpeedOptimizerEnabledInRegistry()
        {
            string regKeyString = "SpeedOptimizer";
            bool enableSpeedOptimizer = false;
            try
            {
                RegistryKey regKeyXTU = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTU", false);
                if (regKeyXTU != null)
                {
                    string valueString = regKeyXTU.GetValue(regKeyString) as string;
                    // Only the exact string "1" enables the switch. A missing value, another type
                    // or any other text leaves it off.
                    if (valueString == "1")
                    {
                        enableSpeedOptimizer = true;
                    }
                    else
                    {
                        Log.LogInformation("Speed Optimizer is not enabled in registry");
                    }
                    regKeyXTU.Close();
                }
                else
                {
                    Log.LogError("XTU Registry folder is null");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Exception while Checking Speed Optimizer registry: " + ex);
            }

            return enableSpeedOptimizer;
        }

        /// <summary>
        /// Gets the restore-on-suspend parameters
        /// </summary>
        /// <param name="restoreAtSuspend">Value indicating whether to restore at suspend</param>
        /// <param name="excludeControlList">A list of controls exempt from restore point</param>
        public void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> excludeControlList)
        {
            // The list is stored by reference, not copied, so later changes made by the caller
            // show through.
            this.restoreExcludeControlList = excludeControlList;
            this.restoreBootValueAtSuspend = restoreAtSuspend;
        }

        /// <summary>
        /// Sets the restore-on-suspend parameters
        /// </summary>
        /// <param name="restoreAtSuspend">Value indicating whether to restore at suspend</param>
        /// <param name="excludeControlList">A list of controls exempt from restore point</param>
        /// <param name="controlList">A list of controls to be included in restore point.</param>
        public void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> excludeControlList, List<uint> controlList)
        {
            this.restoreBootValueAtSuspend = restoreAtSuspend;
            this.restoreExcludeControlList = excludeControlList;
            this.restoreControlList = controlList;
        }

        /// <summary>
        /// Discards the current tuning proposal, returning all proposed values to their active values
        /// </summary>
        /// <param name="clientToken">The client token which identifies this particular client</param>
        /// <param name="changeList">The controls whose proposal state changed as a result of the discard</param>
        public void DiscardChanges(SdkClientToken clientToken, out IList<TuningProposalResult> changeList)
        {
            BravaRex.Common.Log.LogInformation("Discarding Tuning Proposal");
            // The discarded set is captured before Proposed is reset, so the change list can name
            // what was reverted.
            var discardedControls = this.tuningControls.Where(v => v.Proposed != v.Active).ToList();
            discardedControls.ForEach(v => v.Proposed = v.Active);

            var dependencyDiff = this.dependencyResolution.ResolveDependencies(this.tuningControls, Enumerable.Empty<TuningProposal>());
            var controls = this.derivedControls.UpdateDerivedControls(this.tuningControls, platformInfo);
            var mutatedDerivedValues = controls.Select(v => new TuningProposalResult() { ControlId = v.ControlId, ProposedValue = v.Proposed, Enabled = v.Enabled, RebootRequired = v.RebootRequired });

            // The change list holds discarded controls that dependency resolution did not touch,
            // then each dependency change for a known control with its resolved value, then every
            // derived control. This keeps one entry per changed id from the first two parts.
            changeList = discardedControls
                .Where(c => !dependencyDiff.Contains(d => d.ControlId == c.ControlId))
                .Select(s => new TuningProposalResult() { ControlId = s.ControlId, ProposedValue = s.Proposed, Enabled = s.Enabled, RebootRequired = s.RebootRequired })
                .Concat(dependencyDiff
                    .Where(d => this.tuningControls.Contains(v => v.ControlId == d.ControlId))
                    .Select(d => new TuningProposalResult() { ControlId = d.ControlId, ProposedValue = d.Value, Enabled = d.Enabled }))
                .Concat(mutatedDerivedValues)
                .ToList();

            // Explicit event. Some implementations might not support event.
            if (OnTuningProposalChanged != null)
            {
                OnTuningProposalChanged(changeList, clientToken);
            }
        }

        /// <summary>
        /// Proposes a tuning change
        /// </summary>
        /// <param name="proposal">A collection of ProposableTuningControl objects, representing the set of proposed tuning values</param>
        /// <param name="clientToken">The client token which identifies this particular client</param>
        /// <param name="proposalDelta">The tuning proposal delta</param>
        /// <param name="requiresReboot">Whether the tuning changes require a reboot</param>
        /// <param name="isProfile">Whether the proposals are part of a performance profile bundle. Used for IOC ping</param>
        /// <returns>Description of result</returns>
        /// <remarks>
        /// During Proposal, dependency checking is performed.  The proposal oriented control state is also updated at this time.
        /// After a Propose, XTU should request the current proposal state from the XtuTuning method "GetRefreshableControls".
        /// If dependency checking results in new changes to proposal state, XTU must reflect the updated proposal state in the UI.
        /// With any Propose operation, if XTU desires to discard to active state instead of applying the proposed changes, it should call DiscardChanges.
        /// Otherwise, it may override the proposal by calling this API again.  Or Activate changes, by calling the XtuTuning method "ActivateChanges".
        /// </remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Handled by assertion")]
        public TuningResult ProposeChange(IList<TuningProposal> proposal, SdkClientToken clientToken, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot, bool isProfile = false)
        {
            BravaRex.Common.Contract.Assert(proposal != null, "Proposal must not be null");

            proposalDelta = null;
            requiresReboot = false;

            TuningResult result = default(TuningResult); // result of proposal action

            // Invalid entries are removed from the proposal in place. Processing goes on with the
            // valid rest, and returns early only when nothing valid is left.
            TuningResult validationResult = ValidateProposal(this.tuningControls, ref proposal);
            if (!validationResult)
            {
                result = TuningResult.Merge(result, validationResult);

                if (proposal.Count == 0)
                {
                    return validationResult;
                }
            }

            BravaRex.Common.Log.LogInformation("Updating Proposal State");
            // Update proposals, set known state of operation for all controls defined in the XTU tuning list
            foreach (var entry in proposal)
            {
                // Single() is safe to use here because validation has already dropped ids not in
                // the list. This assumes control ids in the list are unique.
                var control = this.tuningControls.Single(v => v.ControlId == entry.ControlId);

                // Entries equal to the current proposal get no result code at all. If every entry
                // is unchanged, the merged result keeps its default state.
                if (control.Proposed == entry.ProposedValue)
                {
                    continue;
                }

                if (!control.Settable)
                {
                    BravaRex.Common.Log.LogWarning(string.Format("Control {0} is disabled", entry.ControlId));
                    result = TuningResult.Merge(result, new TuningResult(entry.ControlId, TuningErrorCode.PermissionDenied));
                    continue;
                }

                BravaRex.Common.Log.LogInformation("Control ID {0}: Changing from {1} to {2}", BravaRex.Common.ControlIdHelper.ControlIdToString(entry.ControlId), control.Proposed, entry.ProposedValue);
                control.Proposed = entry.ProposedValue;
                result = TuningResult.Merge(result, new TuningResult(entry.ControlId, TuningErrorCode.Success));
            }

            // Update derived values
            var updatedDependency = this.dependencyResolution.ResolveDependencies(this.tuningControls, proposal);
            var controls = this.derivedControls.UpdateDerivedControls(this.tuningControls, platformInfo);
            var mutatedDerivedValues = controls.Select(v => new TuningProposalResult() { ControlId = v.ControlId, ProposedValue = v.Proposed, Enabled = v.Enabled, RebootRequired = v.RebootRequired });
            // The reboot flag looks at every pending control, not just this proposal, so earlier
            // proposals that are still pending count too.
            requiresReboot = this.tuningControls.Where(t => t.Active != t.Proposed).Contains(v => v.RebootRequired);

            // The delta covers every control named in the proposal or touched by dependency
            // resolution, with their resulting state, followed by all derived controls.
            proposalDelta = this.tuningControls.Where(t => proposal.Contains(p => p.ControlId == t.ControlId) || updatedDependency.Contains(d => d.ControlId == t.ControlId)).Select(s => new TuningProposalResult() { ControlId = s.ControlId, ProposedValue = s.Proposed, Enabled = s.Enabled, RebootRequired = s.RebootRequired }).Concat(mutatedDerivedValues).ToList();

            // Explicit event. Some implementations might not support event.
            if (OnTuningProposalChanged != null)
            {
                OnTuningProposalChanged(proposalDelta, clientToken);
            }

            return result;
        }

        /// <summary>
        /// Validates a given tuning proposal, such that illegal tuning controls and/or invalid tuning control values will be removed from the proposal and be reflected in the result
        /// </summary>
        /// <param name="controls">The valid controls</param>
        /// <param name="proposal">The proposal, which may be updated to have invalid controls and values removed</param>
        /// <returns>The validation results</returns>
        internal static TuningResult ValidateProposal(IList<ProposableTuningControl> controls, ref IList<TuningProposal> proposal)
        {
            BravaRex.Common.Contract.Assert(controls != null, "Provided tuning controls must not be null");

            Dictionary<uint, TuningErrorCode> results = new Dictionary<uint, TuningErrorCode>();
            IList<TuningProposal> removals = new List<TuningProposal>();

            BravaRex.Common.Log.LogInformation("Validating Proposal");

            bool hasXmp = false;

            // Check for invalid controls
            ProposableTuningControl realTuningControl;
            foreach (var entry in proposal)
            {
                // Ids missing from the list, derived ids included, are rejected. After that,
                // not-settable controls and values outside the supported set are rejected. Each
                // rejection records a code and marks the entry for removal.
                realTuningControl = controls.FirstOrDefault(v => v.ControlId == entry.ControlId);

                if (realTuningControl == null)
                {
                    BravaRex.Common.Log.LogWarning("- Control {0} is not defined or is derived", BravaRex.Common.ControlIdHelper.ControlIdToString(entry.ControlId));
                    results[entry.ControlId] = TuningErrorCode.ControlUndefined;
                    removals.Add(entry);
                    continue;
                }

                if (realTuningControl.Settable == false)
                {
                    BravaRex.Common.Log.LogWarning("- Control {0} is marked as not settable", BravaRex.Common.ControlIdHelper.ControlIdToString(entry.ControlId));
                    results[entry.ControlId] = TuningErrorCode.ControlNotSettable;
                    removals.Add(entry);
                    continue;
                }

                BravaRex.Common.Contract.Assert(realTuningControl.SupportedValues != null, "Supported values collection must not be null");

                if (!realTuningControl.SupportedValues.Contains(entry.ProposedValue))
                {
                    BravaRex.Common.Log.LogWarning("- Value {0} for control {1} is not defined as a supported value", entry.ProposedValue, BravaRex.Common.ControlIdHelper.ControlIdToString(entry.ControlId));
                    results[entry.ControlId] = TuningErrorCode.ValueOutOfRange;
                    removals.Add(entry);
                    continue;
                }

                if (!hasXmp && BravaRex.Common.ControlIdHelper.IsXmpControl(realTuningControl.ControlId))
                {
                    hasXmp = true;
                }
            }

            // XMP proposals get a second check that sees all current proposals together with the
            // incoming ones. If a control already has a code, the more specific of the two codes
            // is kept.
            if (hasXmp)
            {
                // Validate XMP proposal
                XmpAccess xmpGetSetAccess = (XmpAccess)BravaRex.Common.IoC.Resolve<IHardwareAccessDevice>("XmpAccess");
                var failedXmpChanges = xmpGetSetAccess.ValidateProposal(controls.ToDictionary<ProposableTuningControl, TuningControlData, decimal>(x => x, x => x.Proposed), proposal.ToDictionary(x => x.ControlId, x => x.ProposedValue));

                foreach (var xmpFailure in failedXmpChanges)
                {
                    if (!results.ContainsKey(xmpFailure.First))
                    {
                        results[xmpFailure.First] = xmpFailure.Second;
                    }
                    else
                    {
                        results[xmpFailure.First] = results[xmpFailure.First].SelectMostSpecific(xmpFailure.Second);
                    }
                }

                foreach (var failedXMPProposal in failedXmpChanges)
                {
                    // An XMP failure for an id that is not in the proposal adds a null removal,
                    // which matches nothing in the filter below.
                    removals.Add(proposal.FirstOrDefault(x => x.ControlId == failedXMPProposal.First));
                }
            }

            // Remove invalid controls from proposal input
            if (removals.Count > 0)
            {
                BravaRex.Common.Log.LogWarning(removals.Count + " proposals removed form TuningProposal list");
                // A new list is assigned through the ref parameter, so the caller's list object
                // itself is not changed.
                proposal = proposal.Where(entry => !removals.Contains(entry)).ToList();
            }

            return new TuningResult(results);
        }

        /// <summary>
        /// Verify the state of the proposed changes, and if valid, apply them
        /// </summary>
        /// <param name="forceReboot">Whether to force a reboot.  Reboot is implied by tuning controls that require the reboot.  When remote OC, performing reboot operation is dangerous 
        /// because the remote client can be lost before the reboot command can go through</param>
        /// <param name="tuningDelay"> Inter-tuning delay for controls with tuning delay</param>
        /// <param name="clientToken">The client token which identifies this particular client</param>
        /// <returns>Returns the result of the activation</returns>
        /// <remarks>
        /// After a call to this API, the caller should assume that all tuning state information is invalid
        /// until a call to ProposeChange or DiscardChanges is made.  API callers must refresh both proposal and 
        /// active state by calling GetRefreshableControls, if they have not already done so since
        /// the last call to DiscardChanges.
        /// </remarks>
        public TuningResult ActivateChanges(bool forceReboot, int tuningDelay, SdkClientToken clientToken)
        {
            Log.LogImportant("Activating Proposed Changes; ForceReboot = {0}", forceReboot);

            // The selection is a deferred query over the live control list, so every later Count()
            // or Contains() on it re-reads the current Proposed and Active values. The write loop
            // below does not change Proposed or Active, so the set stays the same until the
            // results are folded back in.
            var controlsForActivation = this.tuningControls.Where(v => v.Proposed != v.Active && v.Settable == true);
            bool requiresReboot = controlsForActivation.Contains(v => v.RebootRequired);

            // Nothing to activate return appropriately
            if (controlsForActivation.Count() == 0)
            {
                return (new TuningResult(TuningErrorCode.NoChangesFromProposal));
            }

            // If the first core max turbo ratio is not already being written but any ratio limit
            // control is, the whole selection is rebuilt to also include that first core max turbo
            // ratio control. It is then rewritten with its current proposed value alongside the
            // other ratio limits. The rebuilt query re-evaluates lazily, so later Count() and
            // ordering calls see the widened set.
            if (!controlsForActivation.Contains(v => v.ControlId == BravaRex.Common.ControlIdHelper.CoreMaxTurboRatio[0]))
            {
                foreach (var controlId in ratioLimitControls)
                {
                    if (controlsForActivation.Contains(v => v.ControlId == controlId))
                    {
                        controlsForActivation = this.tuningControls.Where(v => (v.Proposed != v.Active && v.Settable == true) || v.ControlId == BravaRex.Common.ControlIdHelper.CoreMaxTurboRatio[0]);
                        break;
                    }
                }
            }

            List<ProposableTuningControl> order = this.activationOrdering.OrderActivation(controlsForActivation, this.tuningControls).ToList();

            // A reboot is forced whenever any control being activated needs one, even if the
            // caller passed false. The watchdog timer below is started only when no reboot is
            // pending.
            forceReboot = forceReboot || requiresReboot;

            if (forceReboot == false)
            {
                this.watchdogAccess.StartWatchdogTimer();
            }

            TuningResult result = new TuningResult(TuningErrorCode.Success);

            Log.LogImportant("Proposal changes {0} control(s), and {1} a reboot", controlsForActivation.Count(), forceReboot ? "requires" : "does not require");

            foreach (var entry in order)
            {
                Log.LogImportant("- {0} -> {1}", BravaRex.Common.ControlIdHelper.ControlIdToString(entry.ControlId), entry.Proposed);

                TuningResult writeResult = this.tuningAggregator.Write(entry.ControlId, entry.Proposed, forceReboot);
                result = TuningResult.Merge(result, writeResult);

                // Wait for the changes to take effect on hardware
                Thread.Sleep(tuningDelay);
            }

            // A second pass runs after the main writes. The finalizer decides from the first-pass
            // result which extra writes are needed, and these go through the same ordering, delay
            // and result merging.
            var finalChannel = TuningFinalizer.FinalizeTuning(this.tuningControls, order, result, platformInfo);
            var finalChannelOrdered = this.activationOrdering.OrderActivation(finalChannel, this.tuningControls);

            foreach (var entry in finalChannelOrdered)
            {
                Log.LogImportant("- {0} -> {1}", BravaRex.Common.ControlIdHelper.ControlIdToString(entry.ControlId), entry.Proposed);

                TuningResult writeResult = this.tuningAggregator.Write(entry.ControlId, entry.Proposed, forceReboot);
                result = TuningResult.Merge(result, writeResult);

                // Wait for the changes to take effect on hardware
                Thread.Sleep(tuningDelay);
            }

            // Results for each package voltage control are conformed to its per-core constituents,
            // using the map built in Initialize. This keeps one reported code per package id
            // consistent with the codes of its cores.
            foreach (uint controlId in this._packageControlIdToPerCoreControlIds.Keys)
            {
                result.ConformResultToConstituents(controlId, this._packageControlIdToPerCoreControlIds[controlId]);
            }

            // Modify the proposal state to reflect failed writes
            foreach (var code in result.AllCodes)
            {
                var control = this.tuningControls.FirstOrDefault(x => x.ControlId == code.Key);
                if (control == null)
                {
                    continue;
                }

                if (code.Value != TuningErrorCode.Success)
                {
                    control.Proposed = control.Active;
                }
                else
                {
                    control.Active = control.Proposed;
                }
            }

            // Active values are then re-read from hardware, so what the hardware actually holds
            // overrides the optimistic promotion just made. Derived controls are recomputed from
            // those values.
            RefreshActiveValuesFromHardwareAccess();

            this.derivedControls.UpdateDerivedControls(this.tuningControls, platformInfo);

            // Decorate the result with successful derived writes
            foreach (var control in this.derivedControls.AvailableControls)
            {
                if (!control.Active.Equals(control.Proposed))
                {
                    control.Proposed = control.Active;
                    result = TuningResult.Merge(result, new TuningResult(control.ControlId, TuningErrorCode.Success));
                }
            }

            // Sync up all controls
            foreach (var control in this.tuningControls)
            {
                control.Proposed = control.Active;
            }

            if (result == false)
            {
                BravaRex.Common.Log.LogError(string.Format("Activation Failure: {0}", result.ToString()));
            }

            // Explicit event. Some implementations might not support event.
            XtuTuningControlReset?.Invoke(clientToken);
            return result;
        }

        /// <summary>
        /// Solves the special case regarding the 3-state "CoreVoltageOverride" control
        /// </summary>
        private void SolveSpecialEnableCases()
        {
            var controlsets = BravaRex.Common.ControlIdHelper.PackageVoltageControls
                .Concat(BravaRex.Common.ControlIdHelper.PerformanceCoreVoltageControls.Take((int)platformInfo.NumPhysicalPCores))
                .Concat(BravaRex.Common.ControlIdHelper.EfficientCoreVoltageControls.Take((int)platformInfo.NumPhysicalECores));

            bool foundCoreVfPointDisabled = false;

            foreach (var controlSet in controlsets)
            {
                // Enable or disable the VoltageMode control based on the 3-way state of Core Voltage Override control
                ProposableTuningControl overrideControl = this.tuningControls.FirstOrDefault(v => v.ControlId == controlSet.OverrideId);
                ProposableTuningControl modeControl = this.tuningControls.FirstOrDefault(v => v.ControlId == controlSet.ModeId);
                if (overrideControl != null && modeControl != null)
                {
                    // The mode control is enabled only when its override is neither Disabled nor
                    // the undefined value. Its pending proposal is always discarded back to
                    // Active.
                    bool shouldEnable = !overrideControl.Proposed.Equals(BravaRex.Common.ControlIdHelper.Disabled) && !overrideControl.Proposed.Equals(IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue);
                    modeControl.Enabled = shouldEnable;
                    modeControl.Proposed = modeControl.Active;
                }

                // The first control set whose mode is static offset or undefined disables every
                // core V/F point offset control. Later sets cannot re-enable them, because the
                // flag stays set.
                if (!foundCoreVfPointDisabled
                    && modeControl != null
                    && (modeControl.Proposed.Equals(BravaRex.Common.ControlIdHelper.StaticOffset) || modeControl.Proposed.Equals(IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue)))
                {
                    foundCoreVfPointDisabled = true;

                    // When Static Offset is used, we should disable all CoreVfPointVoltageOffset controls
                    foreach (uint vfpoint in BravaRex.Common.ControlIdHelper.CoreVFPointVoltageOffset)
                    {
                        var control = this.tuningControls.FirstOrDefault(x => x.ControlId == vfpoint);
                        if (control != null)
                        {
                            control.Enabled = false;
                        }
                    }
                }
            }

            // If the per package/core voltage controls weren't turned off then reenable vf point controls
            // they get disabled in finalization quite often.
            if (!foundCoreVfPointDisabled)
            {
                foreach (uint vfpoint in BravaRex.Common.ControlIdHelper.CoreVFPointVoltageOffset)
                {
                    var control = this.tuningControls.FirstOrDefault(x => x.ControlId == vfpoint);
                    if (control != null)
                    {
                        control.Enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the active values from the last setting, this should only be used when access has been used to forcibly change a tuning control, which XTU may not have otherwise known about. Be very careful about where you call this
        /// </summary>
        public virtual void RefreshActiveValuesFromHardwareAccess()
        {
            try
            {
                this.tuningAggregator.RefreshActiveValuesFromHardware();
                foreach (var control in this.tuningAggregator.TuningControls)
                {
                    var tuningControl = this.tuningControls.FirstOrDefault(x => x.ControlId == control.ControlId);
                    // Proposed follows the new hardware value only when there was no pending
                    // proposal, meaning Proposed equalled Active. A pending user proposal is kept
                    // while Active is updated underneath it. The lookup assumes every aggregator
                    // control also exists in this list, which Initialize guarantees by building
                    // one entry per aggregator control.
                    if (!tuningControl.Active.Equals(control.Active))
                    {
                        if (tuningControl.Active == tuningControl.Proposed)
                        {
                            // If proposed and active were the same, then update proposed to be the same as active.
                            tuningControl.Proposed = control.Active;
                        }

                        tuningControl.Active = control.Active;
                    }

                    tuningControl.Enabled = ShouldControlBeEnabled(control, tuningControl.Enabled);
                }

                // Special enable cases run last because they override the Enabled flags that
                // ShouldControlBeEnabled just set for the voltage mode and V/F point controls.
                this.SolveSpecialEnableCases();
            }
            catch (Exception ex)
            {
                // Hardware Access isn't always available, fail out gracefully
                Log.LogError("Exception caught while attempting to refresh active values for tuning controls: {0}", ex);
            }
        }

        /// <summary>
        /// Changes proposed controls to closest valid value from supported values list
        /// </summary>
        /// <param name="proposeList">List of tuning proposals</param>
        /// <returns>Returns list of tuning proposals</returns>
        public List<TuningProposal> UpdateToClosestValue(List<TuningProposal> proposeList)
        {
            List<TuningProposal> NearestValueProposeList = new List<TuningProposal>();
            if (proposeList != null)
            {
                // Check for invalid controls
                TuningControlData availableControl;
                foreach (var xtuTuningProposal in proposeList)
                {
                    availableControl = this.tuningAggregator.TuningControls.FirstOrDefault(p => p.ControlId == xtuTuningProposal.ControlId);
                    if (availableControl != null)
                    {
                        // Proposals above the largest defined value or below the first supported
                        // value pass through unchanged. This relies on SupportedValues being in
                        // ascending order. Ids unknown to the aggregator are dropped.
                        if (xtuTuningProposal.ProposedValue > availableControl.SupportedValues.Where(x => !x.Equals(Constants.TuningControlUndefinedValue)).Last() ||
                            xtuTuningProposal.ProposedValue < availableControl.SupportedValues.FirstOrDefault())
                        {
                            NearestValueProposeList.Add(xtuTuningProposal);
                            continue;
                        }
                        // In-range values are rounded down to the nearest supported value. For
                        // example, with supported values 10, 20 and 30, a proposal of 25 becomes
                        // 20.
                        var newValue = availableControl.SupportedValues.LastOrDefault(p => p <= xtuTuningProposal.ProposedValue);
                        Log.LogWarning(string.Format("ISO: Adjusted {0}->{1} for control {2}", xtuTuningProposal.ProposedValue, newValue, BravaRex.Common.ControlIdHelper.ControlIdToControlName(xtuTuningProposal.ControlId)));
                        NearestValueProposeList.Add(new TuningProposal { ControlId = xtuTuningProposal.ControlId, ProposedValue = newValue });
                    }
                }
            }
            return NearestValueProposeList;
        }

        /// <summary>
        /// Changes proposed controls to valid values from supported values list
        /// if the proposed value is greater than max it will constrain to max
        /// </summary>
        /// <param name="proposalList">List of tuning proposals</param>
        /// <param name="valuesClipped">True if proposed values were clipped</param>
        /// <returns>Returns list of tuning proposals</returns>
        public List<TuningProposal> UpdateControlToValidValues(List<TuningProposal> proposalList, out bool valuesClipped)
        {
            List<TuningProposal> validatedProposalList = new List<TuningProposal>();
            valuesClipped = false;
            if (proposalList != null)
            {
                // Check for invalid controls
                foreach (var proposal in proposalList)
                {
                    TuningProposal xtuTuningProposal = new TuningProposal();
                    xtuTuningProposal.ControlId = proposal.ControlId;
                    xtuTuningProposal.ProposedValue = proposal.ProposedValue;
                    var availableControl = this.AvailableControls.FirstOrDefault(x => x.ControlId == proposal.ControlId);
                    if (availableControl != null && availableControl.ControlId != 0) // availableControl.ControlId == 0 if nothing is found for it
                    {
                        // Only values above the maximum are clipped to it, and the disabled value
                        // is exempt. Clipping sets valuesClipped, which makes ISO activation
                        // cancel.
                        if (proposal.ProposedValue != IntelOverclockingSDK.Common.Constants.TuningControlDisabledValue && proposal.ProposedValue > availableControl.SupportedValues.Max())
                        {
                            Log.LogWarning(string.Format("Clipped value {0} for {1} because it's greater than the max {2}", proposal.ProposedValue, proposal.ControlId, availableControl.SupportedValues.Max()));
                            valuesClipped = true;
                            xtuTuningProposal.ProposedValue = availableControl.SupportedValues.Max();
                        }
                    }
                    validatedProposalList.Add(xtuTuningProposal);
                }
                // Clipped values are then snapped down by UpdateToClosestValue. That step drops
                // ids the aggregator does not know, which includes derived controls.
                validatedProposalList = UpdateToClosestValue(validatedProposalList);
            }
            return validatedProposalList;
        }

        /// <summary>
        /// Restores the ratios to characterization ratio
        /// </summary>
        /// <param name="clientToken">The client token which identifies this particular client</param>
        /// <returns>Tuning Result code</returns>
        public BravaRex.Common.TuningResult RestoreRatiosAfterCharacterization(SdkClientToken clientToken)
        {
            TuningResult result = new TuningResult(TuningErrorCode.Success);
            var proposeList = new List<TuningProposal>();
            try
            {
                // Without saved per-core ratios there is nothing to restore, so ControlUndefined
                // is returned. Package ratios and the TVB value are restored only when package
                // ratios were saved as well.
                if (preScanPerCoreRatios == null || preScanPerCoreRatios.Count == 0)
                {
                    result = new TuningResult(TuningErrorCode.ControlUndefined);
                }
                else
                {
                    // Restore per (P&E)-core ratios
                    foreach (KeyValuePair<uint, decimal> entry in preScanPerCoreRatios)
                    {
                        proposeList.Add(new TuningProposal() { ControlId = entry.Key, ProposedValue = entry.Value });
                    }

                    // Restore package P-core and E-core ratios
                    if (preScanPackageCoreRatios != null && preScanPackageCoreRatios.Count != 0)
                    {
                        foreach (KeyValuePair<uint, decimal> entry in preScanPackageCoreRatios)
                        {
                            proposeList.Add(new TuningProposal() { ControlId = entry.Key, ProposedValue = entry.Value });
                        }

                        // Restore the Enhanced TVB control
                        ProposableTuningControl availableControl = this.AvailableControls.FirstOrDefault(x => x.ControlId == BravaRex.Common.ControlIdHelper.EnhancedTVB);
                        if (availableControl != null && availableControl.ControlId != 0)
                        {
                            proposeList.Add(new TuningProposal() { ControlId = BravaRex.Common.ControlIdHelper.EnhancedTVB, ProposedValue = preScanTvbValue });
                        }
                    }

                    if (proposeList.Count != 0)
                    {
                        proposeList = UpdateControlToValidValues(proposeList, out _);
                        IList<TuningProposalResult> outlist = null;
                        bool requiresReboot = false;
                        result = ProposeChange(proposeList, clientToken, out outlist, out requiresReboot);
                        if (!result)
                        {
                            BravaRex.Common.Log.LogError("Attempting to Restore all PerRatios; Propose reported a failure.");
                        }
                        // A restore that would need a reboot is refused here and reported with the
                        // ISO activation failure code.
                        if (requiresReboot)
                        {
                            result = new TuningResult(TuningErrorCode.IsoActivationFailed);
                            BravaRex.Common.Log.LogError("Restoring per core ratios is reboot required");
                        }
                        if (result)
                        {
                            result = this.ActivateChanges(false, BravaRex.Common.XtuHardwareConstants.XtuTuningDelay, clientToken);
                            // A failed activation discards the proposal, so the tuning state does
                            // not keep a half-applied restore.
                            if (!result)
                            {
                                // This means we proposed something incompatible together, but did not capture with dependency chain.
                                // because it is not critical path, I am leaving this as log error.
                                BravaRex.Common.Log.LogError("Attempting to Restore all PerRatios; activate reported a failure.");
                                this.DiscardChanges(clientToken, out outlist);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                BravaRex.Common.Log.LogError("RestoreRatiosAfterCharacterization: Exception " + ex);
                result = new TuningResult(TuningErrorCode.SetRatiosFailed);
            }
            return result;
        }

        /// <summary>
        /// Sets the per-core ratios before AC characterization
        /// </summary>
        /// <param name="ratio">Max AC ratio to set</param>
        /// <param name="isFirstRatio">Is this the first AC ratio of the characterization</param>
        /// <param name="clientToken">The client token which identifies this particular client</param>
        /// <param name="forceAcRatios">True to force the AC package ratios even when the pcores are disabled</param>
        /// <returns>Tuning Result code</returns>
        public BravaRex.Common.TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio, SdkClientToken clientToken, bool forceAcRatios = false)
        {
            TuningResult result = new TuningResult(TuningErrorCode.Success);
            uint[] perCoreRatioIds = null;

            try
            {
                // Set both per-core and package (P-core/E-core) ratios to the max AC ratio
                // Per-core ratios determine the frequency for pcores, while package ratios determine the frequency of the ring
                perCoreRatioIds = dependencyResolution.GetPerCoreRatios();
                List<ProposableTuningControl> perCoreRatios = new List<ProposableTuningControl>();
                uint[] acCoreRatioIds = dependencyResolution.GetAcCoreRatios();
                List<ProposableTuningControl> acCoreRatios = new List<ProposableTuningControl>();

                // At the start of the characterization, reset the static variables and set flag to true
                if (isFirstRatio)
                {
                    ResetPreScanValues();
                }

                // When no per-core ids come back, no ratios are collected and the save steps are
                // skipped. acCoreRatioIds.Max() below still runs and throws on a null or empty
                // array, which the catch turns into SetRatiosFailed.
                if (perCoreRatioIds != null)
                {
                    foreach (ProposableTuningControl tuningControl in this.AvailableControls)
                    {
                        if (perCoreRatioIds.Contains(tuningControl.ControlId))
                        {
                            perCoreRatios.Add(tuningControl);
                        }
                        else if (acCoreRatioIds.Contains(tuningControl.ControlId))
                        {
                            acCoreRatios.Add(tuningControl);
                        }
                    }
                }

                List<TuningProposal> proposeList = new List<TuningProposal>();

                // The Ring Ratio will likely have the highest control id of the ac ratios, resulting in its being set before any of the other
                // ac ratios.  This is necessary for the ratio to be properly applied.
                ProposableTuningControl ringRatioControl = this.AvailableControls.FirstOrDefault(x => x.ControlId == acCoreRatioIds.Max());
                // The ring ratio is proposed only when the new ratio fits its supported maximum.
                // It must also raise the current value, unless forceAcRatios is set.
                if (ringRatioControl != null
                    && ringRatioControl.ControlId != 0
                    && ringRatioControl.SupportedValues != null
                    && ratio <= ringRatioControl.SupportedValues.Max() // Ring Ratio max may vary on some platforms, so verify we don't exceed it here
                    && (forceAcRatios || ratio > ringRatioControl.Active)) // Only add this control if the new value increases the ratio
                {
                    proposeList.Add(new TuningProposal { ControlId = ringRatioControl.ControlId, ProposedValue = ratio });
                }

                foreach (ProposableTuningControl tuningControl in perCoreRatios)
                {
                    proposeList.Add(new TuningProposal { ControlId = tuningControl.ControlId, ProposedValue = ratio });

                    // Save our starting point for per-core ratios
                    if (isFirstRatio)
                    {
                        // Saving happens during the first call only, before anything has been
                        // activated, so the saved values are the pre-scan Active values.
                        preScanPerCoreRatios.Add(tuningControl.ControlId, tuningControl.Active);
                    }
                }

                if (isFirstRatio)
                {
                    SavePreScanPackageAndTvbValues(acCoreRatios);
                }

                if (proposeList.Count != 0)
                {
                    proposeList = UpdateControlToValidValues(proposeList, out _);
                    IList<TuningProposalResult> outlist = null;
                    bool requiresReboot = false;
                    result = ProposeChange(proposeList, clientToken, out outlist, out requiresReboot);
                    if (requiresReboot)
                    {
                        result = new TuningResult(TuningErrorCode.IsoActivationFailed);
                        Log.LogError("Attempted to set reboot required controls during characterization.");
                    }

                    if (result)
                    {
                        result = this.ActivateChanges(false, BravaRex.Common.XtuHardwareConstants.XtuTuningDelay, clientToken);
                        if (!result)
                        {
                            BravaRex.Common.Log.LogError("Attempting to Set all PerRatios to : {0}; activate reported a failure.", ratio);
                            this.DiscardChanges(clientToken, out outlist);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BravaRex.Common.Log.LogError("SetRatiosBeforeCharacterization: Exception " + ex);
                result = new TuningResult(TuningErrorCode.SetRatiosFailed);
            }

            // Clear out the list of saved ratios if the ratios fail to set
            if (!result)
            {
                preScanPerCoreRatios = null;
                preScanPackageCoreRatios = null;
                preScanTvbValue = 0;
            }

            return result;
        }

        /// <summary>
        /// Saves the pre-scan values for the package P-core and E-core ratios, and the EnhancedTVB enable control
        /// </summary>
        /// <param name="acCoreRatios">A list of controls which refer to all package P&E ratios</param>
        private void SavePreScanPackageAndTvbValues(List<ProposableTuningControl> acCoreRatios)
        {
            foreach (ProposableTuningControl tuningControl in acCoreRatios)
            {
                // A duplicate control id would throw from Add. AvailableControls concatenates real
                // and derived controls.
                preScanPackageCoreRatios.Add(tuningControl.ControlId, tuningControl.Active);
            }

            ProposableTuningControl enhancedTvbEnableControl = this.AvailableControls.FirstOrDefault(x => x.ControlId == BravaRex.Common.ControlIdHelper.EnhancedTVB);
            if (enhancedTvbEnableControl != null && enhancedTvbEnableControl.ControlId != 0)
            {
                preScanTvbValue = enhancedTvbEnableControl.Active;
            }
        }

        /// <summary>
        /// Resets static control variables to their initial (null) state
        /// </summary>
        private static void ResetPreScanValues()
        {
            preScanPerCoreRatios = null;
            preScanPerCoreRatios = new Dictionary<uint, decimal>();
            preScanPackageCoreRatios = null;
            preScanPackageCoreRatios = new Dictionary<uint, decimal>();
            preScanTvbValue = 0;
        }

        /// <summary>
        /// Gets the Performance Core Voltage
        /// </summary>
        /// <returns>Returns the Core Voltage</returns>
        public decimal GetCoreVoltageValue()
        {
            int coreVoltage = 0x0;
            // The raw value is scaled by 1/8192 and rounded to three places; for example, 8192
            // gives 1.000. The raw value here is always 0, so this always returns 0.
            decimal result = Math.Round(((decimal)coreVoltage / (decimal)8192), 3);
            return result;
        }

        /// <summary>
        /// Gets the id value
        /// </summary>
        /// <param name="id"> Mail Box ID</param>
        /// <returns>Returns the value </returns>
        public uint GetMailBoxActiveValue(uint id)
        {
            uint activeValue = this.mailboxAccess.ReadMailboxValue(id, true);
            return activeValue;
        }

        /// <summary>
        /// retrieves an ISO processor entry from the internal ISO dictionary
        /// </summary>
        /// <param name="isoType">the type of iso we're looking for in the dictionary</param>
        /// <param name="entryFound">flag to know if the entry was found</param>
        /// <returns>an Iso entry</returns>
        public ServiceInformation.IsoProcessorValues GetISOValues(IsoType isoType, out bool entryFound)
        {
            entryFound = false;
            ServiceInformation.IsoProcessorValues entry = new ServiceInformation.IsoProcessorValues();
            KeyValuePair<ProcessorFamily, ProcessorModel> processorPair = IoC.Resolve<IPlatformInformation>().ProcessorDesignation;
            string processorMarketingBrand = this.serviceInformation.ProcessorBrandString;
            // A processor number matches when it occurs in the brand string without regard to case
            // and is followed by the end of the string or a character that is not a letter or
            // digit. For example, "10210U" does not match inside "102100U". The first matching
            // entry wins.
            if (ServiceInformation.IsoProcessorVariantList[isoType].Keys.Contains(processorPair))
            {
                // Found the correct pair of processorInfo in the dictionary
                foreach (ServiceInformation.IsoProcessorValues isoEntry in ServiceInformation.IsoProcessorVariantList[isoType][processorPair])
                {
                    // We want to check if the processorNumber from the Entry is the substring of sub product branding string
                    // This will allow us to check if the processor number also matches with the variant brand string
                    // NOTE: The lookup must be look for token capital or lowercase
                    int locate = processorMarketingBrand.IndexOf(isoEntry.ProcessorNumber, StringComparison.OrdinalIgnoreCase);  // Ignore case here for U vs u
                    if (locate >= 0)
                    {
                        // Processor number is found here... but it could be a higher model number
                        // (for example, 10210U vs 102100U), so we need an additional check here.
                        // If the processor number substring is at the end, or the next character
                        // is not a digit or number, then it's a match
                        if ((processorMarketingBrand.Length == locate + isoEntry.ProcessorNumber.Length) ||
                                ((processorMarketingBrand.Length > locate + isoEntry.ProcessorNumber.Length) &&
                                    !Char.IsLetterOrDigit(processorMarketingBrand[locate + isoEntry.ProcessorNumber.Length])))
                        {
                            entry = isoEntry;
                            entryFound = true;
                            break;
                        }
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// Updates the internal ISO dictionary based off of the download manifest
        /// </summary>
        /// <param name="manifest">the downloaded manifest</param>
        /// <returns>returns a boolean (true) if the manifest iso values are updated correctly and false if not.</returns>
        private bool UpdateInternalValuesFromManifest(UpdateManifest manifest)
        {
            string processorMarketingBrand = this.serviceInformation.ProcessorBrandString;
            IEnumerable<ISOUpdateRecord> recordList = manifest.IsoUpdateRecords;

            ISOUpdateRecord manifestReord = SearchManifestForMatchingRecord(recordList, processorMarketingBrand);
            if (manifestReord != null)
            {
                Log.LogInformation("Update record found that matches this processor: " + manifestReord.ProcessorNumber);
                ServiceInformation.IsoProcessorValues isoTableEntry = default(ServiceInformation.IsoProcessorValues);
                IsoType isoType = IsoType.SpeedOptimizer;
                // Each record version carries the fields of the earlier versions: 1 and 2 share
                // one layout, 3 adds the TVB sets, 4 adds the favored core, ring and per-core
                // targets plus an ISO type, and 5 adds the E-core and per-core TVB sets. Versions
                // below 4 always count as SpeedOptimizer.
                switch (manifestReord.EntryVersion)
                {
                    case ISOUpdateRecordVersion.V1:
                    case ISOUpdateRecordVersion.V2:
                    {
                        IISOUpdateRecord1 updateRecord1 = (IISOUpdateRecord1)manifestReord;
                        UpdateISOTableEntryFromRecord1(updateRecord1, ref isoTableEntry);
                        break;
                    }

                    case ISOUpdateRecordVersion.V3:
                    {
                        IISOUpdateRecord3 updateRecord3 = (IISOUpdateRecord3)manifestReord;
                        UpdateISOTableEntryFromRecord1(updateRecord3, ref isoTableEntry);
                        UpdateISOTableEntryFromRecord3(updateRecord3, ref isoTableEntry);
                        break;
                    }

                    case ISOUpdateRecordVersion.V4:
                    {
                        IISOUpdateRecord4 updateRecord4 = (IISOUpdateRecord4)manifestReord;
                        UpdateISOTableEntryFromRecord1(updateRecord4, ref isoTableEntry);
                        UpdateISOTableEntryFromRecord4(updateRecord4, ref isoTableEntry);
                        isoType = updateRecord4.IsoType;
                        break;
                    }

                    case ISOUpdateRecordVersion.V5:
                    {
                        IISOUpdateRecord5 updateRecord5 = (IISOUpdateRecord5)manifestReord;
                        UpdateISOTableEntryFromRecord1(updateRecord5, ref isoTableEntry);
                        UpdateISOTableEntryFromRecord4(updateRecord5, ref isoTableEntry);
                        UpdateISOTableEntryFromRecord5(updateRecord5, ref isoTableEntry);
                        isoType = updateRecord5.IsoType;
                        break;
                    }

                    default:
                        Log.LogError("UpdateInternalISOValues: Unknown update record type.");
                        return false;
                }

                UpdateISODictionary(processorMarketingBrand, isoType, isoTableEntry, ServiceInformation.IsoProcessorVariantList[isoType]);
            }
            // Returns true both when a record was applied and when no record matched this
            // processor. False means only an unknown record version.
            return true;
        }

        /// <summary>
        /// Injects update manifest iso values into the internal ISO dictionary.
        /// </summary>
        /// <param name="systemBrandString">the system's sub brand string</param>
        /// <param name="isoType">the type of ISO (like Speed Optimizer and AI Optimizer)</param>
        /// <param name="tableEntry">the iso values passed from the manifest</param>
        /// <param name="isoDictionary">the dictionary of ISO values we want to update</param>
        private void UpdateISODictionary(string systemBrandString, IsoType isoType, ServiceInformation.IsoProcessorValues tableEntry, Dictionary<KeyValuePair<ProcessorFamily, ProcessorModel>, List<ServiceInformation.IsoProcessorValues>> isoDictionary)
        {
            KeyValuePair<ProcessorFamily, ProcessorModel> processorPair = IoC.Resolve<IPlatformInformation>().ProcessorDesignation;
            bool dictionaryEntryFound = false;
            if (isoDictionary.Keys.Contains(processorPair))
            {
                // Found the correct pair of processorInfo in the dictionary
                foreach (ServiceInformation.IsoProcessorValues isoEntry in isoDictionary[processorPair])
                {
                    // We want to check if the processorNumber from the Entry is the substring of sub product branding string
                    // This will allow us to check if the processor number also matches with the variant brand string
                    // NOTE: The lookup must be look for token capital or lowercase
                    int locate = systemBrandString.IndexOf(isoEntry.ProcessorNumber, StringComparison.OrdinalIgnoreCase);  // Ignore case here for U vs u
                    if (locate >= 0)
                    {
                        // Processor number is found here... but it could be a higher model number
                        // (for example, 10210U vs 102100U), so we need an additional check here.
                        // If the processor number substring is at the end, or the next character
                        // is not a digit or number, then it's a match
                        if ((systemBrandString.Length == locate + isoEntry.ProcessorNumber.Length) ||
                                ((systemBrandString.Length > locate + isoEntry.ProcessorNumber.Length) &&
                                    !Char.IsLetterOrDigit(systemBrandString[locate + isoEntry.ProcessorNumber.Length])))
                        {
                            int itemIndex = isoDictionary[processorPair].IndexOf(isoEntry);
                            // An existing entry is replaced only when the manifest's timestamp is
                            // newer. Equal or older records are ignored but still count as found.
                            if (isoDictionary[processorPair][itemIndex].Timestamp < tableEntry.Timestamp)
                            {
                                isoDictionary[processorPair][itemIndex] = tableEntry;
                            }
                            dictionaryEntryFound = true;
                            break;
                        }
                    }
                }
            }

            // When no entry matches, the record is appended under this processor pair and ISO
            // support is switched on for the type. An unknown processor pair is left unchanged.
            if (!dictionaryEntryFound)
            {
                if (isoDictionary.Keys.Contains(processorPair))
                {
                    // Found the correct pair of processorInfo in the dictionary...
                    // but we're forcing a sub-branding string into this entry,
                    // because it's supposed to match this product anyway.
                    isoDictionary[processorPair].Add(tableEntry);
                    Log.LogInformation("UpdateInternalISOValues: Added ISO values to internal ISO table");
                    this.serviceInformation.UpdateIsoSupport(isoType, true);
                }
                else
                {
                    Log.LogInformation("UpdateInternalISOValues: Updated ISO values for this processor are not supported by this version of XTU");
                }
            }
        }

        /// <summary>
        /// Searches through the download manifest for the record matching this system's processor.
        /// </summary>
        /// <param name="ISOUpdateList">the ISO records taken from the update manifest.</param>
        /// <param name="systemBrandString">the system's sub brand string</param>
        /// <returns>the matching ISO update record or null</returns>
        private static ISOUpdateRecord SearchManifestForMatchingRecord(IEnumerable<ISOUpdateRecord> ISOUpdateList, string systemBrandString)
        {
            ISOUpdateRecord matchingRecord = null;

            foreach (ISOUpdateRecord record in ISOUpdateList)
            {
                int locate = systemBrandString.IndexOf(record.ProcessorNumber, StringComparison.OrdinalIgnoreCase);
                if (locate >= 0)
                {
                    // Processor number is found here... but it could be a higher model number
                    // (for example, 10210U vs 102100U), so we need an additional check here.
                    // If the processor number substring is at the end, or the next character
                    // is not a digit or number, then it's a match
                    if ((systemBrandString.Length == locate + record.ProcessorNumber.Length) ||
                            ((systemBrandString.Length > locate + record.ProcessorNumber.Length) &&
                                !Char.IsLetterOrDigit(systemBrandString[locate + record.ProcessorNumber.Length])))
                    {
                        matchingRecord = record;
                        break;
                    }
                }
            }

            return matchingRecord;
        }

        /// <summary>
        /// Updates Speed Optimizer Table entries based off Record1 
        /// </summary>
        /// <param name="updateRecord1">the speed optimizer information taken from the update manifest</param>
        /// <param name="tableEntry">the list of speed optimizer table entries that are to be updated</param>
        private static void UpdateISOTableEntryFromRecord1(IISOUpdateRecord1 updateRecord1, ref ServiceInformation.IsoProcessorValues tableEntry)
        {
            tableEntry.AVX2Offset = (decimal)updateRecord1.AVX2Offset;
            tableEntry.AVX512Offset = (decimal)updateRecord1.AVX512Offset;
            tableEntry.BrandString = updateRecord1.BrandString;
            tableEntry.EfficientCoreRatioTarget = updateRecord1.EfficientCoreRatioTarget;
            tableEntry.FusedIccMax = updateRecord1.FusedIccMax;
            tableEntry.FusedPL1Max = updateRecord1.FusedPL1Max;
            tableEntry.IsOptimizedProcessor = updateRecord1.IsOptimizedProcessor;
            tableEntry.PerformanceCoreRatioTarget = updateRecord1.PerformanceCoreRatioTarget;
            tableEntry.ProcessorNumber = updateRecord1.ProcessorNumber;
            tableEntry.SkuType = updateRecord1.SkuType;
            tableEntry.TargetPL1 = updateRecord1.TargetPL1;
            tableEntry.TargetPL2 = updateRecord1.TargetPL2;
            tableEntry.Timestamp = updateRecord1.Timestamp;
            tableEntry.VoltageOffset = (decimal)updateRecord1.VoltageOffset;
        }

        /// <summary>
        /// Updates the ISO Table entries based off Update Record3 
        /// </summary>
        /// <param name="updateRecord3">the Update Record information taken from the update manifest</param>
        /// <param name="tableEntry">the ISO table entries that are to be updated</param>
        private static void UpdateISOTableEntryFromRecord3(IISOUpdateRecord3 updateRecord3, ref ServiceInformation.IsoProcessorValues tableEntry)
        {
            tableEntry.ETVBDisable = updateRecord3.ETVBDisable;
            tableEntry.TVBEnabled = updateRecord3.TVBEnabled;
            tableEntry.ActivePCoreTargetSet = updateRecord3.ActivePCoreTargetSet;
            tableEntry.TvbTargetTemp1Set = updateRecord3.TvbTargetTemp1Set;
            tableEntry.TvbTargetOffset1Set = updateRecord3.TvbTargetOffset1Set;
            tableEntry.TvbTargetTemp2Set = updateRecord3.TvbTargetTemp2Set;
            tableEntry.TvbTargetOffset2Set = updateRecord3.TvbTargetOffset2Set;
        }

        /// <summary>
        /// Updates the ISO Table entries based off Update Record4 
        /// </summary>
        /// <param name="updateRecord4">the Update Record information taken from the update manifest</param>
        /// <param name="tableEntry">the ISO table entries that are to be updated</param>
        private static void UpdateISOTableEntryFromRecord4(IISOUpdateRecord4 updateRecord4, ref ServiceInformation.IsoProcessorValues tableEntry)
        {
            tableEntry.ETVBDisable = updateRecord4.ETVBDisable;
            tableEntry.TVBEnabled = updateRecord4.TVBEnabled;
            tableEntry.ActivePCoreTargetSet = updateRecord4.ActivePCoreTargetSet;
            tableEntry.TvbTargetTemp1Set = updateRecord4.TvbTargetTemp1Set;
            tableEntry.TvbTargetOffset1Set = updateRecord4.TvbTargetOffset1Set;
            tableEntry.TvbTargetTemp2Set = updateRecord4.TvbTargetTemp2Set;
            tableEntry.TvbTargetOffset2Set = updateRecord4.TvbTargetOffset2Set;
            tableEntry.FavoredCoreRatioTarget = updateRecord4.TargetFavoredCoreRatio;
            tableEntry.RingRatioTarget = updateRecord4.TargetRingRatio;
            tableEntry.FavoredCoreTvbTargetTemp1 = updateRecord4.FavoredCoreTemp1;
            tableEntry.FavoredCoreTvbTargetTemp2 = updateRecord4.FavoredCoreTemp2;
            tableEntry.FavoredCoreTvbTargetOffset1 = updateRecord4.FavoredCoreTVBOffset1;
            tableEntry.FavoredCoreTvbTargetOffset2 = updateRecord4.FavoredCoreTVBOffset2;
            tableEntry.PerCoreRatioTarget = updateRecord4.PerformanceCoreRatioTarget;
        }

        /// <summary>
        /// Updates the ISO Table entries based off Update Record5 
        /// </summary>
        /// <param name="updateRecord5">the Update Record information taken from the update manifest</param>
        /// <param name="tableEntry">the ISO table entries that are to be updated</param>
        private static void UpdateISOTableEntryFromRecord5(IISOUpdateRecord5 updateRecord5, ref ServiceInformation.IsoProcessorValues tableEntry)
        {
            tableEntry.ActiveECoreTargetSet = updateRecord5.ActiveECoreTargetSet;
            tableEntry.PerCoreTvbTargetTemp1 = updateRecord5.PerCoreTvbTargetTemp1;
            tableEntry.PerCoreTvbTargetTemp2 = updateRecord5.PerCoreTvbTargetTemp2;
            tableEntry.PerCoreTvbTargetOffset1 = updateRecord5.PerCoreTvbTargetOffset1;
            tableEntry.PerCoreTvbTargetOffset2 = updateRecord5.PerCoreTvbTargetOffset2;
            tableEntry.PerECoreTvbTargetTemp1 = updateRecord5.PerECoreTvbTargetTemp1;
            tableEntry.PerECoreTvbTargetTemp2 = updateRecord5.PerECoreTvbTargetTemp2;
            tableEntry.PerECoreTvbTargetOffset1 = updateRecord5.PerECoreTvbTargetOffset1;
            tableEntry.PerECoreTvbTargetOffset2 = updateRecord5.PerECoreTvbTargetOffset2;
        }

        /// <summary>
        /// Gets the Speed Optimization platform info from the current ISO dictionary and sets them for propose.
        /// </summary>
        /// <returns>Returns a list of TuningProposals</returns>
        public List<TuningProposal> GetSpeedOptimizerValues()
        {
            return this.GetSpeedOptimizerValues(IsoType.SpeedOptimizer);
        }

        /// <summary>
        /// Gets the AI Optimization platform info from the current ISO dictionary and sets them for propose.
        /// </summary>
        /// <returns>Returns a list of TuningProposals</returns>
        public List<TuningProposal> GetAiOptimizerBaseValues()
        {
            return this.GetSpeedOptimizerValues(IsoType.AiOptimizerBase);
        }

        /// <summary>
        /// Gets the platform info from the current ISO dictionary and sets them for propose
        /// </summary>
        /// <param name="isoType">The type of Iso to get values for.</param>
        /// <returns>Returns a list of TuningProposals</returns>
        public List<TuningProposal> GetSpeedOptimizerValues(IsoType isoType)
        {
            List<TuningProposal> proposeList = new List<TuningProposal>();

            try
            {
                if (IsISOCapableSystem(isoType))
                {
                    // Get Speed Optimizer Current values from ISO Table
                    bool speedOptimizerEntryFound = false;
                    ServiceInformation.IsoProcessorValues entry = this.GetISOValues(isoType, out speedOptimizerEntryFound);

                    if (speedOptimizerEntryFound)
                    {
                        uint iccFusedMax = entry.FusedIccMax;
                        double PL1Margin = 1.3;
                        double PL2Margin = 1.25;
                        decimal TgtPL1;
                        decimal TgtPL2;

                        // Explicit PL1 and PL2 targets are used when PL1 is defined. A PL2 that is
                        // zero or undefined falls back to PL1. Otherwise both are derived from the
                        // fused PL1 max; for example, a fused PL1 of 100 gives PL1 130 and PL2
                        // 162.5.
                        if (entry.TargetPL1 != Constants.TuningControlUndefinedValue)
                        {
                            TgtPL1 = (decimal)entry.TargetPL1;
                            if (entry.TargetPL2 != 0 && entry.TargetPL2 != Constants.TuningControlUndefinedValue)
                            {
                                TgtPL2 = (decimal)entry.TargetPL2;
                            }
                            else
                            {
                                TgtPL2 = TgtPL1;
                            }
                        }
                        else
                        {
                            TgtPL1 = (decimal)PL1Margin * entry.FusedPL1Max;
                            TgtPL2 = (decimal)PL2Margin * TgtPL1;
                        }

                        proposeList = new List<TuningProposal>();

                        // Decimal conversions
                        decimal iccMaxDecimal = iccFusedMax;

                        // Zero targets are skipped rather than proposed.
                        if (!TgtPL1.Equals(0))
                        {
                            TuningProposal proposedControlPl1 = new TuningProposal { ControlId = BravaRex.Common.ControlIdHelper.Platform1Limit, ProposedValue = TgtPL1 };
                            proposeList.Add(proposedControlPl1);
                        }

                        if (!TgtPL2.Equals(0))
                        {
                            TuningProposal proposedControlPl2 = new TuningProposal { ControlId = BravaRex.Common.ControlIdHelper.Platform2Limit, ProposedValue = TgtPL2 };
                            proposeList.Add(proposedControlPl2);
                        }

                        // The current limit is proposed only on desktop platforms, and only when
                        // the fused value is nonzero.
                        if (platformInfo.ProcessorConstants.PlatformType == PlatformType.Desktop && !iccMaxDecimal.Equals(0))
                        {
                            TuningProposal proposedControlCPULimit = new TuningProposal { ControlId = BravaRex.Common.ControlIdHelper.CPUMaximumCurrentLimit, ProposedValue = iccMaxDecimal };
                            proposeList.Add(proposedControlCPULimit);
                        }

                        TuningProposal proposedControlVoltageOffset = default(TuningProposal);
                        bool isVoltageOffsetAvailable = entry.VoltageOffset != Constants.TuningControlUndefinedValue;
                        if (isVoltageOffsetAvailable)
                        {
                            decimal voltageOffset = entry.VoltageOffset;
                            proposedControlVoltageOffset = new TuningProposal { ControlId = BravaRex.Common.ControlIdHelper.CoreVoltageOffset, ProposedValue = voltageOffset };
                            proposeList.Add(proposedControlVoltageOffset);
                        }

                        TuningProposal proposedControlAVX2Offset = default(TuningProposal);
                        bool isAVX2Offset = platformInfo.ProcessorConstants.SupportsAVX2Instructions && entry.AVX2Offset != Constants.TuningControlUndefinedValue;
                        if (isAVX2Offset)
                        {
                            proposedControlAVX2Offset = new TuningProposal { ControlId = BravaRex.Common.ControlIdHelper.AVX2VoltageOffset, ProposedValue = entry.AVX2Offset };
                            proposeList.Add(proposedControlAVX2Offset);
                        }

                        // Speed Optimizer Feature Starting Platform Tiger Lake U
                        TuningProposal proposedControlAVX512Offset = default(TuningProposal);
                        bool isAVX512Offset = platformInfo.ProcessorConstants.SupportsAVX512Instructions && entry.AVX512Offset != Constants.TuningControlUndefinedValue;
                        if (isAVX512Offset)
                        {
                            proposedControlAVX512Offset = new TuningProposal { ControlId = BravaRex.Common.ControlIdHelper.AVX512VoltageOffset, ProposedValue = entry.AVX512Offset };
                            proposeList.Add(proposedControlAVX512Offset);
                        }

                        // AI Optimizer Feature Starting platform Arrow Lake
                        if (entry.ETVBDisable == true)
                        {
                            proposeList.Add(new TuningProposal() { ControlId = BravaRex.Common.ControlIdHelper.TVBEnhanceDisableControlId, ProposedValue = 1M });
                        }

                        if (entry.TVBEnabled == true)
                        {
                            proposeList.Add(new TuningProposal() { ControlId = BravaRex.Common.ControlIdHelper.EnhancedTVB, ProposedValue = 1M });
                        }

                        // Support of hyper-e control(s)
                        TuningProposal proposedEcoreControl = default(TuningProposal);
                        var hyperEControlBitState = GetMailBoxActiveValue(BravaRex.Common.ControlIdHelper.OCMailboxBitCrossClusterControl);
                        // E-core targets need the mailbox bit to be nonzero, a defined target and
                        // at least one physical E-core. Without a target set, a single proposal
                        // goes to the highest E-core max turbo id among the physical E-cores. With
                        // a set, values map to ids by index, up to the E-core count.
                        bool isEcoreControlAvailable = hyperEControlBitState != 0x0 && entry.EfficientCoreRatioTarget != Constants.TuningControlUndefinedValue && platformInfo.NumPhysicalECores != 0;
                        if (entry.ActiveECoreTargetSet == null && isEcoreControlAvailable && !entry.EfficientCoreRatioTarget.Equals(0U))
                        {
                            proposedEcoreControl = new TuningProposal { ControlId = BravaRex.Common.ControlIdHelper.EfficientCoreMaxTurboRatio.Take((int)platformInfo.NumPhysicalECores).ToArray().Max(), ProposedValue = entry.EfficientCoreRatioTarget };
                            proposeList.Add(proposedEcoreControl);
                        }
                        else if (entry.ActiveECoreTargetSet != null && isEcoreControlAvailable)
                        {
                            for (int iter = 0; iter < entry.ActiveECoreTargetSet.Count() && iter < platformInfo.NumPhysicalECores; iter++)
                            {
                                proposeList.Add(new TuningProposal { ControlId = ControlIdHelper.EfficientCoreMaxTurboRatio[iter], ProposedValue = entry.ActiveECoreTargetSet.ElementAt(iter) });
                            }
                        }

                        // Below are listed different scenarios for hyper-p control
                        // Support of Hyper-P control(s)
                        if (entry.ActivePCoreTargetSet != null && entry.ActivePCoreTargetSet.Any())
                        {
                            for (int iter = 0; iter < entry.ActivePCoreTargetSet.Count() && iter < platformInfo.NumPhysicalPCores; iter++)
                            {
                                proposeList.Add(new TuningProposal() { ControlId = ControlIdHelper.CoreMaxTurboRatio[iter], ProposedValue = entry.ActivePCoreTargetSet.ElementAt(iter) });
                            }
                        }
                        else if (entry.PerformanceCoreRatioTarget != 0 && entry.PerformanceCoreRatioTarget != Constants.TuningControlUndefinedValue)
                        {
                            TuningProposal proposedPcoreControl = new TuningProposal { ControlId = dependencyResolution.GetAcCoreRatios().Max(), ProposedValue = entry.PerformanceCoreRatioTarget };
                            proposeList.Add(proposedPcoreControl);
                        }

                        // Each TVB list produces one proposal per physical P-core. Missing
                        // trailing values are filled with 0, and a null list produces nothing.
                        proposeList = proposeList.Concat(this.GenerateProposalsForOcTvbISOList(entry.TvbTargetTemp1Set, BravaRex.Common.ControlIdHelper.TVBTemperature, 0)).ToList();
                        proposeList = proposeList.Concat(this.GenerateProposalsForOcTvbISOList(entry.TvbTargetTemp2Set, BravaRex.Common.ControlIdHelper.TVBTemperature2, 0)).ToList();
                        proposeList = proposeList.Concat(this.GenerateProposalsForOcTvbISOList(entry.TvbTargetOffset1Set, BravaRex.Common.ControlIdHelper.TVBRatioOffset, 0)).ToList();
                        proposeList = proposeList.Concat(this.GenerateProposalsForOcTvbISOList(entry.TvbTargetOffset2Set, BravaRex.Common.ControlIdHelper.TVBRatioOffset2, 0)).ToList();

                        // Until both the favored Core Ratio and Fused PerCoreRatios are avaiable, It will be handled with the method below
                        // This method is expected to change when the fused controls are delivered.
                        var perCoreProposals = this.GetPerCoreIsoProposals(entry);

                        if (perCoreProposals.Count() > 0)
                        {
                            proposeList = proposeList.Concat(perCoreProposals).ToList();
                        }

                        // NULL is not a valid value, but the control setting algorithm skips NULL
                        // Until the algorithm is changed to consider NULL invalid, then it is just NULL
                        if (entry.RingRatioTarget != 0)
                        {
                            proposeList.Add(new TuningProposal { ControlId = BravaRex.Common.ControlIdHelper.RingRatioLimit, ProposedValue = entry.RingRatioTarget });
                        }
                    }
                    else
                    {
                        Log.LogInformation("GetSpeedOptimizerValues : No table entry found.");
                    }
                }
                else
                {
                    Log.LogInformation("GetSpeedOptimizerValues : ISO is not supported on this system.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("GetSpeedOptimizerValues : Exception " + ex);
                proposeList.Clear();
            }

            bool removed = false;

            // If any generated proposal names a control not in the list, the whole list is
            // emptied. That keeps a partial ISO from being applied, and FindAndApplyISOValues then
            // reports an invalid processor.
            foreach (TuningProposal isoProposedControl in proposeList)
            {
                // As part of the pre-flight check, when the iso proposal list is generated or expected control set is generated.
                if (!this.tuningControls.Any(x => x.ControlId == isoProposedControl.ControlId))
                {
                    removed = true;
                    Log.LogError("Missing ISO control in available controls: {0}", BravaRex.Common.ControlIdHelper.ControlIdToControlName(isoProposedControl.ControlId));
                }
            }

            // Clear out the proposal if invalid controls
            if (removed)
            {
                proposeList.Clear();
                Log.LogError("Clearing ISO proposal list because controls are missing");
            }

            return proposeList;
        }

        /// <summary>
        /// Gets the per-core ISO proposals, keeping in mind core favoring
        /// </summary>
        /// <param name="entry">The ISO processor values</param>
        /// <returns>A collection of per-core ISO proposals</returns>
        private IEnumerable<TuningProposal> GetPerCoreIsoProposals(ServiceInformation.IsoProcessorValues entry)
        {
            List<int> favoredCoreIndices = new List<int>();
            int pCoreIteration = 0;
            var proposeList = new List<TuningProposal>();

            List<ProposableTuningControl> performanceCoreControls = this.tuningControls.Where(c => ControlIdHelper.ProcessorCoreRatioLimit.Contains(c.ControlId)).ToList();
            List<ProposableTuningControl> efficientCoreControls;

            // Applying for P Core
            if (entry.PerCoreRatioTarget != 0)
            {
                bool hasFavoredCoreRatio = entry.FavoredCoreRatioTarget != 0;

                foreach (ProposableTuningControl coreControl in performanceCoreControls)
                {
                    TuningProposal proposal = new TuningProposal() { ControlId = coreControl.ControlId };

                    if (hasFavoredCoreRatio && coreControl.IsFavoredCore)
                    {
                        favoredCoreIndices.Add(pCoreIteration);
                        proposal.ProposedValue = entry.FavoredCoreRatioTarget;
                    }
                    else
                    {
                        proposal.ProposedValue = entry.PerCoreRatioTarget;
                    }

                    proposeList.Add(proposal);
                    pCoreIteration++;
                }
            }

            // Applying for E Core
            efficientCoreControls = this.tuningControls.Where(c => ControlIdHelper.EfficientCoreRatioLimits.Contains(c.ControlId)).ToList();
            pCoreIteration = 0;

            // E-core ratios all take the one E-core target, when it is nonzero.
            if (entry.EfficientCoreRatioTarget != 0)
            {
                foreach (ProposableTuningControl coreControl in efficientCoreControls)
                {
                    TuningProposal proposal = new TuningProposal() { ControlId = coreControl.ControlId, ProposedValue = entry.EfficientCoreRatioTarget };
                    proposeList.Add(proposal);
                    pCoreIteration++;
                }
            }

            // Only TVB ids present in the control list take part. Index positions line up with
            // favoredCoreIndices, so the TVB id lists must run in the same core order as the ratio
            // controls. E-core lists pass 0 as the favored value, so they always get the normal
            // value.
            proposeList.AddRange(this.GenerateProposalsForOcTvbPerCoreList(ControlIdHelper.ProcessorCoreTVBTemperature.Intersect(this.tuningControls.Select(x => x.ControlId)), favoredCoreIndices, entry.PerCoreTvbTargetTemp1, entry.FavoredCoreTvbTargetTemp1));
            proposeList.AddRange(this.GenerateProposalsForOcTvbPerCoreList(ControlIdHelper.ProcessorCoreTVBRatioOffset.Intersect(this.tuningControls.Select(x => x.ControlId)), favoredCoreIndices, entry.PerCoreTvbTargetOffset1, entry.FavoredCoreTvbTargetOffset1));
            proposeList.AddRange(this.GenerateProposalsForOcTvbPerCoreList(ControlIdHelper.ProcessorCoreTVBTemperature2.Intersect(this.tuningControls.Select(x => x.ControlId)), favoredCoreIndices, entry.PerCoreTvbTargetTemp2, entry.FavoredCoreTvbTargetTemp2));
            proposeList.AddRange(this.GenerateProposalsForOcTvbPerCoreList(ControlIdHelper.ProcessorCoreTVBRatioOffset2.Intersect(this.tuningControls.Select(x => x.ControlId)), favoredCoreIndices, entry.PerCoreTvbTargetOffset2, entry.FavoredCoreTvbTargetOffset2));

            proposeList.AddRange(this.GenerateProposalsForOcTvbPerCoreList(ControlIdHelper.ProcessorECoreTVBTemperature.Intersect(this.tuningControls.Select(x => x.ControlId)), favoredCoreIndices, entry.PerECoreTvbTargetTemp1, 0U));
            proposeList.AddRange(this.GenerateProposalsForOcTvbPerCoreList(ControlIdHelper.ProcessorECoreTVBRatioOffset.Intersect(this.tuningControls.Select(x => x.ControlId)), favoredCoreIndices, entry.PerECoreTvbTargetOffset1, 0U));
            proposeList.AddRange(this.GenerateProposalsForOcTvbPerCoreList(ControlIdHelper.ProcessorECoreTVBTemperature2.Intersect(this.tuningControls.Select(x => x.ControlId)), favoredCoreIndices, entry.PerECoreTvbTargetTemp2, 0U));
            proposeList.AddRange(this.GenerateProposalsForOcTvbPerCoreList(ControlIdHelper.ProcessorECoreTVBRatioOffset2.Intersect(this.tuningControls.Select(x => x.ControlId)), favoredCoreIndices, entry.PerECoreTvbTargetOffset2, 0U));

            return proposeList;
        }

        /// <summary>
        /// Generates a per-core TVB proposal for ISO, keeping in mind core favoring
        /// </summary>
        /// <param name="tvbControlIds">The TVB control ids in ascending order</param>
        /// <param name="favoredCoreIndices">Indices of favored cores</param>
        /// <param name="normalCoreValue">The TVB value to be used at the normal cores</param>
        /// <param name="favoredCoreValue">The TVB value to be used at the favored cores</param>
        /// <returns>A collection of per-core TVB proposals</returns>
        private IEnumerable<TuningProposal> GenerateProposalsForOcTvbPerCoreList(IEnumerable<uint> tvbControlIds, List<int> favoredCoreIndices, uint normalCoreValue, uint favoredCoreValue)
        {
            int coreIndex = 0;
            foreach (var control in tvbControlIds)
            {
                decimal proposedValue;
                // The favored value is used only when it is positive and this position is a
                // favored core.
                if (favoredCoreValue > 0 && favoredCoreIndices.Contains(coreIndex))
                {
                    proposedValue = favoredCoreValue;
                }
                else
                {
                    proposedValue = normalCoreValue;
                }

                yield return new TuningProposal() { ControlId = control, ProposedValue = proposedValue };
                coreIndex++;
            }
        }

        /// <summary>
        /// Method that creates a list of proposals for all values necessary to apply an ISO as proivded in the tvbValues list,
        /// any values that can't be applied to the platform will be generated as the default (passed in) value.
        /// </summary>
        /// <param name="tvbValues">The incoming list of ISO values to be applied</param>
        /// <param name="controlIdList">The list of control ids to used in the proposal, these should be realtive to the incoming tvbValues</param>
        /// <param name="defaultValue">The default value for hte controls to take if the incoming tvbValues doesn't have a proper value</param>
        /// <returns>The list of Tuning proposals including all the iso values supplied and all the potential defaults that can't be applied</returns>
        private List<TuningProposal> GenerateProposalsForOcTvbISOList(IEnumerable<uint> tvbValues, IReadOnlyList<uint> controlIdList, decimal defaultValue)
        {
            var proposeList = new List<TuningProposal>();
            if (tvbValues != null)
            {
                var count = tvbValues.Count();
                // The loop runs over the physical P-core count, so controlIdList must hold at
                // least that many ids.
                for (int i = 0; i < platformInfo.NumPhysicalPCores; i++)
                {
                    if (i < count)
                    {
                        proposeList.Add(new TuningProposal { ControlId = controlIdList[i], ProposedValue = tvbValues.ElementAt(i) });
                    }
                    else
                    {
                        proposeList.Add(new TuningProposal { ControlId = controlIdList[i], ProposedValue = defaultValue });
                    }
                }
            }

            return proposeList;
        }

        /// <summary>
        /// Turns on or off the Speed Optimizer
        /// </summary>
        /// <param name="restorePreviousSettings">Whether to turn SO off by restoring the previous settings, always false for turn on</param>
        /// <param name="clientToken">The client token which identifies this particular client</param>
        /// <returns>Returns the success of turning SO on or off</returns>
        public int TurnOffSpeedOptimization(bool restorePreviousSettings, SdkClientToken clientToken)
        {
            var result = Constants.SPEED_OPTIMIZER_RESULT.ISO_SUCCESS;

            if (!_isISOActivated)
            {
                result = Constants.SPEED_OPTIMIZER_RESULT.ISO_NOT_ACTIVATED;
            }

            // Saved defaults are only proposed, never activated, when turning off. Either way the
            // ISO flags are cleared, even when ISO was not active.
            if (_isISOActivated & restorePreviousSettings)
            {
                if (ISODefaultControlSettings != null)
                {
                    List<TuningProposal> proposedDefaultList = new List<TuningProposal>();
                    foreach (var entry in ISODefaultControlSettings)
                    {
                        TuningProposal oc = new TuningProposal() { ControlId = entry.Key, ProposedValue = entry.Value };
                        proposedDefaultList.Add(oc);
                    }

                    bool requiresReboot;
                    IList<TuningProposalResult> outList;
                    ProposeChange(proposedDefaultList, clientToken, out outList, out requiresReboot);
                }
            }

            this.applicationSettings.IsISOEnabled = false;
            _isISOActivated = false;

            Log.LogInformation(string.Format("ISO Deactivated Successfully: {0} {1}", _isISOActivated, _typeOfActivatedIso));

            return (int)result;
        }

        /// <summary>
        /// Performs the Speed Optimizer operation, based upon fused values for this particular platform.
        /// During this operation, the platform automatically determines and applies voltage and ratio
        /// tuning values to the processor and its operating frequency.  This automatically determined
        /// set of tuning operations maximize performance and minimize power consumption, while ensuring
        /// that the processor will function properly for its lifetime.
        ///
        /// All Speed Optimizer Methods should be thread-protected for multiple instances of the XTU.exe.
        /// </summary>
        /// <param name="optimizedCheckOnly">Whether to just check that an optimization is currently active</param>
        /// <param name="isoTypeRaw">the type of iso we want to activate</param>
        /// <param name="clientToken">The client token which identifies this particular client</param>
        /// <returns>BKM Information.</returns>
        public int PerformSpeedOptimization(bool optimizedCheckOnly, int isoTypeRaw, SdkClientToken clientToken)
        {
            IsoType isoType = (IsoType)isoTypeRaw;

            // Asking for the already active type, or only checking while any ISO is active,
            // reports already activated. Checking while nothing is active reports activation
            // failed.
            if (_isISOActivated && (_typeOfActivatedIso == isoType || optimizedCheckOnly))
            {
                return (int)_typeOfActivatedIso.ToAlreadyActivatedResult();
            }
            else if (!_isISOActivated && optimizedCheckOnly)
            {
                return (int)Constants.SPEED_OPTIMIZER_RESULT.ISO_ACTIVATION_FAILED;
            }
            else
            {
                // NOTE: This function will try to apply new iso values and if any failures are detected, it will try to reapply original iso values IF iso was already activated before this function call.

                // flag and variables to set ISO on and to what type.
                bool saveActivatedIsoFlag = _isISOActivated;
                IsoType saveTypeOfActivatedIso = _typeOfActivatedIso;
                var speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_SUCCESS;
                try
                {
                    var systemServiceInformation = this.serviceInformation.GetServiceInformation();
                    bool isOptimizedProcessor = bool.Parse(systemServiceInformation["IsOptimizedProcessor"]);
                    if (isOptimizedProcessor)
                    {
                        speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_OPTIMIZED_PROCESSOR_ALREADY_OPTIMIZED;
                        saveActivatedIsoFlag = false;
                    }
                    else if (platformInfo.OverclockingIsEnabled == false || platformInfo.TurboIsEnabled == false)
                    {
                        speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_OVERCLOCKING_DISABLED_IN_BIOS;
                        saveActivatedIsoFlag = false;
                    }
                    else if (!this.IsISOCapableSystem(isoType))
                    {
                        speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_INVALID_PROCESSOR;
                    }
                    else
                    {
                        // ISO is supported, there's a valid entry
                        if (ISODefaultControlSettings == null)
                        {
                            // To ensure we get only active values without any iso settings applied.
                            ISODefaultControlSettings = new Dictionary<uint, decimal>();
                            foreach (ProposableTuningControl control in this.AvailableControls)
                            {
                                ISODefaultControlSettings.Add(control.ControlId, control.Active);
                            }
                        }

                        speedOptimizationResult = this.FindAndApplyISOValues(isoType, clientToken);

                        if (speedOptimizationResult == Constants.SPEED_OPTIMIZER_RESULT.ISO_SUCCESS)
                        {
                            saveActivatedIsoFlag = true;
                            saveTypeOfActivatedIso = isoType;
                        }
                        else if (_isISOActivated && !speedOptimizationResult.IndicatesISOFailedCleanly())
                        {
                            // iso FAILED to activate, and did NOT already restore original values back
                            // Try to restoring original ISO values if there was a previous ISO active (that was probably wiped out)
                            Log.LogInformation(string.Format("Restoring original {0} ISO values", _typeOfActivatedIso));
                            Log.LogInformation(FindAndApplyISOValues(_typeOfActivatedIso, clientToken).ToString());
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Log.LogError("SpeedOptimizer: Exception " + ex);
                    speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_ACTIVATION_FAILED;
                }

                // Set this class to selective ISO enabled or disabled/reset
                // so ping knows which ISO was activated
                _isISOActivated = saveActivatedIsoFlag;
                _typeOfActivatedIso = saveTypeOfActivatedIso;
                applicationSettings.IsISOEnabled = _isISOActivated;
                applicationSettings.EnabledISOType = _typeOfActivatedIso;

                Log.LogInformation(string.Format("ISO Activated: {0} {1} {2}", _isISOActivated, _typeOfActivatedIso, speedOptimizationResult));
                return (int)speedOptimizationResult;
            }
        }

        /// <summary>
        /// Method that will help locate a ISO entry and also propose and apply the values. If application of any values fails it will try to reapply a previous activated value.
        /// </summary>
        /// <param name="isoType">the type of iso portal to locate values from</param>
        /// <param name="clientToken">The client token which identifies this particular client</param>
        /// <returns>returns a "success" messages if function was successful.</returns>
        private Constants.SPEED_OPTIMIZER_RESULT FindAndApplyISOValues(IsoType isoType, SdkClientToken clientToken)
        {
            Constants.SPEED_OPTIMIZER_RESULT speedOptimizationResult;
            var proposeList = this.GetSpeedOptimizerValues(isoType);
            if (proposeList != null && proposeList.Count > 0)
            {
                // NEX, change to 17023, if frequencies change to something it can't handle, then set them to the max available
                bool valuesClipped;
                proposeList = this.UpdateControlToValidValues(proposeList, out valuesClipped);
                // Any clipped value cancels the ISO before anything is proposed.
                if (valuesClipped)
                {
                    // if we had to clip, then we need to cancel ISO
                    speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_VOLTAGE_FAIL_CANCEL;
                }
                else
                {
                    IList<TuningProposalResult> outList;
                    bool requiresReboot;
                    var proposeResult = this.ProposeChange(proposeList, clientToken, out outList, out requiresReboot);
                    // NoChangesFromProposal means the values are already in place, so it counts as
                    // success without activating.
                    if (proposeResult.GeneralCode == TuningErrorCode.NoChangesFromProposal)
                    {
                        // We're already in the right state, so don't try to re-apply (also no need to turn on iso both lazy and explicitly)
                        speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_SUCCESS;
                    }
                    else if (!proposeResult)
                    {
                        speedOptimizationResult = GetIsoProposeFailureResult(proposeResult);
                    }
                    else
                    {
                        // Apply ISO(IsRebootRequired will return true for stepped frequency controls)
                        var activateResult = this.ActivateChanges(false, BravaRex.Common.XtuHardwareConstants.XtuTuningDelay, clientToken);
                        // A UVP violation during activation is reported separately from other
                        // activation failures. Both discard the pending proposal.
                        if (activateResult.GeneralCode == TuningErrorCode.UVPViolation)
                        {
                            Log.LogError("Attempting to Change speed optimizer Overclock Settings; activate reported a failure due to UVP.");
                            this.DiscardChanges(clientToken, out outList);
                            speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_UVP_FAIL_CANCEL;
                        }
                        else if (!activateResult)
                        {
                            // This means we proposed something incompatible together, but did not capture with dependency chain.
                            // because it is not critical path, I am leaving this as log error.
                            Log.LogError("Attempting to Change speed optimizer Overclock Settings; activate reported a failure.");
                            this.DiscardChanges(clientToken, out outList);
                            speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_ACTIVATION_FAILED;
                        }
                        else
                        {
                            speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_SUCCESS;
                        }
                    }
                }
            }
            else
            {
                Log.LogInformation("This platform does not support Speed Optimizer Overclocking. Fused List null or empty.");
                speedOptimizationResult = Constants.SPEED_OPTIMIZER_RESULT.ISO_INVALID_PROCESSOR;
            }

            return speedOptimizationResult;
        }

        /// <summary>
        /// Converts XTU TuningResult to IOC SpeedOptimializerResult
        /// </summary>
        /// <param name="proposeResult">The result of the propose</param>
        /// <returns>The IOC SpeedOptimizerResult code</returns>
        private Constants.SPEED_OPTIMIZER_RESULT GetIsoProposeFailureResult(TuningResult proposeResult)
        {
            foreach (KeyValuePair<uint, TuningErrorCode> result in proposeResult.AllCodes)
            {
                // An out-of-range value on a voltage offset control maps to the UVP cancel result.
                // Any other failure maps to activation failed.
                if (result.Value == TuningErrorCode.ValueOutOfRange
                    && ControlIdHelper.VoltageOffsetControls.Contains(result.Key))
                {
                    return Constants.SPEED_OPTIMIZER_RESULT.ISO_UVP_FAIL_CANCEL;
                }
            }

            Log.LogError("Attempting to Change speed optimizer Overclock Settings; Propose reported a failure:");
            Log.LogError(proposeResult.ToString());
            return Constants.SPEED_OPTIMIZER_RESULT.ISO_ACTIVATION_FAILED;
        }

        /// <summary>
        /// Performs a reboot
        /// </summary>
        public void Reboot()
        {
            this.systemMethods.Reboot();
        }

        /// <summary>
        /// Gets a tuning control by id
        /// </summary>
        /// <param name="controlID"> Control Id of the tuning controls</param>
        /// <returns>Returns control value</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            // Reading a control overwrites both its Active and Proposed values, which discards any
            // pending proposal for it.
            var value = this.tuningAggregator.GetTuningControlByID(controlID);
            var tunecontrol = this.tuningControls.FirstOrDefault(v => v.ControlId == controlID);
            if (tunecontrol != null)
            {
                tunecontrol.Active = value;
                tunecontrol.Proposed = value;
            }

            return value;
        }

        /// <summary>
        /// Gets the processor family of the device
        /// </summary>
        /// <returns>Returns the processor family</returns>
        public int GetProcessorFamily()
        {
            return (int)platformInfo.ProcessorFamily;
        }

        /// <summary>
        /// Determines whether a graphics control should be shown on this system
        /// </summary>
        /// <param name="id">The control id</param>
        /// <param name="IsGt4Enable">Whether the system has GT4 graphics</param>
        /// <returns>True if the control is valid on this system, otherwise false</returns>
        public static bool IsValidGrahpicsControl(uint id, bool IsGt4Enable)
        {
            // platformInfo is static and set by the constructor. It is resolved here so the static
            // check also works before any instance exists.
            if (platformInfo == null)
            {
                platformInfo = IoC.Resolve<IPlatformInformation>();
            }

            // On a locked part, and on an unlocked non-GT4 system, listed graphics controls use
            // their table flags. Every other case, including unlisted ids, is valid.
            bool isLockedSystem = !platformInfo.IsUnlockedPart;
            if (isLockedSystem)
            {
                GraphicsControlProperty property = graphicsControls.FirstOrDefault(x => x.ControlId == id);
                if (property != null)
                {
                    return property.VisibleOnLockedSystem;
                }
            }
            else if (!IsGt4Enable)
            {
                GraphicsControlProperty property = graphicsControls.FirstOrDefault(x => x.ControlId == id);
                if (property != null)
                {
                    return property.ShowOnNonGT4System;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether a control is a graphics control
        /// </summary>
        /// <param name="id">The control id</param>
        /// <returns>True if the control is a graphics control, otherwise false</returns>
        public static bool IsGraphicsControl(uint id)
        {
            GraphicsControlProperty property = graphicsControls.FirstOrDefault(x => x.ControlId == id);
            if (property != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
