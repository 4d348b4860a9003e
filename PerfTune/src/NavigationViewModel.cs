/*
 * Builds the application's ordered list of navigation tabs and routes navigation requests to them.
 * Initialize resolves its services from the IoC container, then adds tabs in display order. Some
 * tabs are added only when the processor or platform reports support for them. Each tab carries
 * the navigation modes in which it stays enabled, and SetNavigationMode pushes the current mode to
 * every tab and to the compact-view item, raising OnNavigationModeChanged only on a real change.
 * Initialize must run first, since NavigationItems stays null until then; help, forum and settings
 * windows are opened on request.
 */
using BravaRex.Common;
using BravaRex.Core.Client;
using BravaRex.Common.Interfaces;
using PerfTune.Interfaces;
using PerfTune.ViewModels;
using PerfTune.Views;
using PerfTune.Managers;
using PerfTuneCommon;
using PerfTuneCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Intel.Overclocking.SDK.Tuning;
using Intel.Overclocking.SDK.ServiceInfo;

namespace PerfTune
{
    public class NavigationViewModel : INavigationViewModel
    {
        /// <summary>
        /// Tabs in the order Initialize added them; null until Initialize runs, which is why
        /// SetNavigationMode checks it before refreshing.
        /// </summary>
        public ObservableCollection<NavigationItemViewModel> NavigationItems { get; private set; }
        /// <summary>
        /// Kept outside NavigationItems, so SetNavigationMode updates it separately; it is enabled
        /// only in the All and SpeedOptimizerOn modes.
        /// </summary>
        public NavigationItemViewModel CompactGuiNavigationItem { get; private set; }
        /// <summary>
        /// Visible when platform detection reports IsHWBOTSupported, Hidden otherwise; Initialize
        /// also uses it to decide whether the Benchmarking tab is added.
        /// </summary>
        public Visibility CommunityVisibility { get; set; }
        private IRegistryAbstraction regAbstraction;
        private IProfileManager profileManager;
        private XtuCoreClient.IUiPlatformDetect platformDetection;
        private ICategoryModel categoryModel;
        private IClientLibrary clientLibrary;
        private IServiceInfoLibrary serviceConnection;
        private IAiOptimizerLibrary aiAssist;
        private IPerfTuneModel perfTuneModel;
        public event Action OnNavigationModeChanged;

        /// <summary>
        /// Starts as All, so the SetNavigationMode call at the end of Initialize refreshes every
        /// tab without raising OnNavigationModeChanged.
        /// </summary>
        private NavigationMode navigationMode = NavigationMode.All;
        private bool isSpeedOptimizerAvailable = false;
        private bool isAIOCAvailable = false;

        /// <summary>
        /// Also the DisplayName of the pairing tab, so NavigateToItem can reach that tab by passing
        /// this text as defaultDestination.
        /// </summary>
        public const string profilePairingTabDisplayName = "Profile Pairing";

        public NavigationMode CurrentMode { get { return navigationMode; } }

        public void Initialize()
        {
            // The processor queries for core count and VF curve support further down go through
            // this service-info object.
            serviceConnection = IoC.Resolve<IClientLibrary>().ServiceInfo;
            aiAssist = IoC.Resolve<IAiOptimizerLibrary>();
            profileManager = IoC.Resolve<IProfileManager>();
            Contract.Assert(profileManager != null, "profileManager must not be null");

            regAbstraction = IoC.Resolve<IRegistryAbstraction>();
            Contract.Assert(regAbstraction != null, "regAbstraction must not be null");

            this.platformDetection = IoC.Resolve<XtuCoreClient.IUiPlatformDetect>();
            Contract.Assert(this.platformDetection != null, "platformDetection must not be null");

            perfTuneModel = IoC.Resolve<IPerfTuneModel>();
            Contract.Assert(perfTuneModel != null, "perfTuneModel must not be null");

            clientLibrary = IoC.Resolve<IClientLibrary>();
            Contract.Assert(clientLibrary != null, "clientLibrary must not be null");

            // Created before NavigationItems, so both objects exist by the time SetNavigationMode
            // refreshes them.
            CompactGuiNavigationItem = new NavigationItemViewModel(CurrentView.CompactView, String.Empty,
                  new List<NavigationMode> { NavigationMode.All, NavigationMode.SpeedOptimizerOn });

            NavigationItems = new ObservableCollection<NavigationItemViewModel>();

            // System Information comes first and stays enabled in every listed mode, including
            // CompactGui.
            NavigationItems.Add(new NavigationItemViewModel(CurrentView.SystemInfo, String.Empty, new List<NavigationMode>
                {
                    NavigationMode.All,
                    NavigationMode.AcDcActive,
                    NavigationMode.AcSetup,
                    NavigationMode.DcSetup,
                    NavigationMode.StressTesting,
                    NavigationMode.MidnightCanyon,
                    NavigationMode.SpeedOptimizer,
                    NavigationMode.SpeedOptimizerOn,
                    NavigationMode.VFCurveScan,
                    NavigationMode.Benchmarking,
                    NavigationMode.Novice_Benchmarking,
                    NavigationMode.CompactGui
                }) { DisplayName = "System Information" });

            categoryModel = IoC.Resolve<ICategoryModel>();

            var categories = categoryModel.GetFilteredCategories(true);
            var allTabControls = perfTuneModel;
            // True when the processor reports 128 cores or fewer; together with community
            // visibility it decides whether the Benchmarking tab is added.
            var isActiveCoresFour = serviceConnection.Processor.Cores.Count() <= 128;
            var isTurboEnabled = false;
            string family = default(ProcessorFamily).ToString();
            var manual = IoC.Resolve<IManualTuningManager>();
            if (clientLibrary != null)
            {
                isTurboEnabled = clientLibrary.ServiceInfo.Processor.IsTurboEnabled();
                family = clientLibrary.ServiceInfo.Processor.ProcessorFamily();
            }

            if (allTabControls != null)
            {
                var allControls = allTabControls.GetAllControls();
            }

            // Both capability flags are settled before any optional tab is added, so AI Assist and
            // then Speed Optimizer follow System Information in that order when supported.
            if (aiAssist != null && aiAssist.IsIntelAIOptimizerSupported())
            {
                isAIOCAvailable = true;
            }

            if (clientLibrary != null && clientLibrary.ServiceInfo.Processor.IsIntelSpeedOptimizerSupported())
            {
                isSpeedOptimizerAvailable = true;
            }

            if (isAIOCAvailable)
            {
                NavigationItems.Add(new NavigationItemViewModel(CurrentView.AIOC, String.Empty, new List<NavigationMode>
                    {
                        NavigationMode.All,
                        NavigationMode.AIOC
                    }) { DisplayName = "AI Assist", AutomationId = "Navigation:AIOverclock" });
            }

            if (isSpeedOptimizerAvailable)
            {
                NavigationItems.Add(new NavigationItemViewModel(CurrentView.SpeedOptimizer, String.Empty, new List<NavigationMode>
                    {
                        NavigationMode.All,
                        NavigationMode.SpeedOptimizer,
                        NavigationMode.SpeedOptimizerOn,
                        NavigationMode.Novice_Benchmarking,
                    }) { DisplayName = "Speed Optimizer", AutomationId = "Navigation:SpeedOptimizer" });
            }

            // Advanced Tuning is always added but is enabled only in All mode, so switching to any
            // other mode disables it.
            NavigationItems.Add(new NavigationItemViewModel(CurrentView.ManualTuning, String.Empty, new List<NavigationMode>
                {
                    NavigationMode.All
                }) { DisplayName = "Advanced Tuning" });

            // VF Curve needs all three conditions: the processor supports VF curves, more than one
            // manual-tuning control has primary category VFPointVoltageOffset with sub-category
            // Ratio, and under-volt protection is off. For example, exactly one such control keeps
            // the tab out even on a supporting processor.
            if (serviceConnection.Processor.IsVFCurveSupported() && manual.GetAllControls().Where((PerfTuneCommon.DataClasses.TuningControl p) => p.PrimaryCategory == "VFPointVoltageOffset" && p.SubCategory1 == "Ratio").Count() > 1 && !Intel.Overclocking.SDK.ServiceInfo.ServiceInfoLibrary.Instance.Processor.IsUnderVoltProtectionEnabled())
            {
                NavigationItems.Add(new NavigationItemViewModel(CurrentView.VFCurve, String.Empty, new List<NavigationMode>
                    {
                        NavigationMode.All,
                        NavigationMode.VFCurveScan,
                    }) { DisplayName = "VF Curve", AutomationId = "Navigation:VFCurve" });
            }

            // Stress Test is always added and stays enabled in the StressTesting, SpeedOptimizerOn
            // and MidnightCanyon modes as well as in All.
            NavigationItems.Add(new NavigationItemViewModel(CurrentView.StressTesting, String.Empty, new List<NavigationMode>
                {
                    NavigationMode.All,
                    NavigationMode.StressTesting,
                    NavigationMode.SpeedOptimizerOn,
                    NavigationMode.MidnightCanyon,
                }) { DisplayName = "Stress Test" });

            CommunityVisibility = this.platformDetection.IsHWBOTSupported ? Visibility.Visible : Visibility.Hidden;

            // A Hidden community visibility or a core count above 128 leaves Benchmarking out, so
            // Profiles follows Stress Test directly.
            if (CommunityVisibility == Visibility.Visible && isActiveCoresFour)
            {
                NavigationItems.Add(new NavigationItemViewModel(CurrentView.Benchmarking, String.Empty, new List<NavigationMode>
                    {
                        NavigationMode.All,
                        NavigationMode.StressTesting,
                        NavigationMode.SpeedOptimizerOn,
                        NavigationMode.Benchmarking,
                    }) { DisplayName = "Benchmarking" });
            }

            NavigationItems.Add(new NavigationItemViewModel(CurrentView.Profiles, String.Empty, new List<NavigationMode>
                {
                    NavigationMode.All,
                    NavigationMode.StressTesting,
                }) { DisplayName = "Profiles" });

            // When added, the pairing tab is the last entry, after Profiles.
            if (this.platformDetection.IsMidnightCanyonSupported == true)
            {
                NavigationItems.Add(new NavigationItemViewModel(CurrentView.MidnightCanyon, String.Empty, new List<NavigationMode>
                    {
                        NavigationMode.All,
                        NavigationMode.MidnightCanyon,
                    }) { DisplayName = profilePairingTabDisplayName, IsBeta = false });
            }

            // Applies the mode to the newly built tabs; since the mode has not changed here, only
            // the enabled states are refreshed.
            SetNavigationMode(navigationMode);
        }

        /// <summary>
        /// Looks for the tab whose SubNavigationId equals itemId and, failing that, for the tab
        /// whose DisplayName equals defaultDestination. If defaultDestination is null or matches
        /// nothing, an error naming itemId is logged and no navigation happens.
        /// </summary>
        public void NavigateToItem(string itemId, string defaultDestination)
        {
            Contract.Assert(NavigationItems != null, "Navigation Items null in NavigateToItem");

            // FirstOrDefault means the first matching tab in list order wins if several share an
            // id.
            var navItem = NavigationItems.FirstOrDefault(p => p.SubNavigationId == itemId);

            if (navItem != null)
            {
                navItem.Navigate();
            }
            else if (defaultDestination != null)
            {
                var defaultNavItem = NavigationItems.FirstOrDefault(p => p.DisplayName == defaultDestination);

                if (defaultNavItem != null)
                {
                    defaultNavItem.Navigate();
                }
                else
                {
                    PerfTuneCommon.Logging.LogError("Invalid Navigation item id passed to NavigateToItem: " + itemId);
                }
            }
            else
            {

                PerfTuneCommon.Logging.LogError("Invalid Navigation item id passed to NavigateToItem: " + itemId);
            }
        }

        /// <summary>
        /// Same lookup as the overload above but with no fallback, so an unknown itemId is only
        /// logged.
        /// </summary>
        public void NavigateToItem(string itemId)
        {
            Contract.Assert(NavigationItems != null, "Navigation Items null in NavigateToItem");

            var navItem = NavigationItems.FirstOrDefault(p => p.SubNavigationId == itemId);

            if (navItem != null)
            {
                navItem.Navigate();
            }
            else
            {
                PerfTuneCommon.Logging.LogError("Invalid Navigation item id passed to NavigateToItem: " + itemId);
            }

        }

        /// <summary>
        /// Stores the mode and raises OnNavigationModeChanged only when it differs from the current
        /// one, but always re-evaluates every tab's enabled state. Before Initialize,
        /// NavigationItems is null, so only the stored mode and the event take effect.
        /// </summary>
        public void SetNavigationMode(NavigationMode mode)
        {
            if (mode != navigationMode)
            {
                navigationMode = mode;
                // Checked for null because invoking an event that has no subscribers would throw a
                // NullReferenceException.
                if (OnNavigationModeChanged != null)
                    OnNavigationModeChanged();
            }

            if (this.NavigationItems != null)
            {
                this.NavigationItems.ForEach(p => p.UpdateEnabled(mode));
                this.CompactGuiNavigationItem.UpdateEnabled(mode);
            }
        }

        public void ShowHelp()
        {
            // Resolved on each call rather than kept in a field; opens the PrimaryHelp topic.
            var help = IoC.Resolve<IHelpManager>();
            help.ShowHelp("PrimaryHelp");
        }

        public void ShowBugReporting()
        {
            // Opens the forum web page through the process launch library's de-elevated launch.
            BravaRex.Common.Interfaces.IProcessLaunchLibrary launchLibrary = IoC.Resolve<IProcessLaunchLibrary>();
            launchLibrary.LaunchDeelevatedProcess("https://forums.vendor.example/s/topic/processors");
        }

        /// <summary>
        /// Creates a new settings window on each call, wires it to the given dispatcher, makes the
        /// main window its owner and shows it modally, so the call returns only after the dialog
        /// closes.
        /// </summary>
        public void ShowXtuSettings(System.Windows.Threading.Dispatcher dispatcher)
        {
            var settings = new SettingsView();
            settings.Initialize(new WpfDispatcher(dispatcher));
            settings.Owner = Application.Current.MainWindow; // If this is enabled from SM, the communication thread will throw an invalid cross-thread exception
            settings.ShowDialog();
        }
    }
}
