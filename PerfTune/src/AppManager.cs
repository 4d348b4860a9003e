/*
 * Runs the WPF application's whole lifetime: gatekeeping checks, splash and theme loading,
 * connecting to the tuning service, filling the IoC container, and an orderly shutdown. OnStartup
 * runs in a fixed order: registry registration, symlink, launch-folder and admin checks, the job
 * object, the single-instance test, theme choice and splash, theme load, then ConnectToService.
 * ConnectToService calls SetupIoc and queues creation of the main window. Every fatal path ends in
 * ShowErrorDialogThenExit, which closes the splash and calls End. Static flags tie the steps
 * together: SuccessfulStartup gates settings saving and profile import, and
 * ApplicationManager.Running lets DoShutdownTasks do its work at most once. initializationLock
 * makes re-launch arguments wait until startup has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.Security.Principal;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using BravaRex.Common;
using BravaRex.Common.Interfaces;
using BravaRex.Common.ProcessWatcher;
using BravaRex.Core.Client;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.SoftwareTrustVerification;
using Intel.Overclocking.SDK.Tuning;
using PerfTune.Managers;
using PerfTune.Models;
using PerfTune.Models.SoftwareUpdate;
using PerfTune.ViewModels;
using PerfTune.Views;
using PerfTune.Views.Modals;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using Xtu3PerfTuneModel = Xtu3ServiceLayer.Xtu3PerfTuneModel;
using Xtu3TuneServiceLayer;
using PerfTune.Interfaces;

namespace PerfTune
{
    /// <summary>
    /// Main class for WPF management
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Can't avoid it")]
    public class AppManager : System.Windows.Application
    {
        /// <summary>
        /// The interface level the client claims whenever the registry override is zero.
        /// CheckGuiAndServiceVersionCompatibility ends the app on any difference from the service's
        /// level, so changing this value changes which service builds are accepted.
        /// </summary>
        private const uint defaultClientInterfaceLevel = 3;
        [SuppressMessage("Microsoft.Security", "CA2111:PointersShouldNotBeVisible", Justification = "Need IntPtr to capture session ID")]
        private static IntPtr sessionId;
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.SplashScreen", Justification = "Valid for 3.5 SP1")]
        private static SplashScreen splashScreen;
        /// <summary>
        /// Created in SetXtuJobPriority during OnStartup and closed in DoShutdownTasks. Running is
        /// only set true after SetXtuJobPriority, so whenever DoShutdownTasks does its work this
        /// field has a value.
        /// </summary>
        private static JobManager jobManager;
        /// <summary>
        /// Shared service-info singleton. SetupIoc initializes it and registers its Processor;
        /// CheckGuiAndServiceVersionCompatibility reads the service version and interface level
        /// from it.
        /// </summary>
        private static Intel.Overclocking.SDK.ServiceInfo.IServiceInfoLibrary serviceInfoLibrary = ServiceInfoLibrary.Instance;
        /// <summary>
        /// Three-state cache for IsFreshSession: null until the first call, then the fixed answer
        /// for the rest of the process.
        /// </summary>
        private static bool? isFreshSession = new bool?();
        /// <summary>
        /// Created in OnStartup from the command-line arguments. Its ArgumentsReceived event passes
        /// on arguments from later launches.
        /// </summary>
        private SingleInstanceManager singleInstance;
        /// <summary>
        /// OnStartup holds this lock across theme loading, service connection and IoC setup.
        /// ArgumentsReceived takes it too, so re-launch arguments arriving from another thread wait
        /// until startup has finished or failed.
        /// </summary>
        private object initializationLock = new object();
        /// <summary>
        /// Returned by AvailableThemes as the live list, not a copy. Nothing in this class adds
        /// entries, so it stays empty unless callers fill it.
        /// </summary>
        private List<ResourceDictionary> themeList = new List<ResourceDictionary>();

        /// <summary>
        /// The only folder the executable may run from. IsXtuRunningFromValidLocation compares
        /// against it with plain string inequality, so case and a trailing separator both count.
        /// For a 32-bit process on 64-bit Windows, SpecialFolder.ProgramFiles resolves to the x86
        /// Program Files folder.
        /// </summary>
        private static readonly string clientLaunchDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Intel\\Intel(R) Extreme Tuning Utility\\Client");
        /// <summary>
        /// Shown by ShowErrorDialogThenExit when ConnectToService returns false or SetupIoc throws,
        /// in both cases just before the app ends.
        /// </summary>
        private static readonly string connectionFailureMessage = "Failed to connect to service.\nThe service may still be initializing. Try again in the next minute.\nIf this does not resolve the issue, try rebooting the system.";

        /// <summary>
        /// Closed the splash
        /// </summary>
        public static event System.Action OnSplashClosed;
        /// <summary>
        /// Shutdown event
        /// </summary>
        public static event System.Action OnShutdown;
        /// <summary>
        /// Executed on app exit
        /// </summary>
        public static event System.Action OnAppExit;
        /// <summary>
        /// Executes on app re-launch
        /// </summary>
        public static event System.Action OnReLaunching;
        /// <summary>
        /// Event for when the connection with the service has been lost
        /// </summary>
        public static event System.Action OnConnectionLost;

        /// <summary>
        /// Indicates whether the application managed to launch sucessfully
        /// </summary>
        public static bool SuccessfulStartup { get; set; }

        /// <summary>
        /// Indicates whether the splash screen is currently open or not
        /// </summary>
        public static bool SplashOpen { get; private set; }

        /// <summary>
        /// Simulation file to be used with the simulated platform, null for live mode
        /// </summary>
        public static string SimulationFile { get; set; }

        /// <summary>
        /// The version number of the service communicating with the WPF layer
        /// </summary>
        public static string ServiceVersion { get; set; }

        /// <summary>
        /// The current session Id of the UI
        /// </summary>
        public static IntPtr SessionId
        {
            get
            {
                return sessionId;
            }

            set
            {
                sessionId = value;
            }
        }

        /// <summary>
        /// True to use the Simulator, false to use the live service
        /// </summary>
        public static bool DirectConnect { get; set; }

        /// <summary>
        /// Gets the list of available UI themes/skins
        /// </summary>
        public List<ResourceDictionary> AvailableThemes
        {
            get
            {
                // Gives back the field itself, so a caller that adds or removes themes changes
                // what every later caller sees.
                return this.themeList;
            }
        }

        /// <summary>
        /// Displays the splash screen for 5 seconds or until application closes
        /// </summary>
        /// <param name="activeTheme">The active theme selected by the user</param>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFrom", Justification = "Have backup option if method fails")]
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.SplashScreen", Justification = "Valid")]
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Valid link demand exposure")]
        [SuppressMessage("UIMicrosoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Valid")]
        public static void DisplaySplash(string activeTheme)
        {
            PerfTuneCommon.Logging.LogImportant("About to display splash screen");

            try
            {
                // The path is the directory of this assembly joined to the DLL name with a forward
                // slash. Windows accepts the mixed separators, so the check and the load below
                // find a DLL sitting next to the executable.
                string splashLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/SplashDisplay.dll";

                if (File.Exists(splashLocation))
                {
                    Assembly splashAssembly = Assembly.LoadFrom(splashLocation);

                    // The theme string is compared with the enum's name. Only an exact
                    // INTEL_THEME_DARK match picks the dark image; OEM, light, empty or null all
                    // get the default image.
                    if (UI_THEME.INTEL_THEME_DARK.ToString().Equals(activeTheme))
                    {
                        // This SplashScreen constructor reads the named image resource from the
                        // loaded splash assembly, not from the application itself.
                        PerfTune.AppManager.splashScreen = new SplashScreen(splashAssembly, "splash-dark.png");
                    }
                    else
                    {
                        PerfTune.AppManager.splashScreen = new SplashScreen(splashAssembly, "splash.png");
                    }
                }
                else
                {
                    // Named as the build names them: the relative path, without a leading slash.
                    const string backupSplashLoc = @"Graphics/IntelBlue/intel-splash.jpg";

                    // Without the splash DLL, the single-string constructor looks the image up as
                    // a resource of the entry assembly. Dark theme again gets its own image and
                    // every other value gets the backup path.
                    if (UI_THEME.INTEL_THEME_DARK.ToString().Equals(activeTheme))
                    {
                        PerfTune.AppManager.splashScreen = new SplashScreen(@"Graphics/intel-splash.jpg");
                    }
                    else
                    {
                        PerfTune.AppManager.splashScreen = new SplashScreen(backupSplashLoc);
                    }
                }

                // The flag is set before Show. Show(false) disables auto-close, so the splash
                // stays up until CloseSplash closes it explicitly.
                PerfTune.AppManager.SplashOpen = true;
                PerfTune.AppManager.splashScreen.Show(false);
            }
            catch (Exception e)
            {
                // Any failure, such as a missing resource or an unloadable assembly, is logged and
                // swallowed; startup then goes on without a splash.
                PerfTuneCommon.Logging.LogError(e + "Exception occurred displaying splash");
            }
        }

        /// <summary>
        /// Closes the splash
        /// </summary>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Valid")]
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.SplashScreen", Justification = "Valid")]
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Valid")]
        public static void CloseSplash()
        {
            // The field is never reset to null after closing. Every later call while it is set
            // therefore closes again, clears SplashOpen and raises OnSplashClosed again.
            if (PerfTune.AppManager.splashScreen != null)
            {
                try
                {
                    PerfTuneCommon.Logging.LogImportant("About to close splash");
                    // invoke at normal priority so that splash doesn't flicker on startup
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(() => PerfTune.AppManager.splashScreen.Close(new TimeSpan(0))));
                    // Invoke is synchronous, so the close has already run on the UI thread at this
                    // point. A zero TimeSpan makes the splash vanish with no fade-out. When called
                    // from the UI thread, the delegate runs in place.
                    PerfTuneCommon.Logging.LogImportant("Splash closed");
                    PerfTune.AppManager.SplashOpen = false;

                    // Handlers run on the thread that called CloseSplash, which may not be the UI
                    // thread, unlike the close itself.
                    if (OnSplashClosed != null)
                    {
                        OnSplashClosed();
                    }
                }
                catch (Exception e)
                {
                    PerfTuneCommon.Logging.LogError(e + "Exception occurred closing splash");
                }
            }
        }

        /// <summary>
        ///  Register the ioc dependencies...
        /// </summary>
        public static void SetupStartupIoC()
        {
            // OnStartup calls this first, before the location and admin checks. GetInterfaceLevel
            // later resolves this registration to read the interface-level override.
            IoC.RegisterSingleton(typeof(IRegistryAbstraction), typeof(RegistryAbstraction));
        }

        /// <summary>
        /// Register the ioc dependencies...
        /// </summary>
        /// <returns>True if async handshake was successfull</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "not avoidable")]
        public static bool SetupIoc()
        {
            Logging.LogImportant("Starting IOC Setup");
            // Cleared on entry and set true only after the last registration succeeds. Any throw
            // in between leaves it false, and SaveSettings and ArgumentsReceived then skip their
            // container-dependent work.
            PerfTune.AppManager.SuccessfulStartup = false;
            try
            {
                // initialize the service info so that the default values get properly initialized
                serviceInfoLibrary.Initialize();

                // generate all the singletons for dependency injection...
                ShutdownManager shutdownManager = new ShutdownManager();
                // Registered as this exact object so the local reference stays usable.
                // RegisterForShutdown on it further down reaches the same instance that
                // SaveSettings later resolves and calls PerformShutdown on.
                IoC.RegisterInstance(typeof(Managers.IShutdownManager), shutdownManager);

                // RegisterSingleton takes an interface and implementation type pair.
                // RegisterInstance takes a ready-built object. The managers built by hand below
                // are the ones that need a local reference or an Initialize call first.
                IoC.RegisterSingleton(typeof(IOperationNotifier), typeof(OperationNotifier));
                IoC.RegisterSingleton(typeof(IErrorReporter), typeof(PerfTune.ErrorReporter));
                IoC.RegisterSingleton(typeof(IProcessLaunchLibrary), typeof(ProcessLaunchLibrary));
                IoC.RegisterSingleton(typeof(IPowerWatcher), typeof(PowerWatcher));
                IoC.RegisterSingleton(typeof(Managers.IControlSettings), typeof(ControlSettings));
                IoC.RegisterSingleton(typeof(BravaRex.Common.ISavedSettings), typeof(SavedDbSettings));
                // IsFreshSession and TelemetryInitialize both resolve this instance to read and
                // store their persisted keys.
                StateManager stateManager = new StateManager();
                IoC.RegisterInstance(typeof(Managers.IStateManager), stateManager);
                IoC.RegisterSingleton(typeof(ITelemetryManager), typeof(TelemetryManager));
                IoC.RegisterSingleton(typeof(IDapConfigurationManager), typeof(DapConfigurationManager));
                IoC.RegisterSingleton(typeof(IPrimaryDisplayViewModel), typeof(PrimaryDisplayViewModel));

                DapSettingsManager dapSettings = new DapSettingsManager();
                IoC.RegisterInstance(typeof(IDapSettings), dapSettings);

                MonitorSettings monitorSettings = new MonitorSettings();
                IoC.RegisterInstance(typeof(IMonitorSettings), monitorSettings);
                // Must be registered before the ManualViewController construction further down,
                // which resolves IInputManager directly. TelemetryInitialize resolves it as well.
                IoC.RegisterSingleton(typeof(Managers.IInputManager), typeof(InputManager));

                IoC.RegisterSingleton(typeof(INavigationViewModel), typeof(NavigationViewModel));
                IoC.RegisterSingleton(typeof(GutterViewModel), typeof(GutterViewModel));

                IoC.RegisterSingleton(typeof(ITelemetryMessageViewModel), typeof(TelemetryMessageViewModel));
                IoC.RegisterSingleton(typeof(ITelemetryMessageBox), typeof(TelemetryMessageBox));

                TrendSettings trendSettings = new TrendSettings();
                IoC.RegisterInstance(typeof(Managers.Interfaces.ITrendSettings), trendSettings);

                IoC.RegisterSingleton(typeof(ISaveInput), typeof(SaveProfileWrapper));
                IoC.RegisterSingleton(typeof(IMessageBox), typeof(XtuMessageBoxWrapper));
                IoC.RegisterSingleton(typeof(IUpdateModel), typeof(UpdateModel));
                IoC.RegisterSingleton(typeof(IFilePicker), typeof(FilePicker));

                // Color Manager
                IoC.RegisterSingleton(typeof(Managers.IColorManager), typeof(PerfTune.Managers.ColorManager));
                IoC.RegisterSingleton(typeof(ICoolingManager), typeof(CoolingManager));

                // help manager
                IoC.RegisterSingleton(typeof(PerfTune.Managers.IHelpManager), typeof(PerfTune.HelpManager));

                // link manager
                IoC.RegisterSingleton(typeof(PerfTune.Managers.ILinkManager), typeof(PerfTune.LinkManager));
      
                //Manager classes need to be available so VMs don't try to create their own instances..
                IoC.RegisterSingleton(typeof(Managers.INoviceTuningManager), typeof(NoviceTuningManager));
                IoC.RegisterSingleton(typeof(Managers.IVFCurveManager), typeof(VFCurveManager));
                IoC.RegisterSingleton(typeof(Managers.IRestorePointManager), typeof(RestorePointManager));

                // Assigned only once the profile library is registered and InitializeControls has
                // run. Until then no IProfilesModel is registered.
                IProfilesModel profileModel = null;

                Logging.LogImportant("Setting up Simulation IOC items");
                // The model gets the same DirectConnect flag ConnectToService used, so simulator
                // versus live choice carries through. Its InitializeControls call is held back
                // until the profile library and platform detection are registered.
                Xtu3PerfTuneModel perfTuneModel = new Xtu3PerfTuneModel(PerfTune.AppManager.DirectConnect);
                IoC.RegisterInstance(typeof(IPerfTuneModel), perfTuneModel);

                IoC.RegisterSingleton(typeof(ISystemInfoModel), typeof(Xtu3ServiceLayer.Xtu3SystemInfoModel));

                IoC.RegisterInstance(typeof(IStressTestModel), new Xtu3ServiceLayer.Xtu3StressTestModel());
                // Monitoring is built with DirectConnect too. The stress-test model is registered
                // as an instance so DoShutdownTasks can resolve and close it.
                IoC.RegisterInstance(typeof(IMonitoringModel), new Xtu3ServiceLayer.Xtu3MonitoringModel(PerfTune.AppManager.DirectConnect));

                IoC.RegisterSingleton(typeof(Managers.ISystemInfoManager), typeof(Managers.SystemInfoManager));

                // create the library and register it 
                Logging.LogImportant("Initializing profiles");
                // Any exception from Resolve, such as no registration yet, makes a new
                // ClientLibrary. It is initialized with false and an empty string, then
                // registered, so a later call resolves that same library instead of building
                // another.
                IClientLibrary library;

                try
                {
                    library = IoC.Resolve<IClientLibrary>();
                }
                catch (Exception)
                {
                    library = new ClientLibrary();
                    library.Initialize(false, string.Empty);
                    IoC.RegisterInstance(typeof(IClientLibrary), library);
                }

                // we need to register the processor info with the new supporting platform info sdk
                IoC.RegisterInstance(typeof(IProcessorInfo), serviceInfoLibrary.Processor);

                // The profile library's start, and the default profile that InitializeControls
                // reads, ask the platform detect.
                IoC.RegisterSingleton(typeof(XtuCoreClient.IUiPlatformDetect), typeof(XtuCoreClient.UiPlatformDetect));
                // The profile library comes from the client library resolved or built just above,
                // so both names in the container share one object.
                IoC.RegisterInstance(typeof(Intel.Overclocking.SDK.Profile.IProfileLibrary), library.ProfileLibrary);
                perfTuneModel.InitializeControls();

                // The optimizer library is its own static singleton; only the existing instance is
                // registered, none is created here.
                IoC.RegisterInstance(typeof(IAiOptimizerLibrary), AiOptimizerLibrary.Instance);

                profileModel = new Xtu3ServiceLayer.Xtu3ProfilesModel();
                // Initialize runs before registration. If it throws, IProfilesModel is never
                // registered and control goes straight to the outer catch.
                profileModel.Initialize();

                IoC.RegisterInstance(typeof(IProfilesModel), profileModel);

                // now monitoring stuff...
                MonitoringManager dataManager = new MonitoringManager();
                // Tying the monitoring manager to the shutdown manager lets PerformShutdown in
                // SaveSettings reach it on exit without SaveSettings knowing about monitoring.
                shutdownManager.RegisterForShutdown(dataManager);

                IoC.RegisterInstance(typeof(PerfTune.Interfaces.IMonitoringManager), dataManager);
                IoC.RegisterInstance(typeof(Managers.ITrendManager), new Managers.TrendManager());

                // Stress Test Manager
                IoC.RegisterInstance(typeof(Managers.IStressTestManager), new Managers.StressTestManager());

                // Import Conflict Manager Interface
                IoC.RegisterInstance(typeof(Managers.IImportResolutionManager), new Managers.ImportResolutionManager());

                // Restart Manager handles reboot prompt if profile settings require a reboot
                RestartManager restartManager = new RestartManager();
                // SaveSettings resolves this same instance at exit to run
                // CleanupRebootIfNecessary.
                IoC.RegisterInstance(typeof(IRestartManager), restartManager);

                // the manual tuning manager is used and registered once here since the UI has to re-gen the VMs..
                ManualTuningManager manualTuningManager = new ManualTuningManager();
                // Initialized before registration. The same object is passed straight to the
                // ManualViewController below rather than resolved again.
                manualTuningManager.Initialize();

                IoC.RegisterInstance(typeof(IManualTuningManager), manualTuningManager);

                IoC.RegisterInstance(typeof(IProfileManager), new ProfileManager());

                Log.LogImportant("Initialized Profile Manager");
    
                IoC.RegisterInstance(typeof(ICategoryModel), new CategoryModel());
                
                Log.LogImportant("Initialized Category Model");
                
                // The controller is built eagerly, with three values: the resolved input manager,
                // the local manual tuning manager, and the processor family from platform
                // detection run through ConvertProcessorFamilyAcrossNamespaces. Platform detection
                // must already be registered above.
                IoC.RegisterInstance(typeof(IManualViewController), new Controllers.ManualViewController(
                        IoC.Resolve<Managers.IInputManager>(),
                        manualTuningManager,
                        ConvertProcessorFamilyAcrossNamespaces(IoC.Resolve<XtuCoreClient.IUiPlatformDetect>().ProcessorFamily)
                    )
                );

                // The log lines between registrations mark progress, so after a failure the log
                // shows the last step that completed before the outer catch.
                Log.LogImportant("Initialized Manual View Controller");
                
                IoC.RegisterSingleton(typeof(ViewModels.INoviceTuningViewModel), typeof(ViewModels.NoviceTuningViewModel));

                Log.LogImportant("Registered Novice Tuning/ISO");
                
                IoC.RegisterSingleton(typeof(Managers.Interfaces.IMidnightCanyonManager), typeof(MidnightCanyonManager));

                Log.LogImportant("Registered Midnight Canyon");
                
                IoC.RegisterSingleton(typeof(ViewModels.IBenchmarking), typeof(PerfTune.ViewModels.BenchmarkingViewModel));
                
                Log.LogImportant("Registered Benchmarking");
                
                // Built now as an instance, unlike the neighbouring view models registered as
                // singleton types.
                IoC.RegisterInstance(typeof(ViewModels.IMonitorsViewModel), new PerfTune.ViewModels.MonitorsViewModel());
                
                Log.LogImportant("Registered Monitors");
                
                IoC.RegisterSingleton(typeof(Views.ISpeedOptimizerBenchmarking), typeof(PerfTune.Views.SpeedOptimizerView));

                Log.LogImportant("Registered Speed Optimizer View");
                
                IoC.RegisterSingleton(typeof(Views.IVFCurve), typeof(PerfTune.Views.VFCurveView));

                Log.LogImportant("Registered VF Curve View");
                
                IoC.RegisterSingleton(typeof(ViewModels.IStressTest), typeof(PerfTune.ViewModels.StressTestViewModel));

                Log.LogImportant("Registered Stress Test");
                
                IoC.RegisterInstance(typeof(ViewModels.IProfiles), new PerfTune.ViewModels.ProfilesViewModel());

                Log.LogImportant("Initialized Profiles View Model");
                
                IoC.RegisterSingleton(typeof(ViewModels.ISoftwareUpdateViewModel), typeof(ViewModels.SoftwareUpdateViewModel));

                Log.LogImportant("Initialized Software Update View Model");

                // The update check runs once at start, on its own thread, unless updates are turned off in settings.
                IUpdateModel updateModel = IoC.Resolve<IUpdateModel>();
                if (!updateModel.UpdateDisable)
                {
                    // Only starts the check; SetupIoc does not wait for it and returns while the
                    // check may still be running.
                    updateModel.BeginPerformCheck();
                }
                
                // Reached only if every registration above succeeded; this is the only place that
                // sets the flag true.
                PerfTune.AppManager.SuccessfulStartup = true;
            }
            catch (Exception e)
            {
                // A failure anywhere in setup lands here. The connection failure dialog is shown,
                // the splash closed and End called, all inside ShowErrorDialogThenExit, before
                // false is returned.
                PerfTuneCommon.Logging.LogError(string.Format("Exception seting up dependency injection\n{0}", e));

                ShowErrorDialogThenExit(AppManager.connectionFailureMessage, "Unable to start");
                // Returning false stops ConnectToService from queuing the main window, since End
                // has already asked the dispatcher to shut down.
                return false;
            }

            // Only reachable after the flag was set true above, so the normal path always returns
            // true.
            return SuccessfulStartup;
        }
        
        /// <summary>
        /// Displays error message when communication with the PerftuneService has been broken and shuts down the application
        /// </summary>
        public static void LostConnection()
        {
            // Marshals everything onto the UI thread with a synchronous Invoke, so service-layer
            // threads can call this. The calling thread blocks until the dialog is dismissed.
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(() =>
            {
                if (OnConnectionLost != null)
                {
                    // Subscribers hear about the lost connection before the dialog appears.
                    OnConnectionLost();
                }

                StartupErrorWindow window = new StartupErrorWindow();
                window.SetErrorTitle("Service Notification");
                window.SetErrorMessage("The connection with the service was lost. All settings have been saved, please close and restart the application to continue.");
                // Owned by the main window so the dialog stays in front of it. Unlike
                // ShowErrorDialogThenExit, it therefore needs MainWindow to exist.
                window.Owner = System.Windows.Application.Current.MainWindow;
                window.ShowDialog();

                // Only when the dialog leaves a DialogResult does shutdown follow: OnShutdown,
                // closing the splash, then End. Otherwise the app keeps running.
                if (window.DialogResult.HasValue)
                {
                    if (OnShutdown != null)
                    {
                        OnShutdown();
                    }

                    PerfTune.AppManager.CloseSplash();

                    PerfTune.AppManager.End();
                }
            }));
        }

        /// <summary>
        /// Closes the entire tune to windows application
        /// </summary>
        public static void End()
        {
            // Cleared before anything else. The DoShutdownTasks run later by OnExit then finds it
            // false and skips telemetry, job-object and stress-test cleanup; only SaveSettings
            // runs on this path.
            PerfTune.Managers.ApplicationManager.Running = false;
            PerfTune.AppManager.SaveSettings();

            PerfTuneCommon.Logging.LogImportant("Shutting down application");
            // close down..
            try
            {
                if (System.Windows.Application.Current != null)
                {
                    if (System.Windows.Application.Current.Dispatcher != null)
                    {
                        // BeginInvokeShutdown only queues the shutdown, so End returns at once.
                        // Callers must return promptly, and OnExit fires once the queued shutdown
                        // is processed.
                        System.Windows.Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else
                    {
                        // Fallback used only when there is no dispatcher; Shutdown then runs on
                        // the calling thread.
                        System.Windows.Application.Current.Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while requesting shutdown are logged and swallowed, so End never throws
                // from this block.
                PerfTuneCommon.Logging.LogError("Exception thrown while attempting shut down: " + ex);
            }
        }

        /// <summary>
        /// Determines if this is the first time the UI was launched since the service started
        /// </summary>
        /// <returns>True if this is a fresh session</returns>
        public static bool IsFreshSession()
        {
            // Computed once per process. Later calls return the cached answer even if the
            // persisted state changes.
            if (!isFreshSession.HasValue)
            {
                // The service's ID, as invariant text, is compared with the value stored under the
                // key. For example, stored "41" and current 41 means not fresh. Stored "40" or
                // nothing means "41" is written and the session counts as fresh.
                string currentId = Managers.ApplicationManager.ServiceId.ToString(CultureInfo.InvariantCulture);
                string key = "LastWatchdogErrorSessionId";
                Managers.IStateManager stateManager = IoC.Resolve<Managers.IStateManager>();
                string currentState = stateManager.GetState(key);
                if (currentState == currentId)
                {
                    Logging.LogImportant("This is not a fresh UI session");
                    isFreshSession = false;
                }
                else
                {
                    stateManager.UpdateState(key, currentId);
                    Logging.LogImportant("This is a fresh UI session");
                    isFreshSession = true;
                }
            }

            // Both branches above assign the field, so the fallback to true does not change the
            // result here.
            return isFreshSession ?? true;
        }

        /// <summary>
        /// Activates the main window of the application
        /// </summary>
        public void Activate()
        {
            try
            {
                // Before the main window exists, or after shutdown, this does nothing; activation
                // failures are only logged.
                if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow != null)
                {
                    System.Windows.Application.Current.MainWindow.Activate();
                }
            }
            catch (Exception e)
            {
                PerfTuneCommon.Logging.LogError("Exception in Activate : " + e.ToString());
            }
        }

        /// <summary>
        /// Loads color theme into the app, if the original color theme fails to load it will load the default color theme
        /// </summary>
        /// <param name="fileName">The full name of the color theme file</param>
        /// <param name="activeTheme">The active theme from settings</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static void LoadColorTheme(string fileName, string activeTheme)
        {
            Stream xamlStream = null;
            // False only for the OEM theme. SetInitialThemeSettings receives true for the built-in
            // dark and light themes.
            bool uiThemeOverride = false;

            try
            {
                // The OEM theme is read from the skin file on disk. Both built-in themes come from
                // resources embedded in this assembly.
                if (UI_THEME.INTEL_THEME_OEM.ToString().Equals(activeTheme))
                {
                    ViewModels.SettingsViewModel.SetInitialThemeSettings(uiThemeOverride, UI_THEME.INTEL_THEME_OEM);
                    ViewModels.VFCurveTuningViewModel.SetTheme(UI_THEME.INTEL_THEME_OEM);
                    // FileMode.Open throws if the file has gone since OnStartup checked it. The
                    // catch then logs it and no theme is loaded.
                    xamlStream = File.Open(fileName, FileMode.Open);
                }
                else
                {
                    uiThemeOverride = true;

                    // Anything other than an exact INTEL_THEME_DARK, including empty or null,
                    // falls through to the light theme.
                    if (UI_THEME.INTEL_THEME_DARK.ToString().Equals(activeTheme))
                    {
                        ViewModels.SettingsViewModel.SetInitialThemeSettings(uiThemeOverride, UI_THEME.INTEL_THEME_DARK);
                        ViewModels.VFCurveTuningViewModel.SetTheme(UI_THEME.INTEL_THEME_DARK);
                        PerfTuneCommon.Logging.LogImportant("Loading Dark Color Theme");
                        // GetManifestResourceStream returns null for a missing resource name. The
                        // StreamReader constructor below then throws, and the catch logs it.
                        xamlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PerfTune.Initialization.IntelDarkColorTheme.xaml"); 
                    }
                    else
                    {
                        ViewModels.SettingsViewModel.SetInitialThemeSettings(uiThemeOverride, UI_THEME.INTEL_THEME_LIGHT);
                        ViewModels.VFCurveTuningViewModel.SetTheme(UI_THEME.INTEL_THEME_LIGHT);
                        PerfTuneCommon.Logging.LogImportant("Loading Blue Color Theme");
                        xamlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PerfTune.Initialization.IntelBlueColorTheme.xaml"); 
                    } 
                }

                // Any merged dictionary counts as a theme, and slot 0 is taken as the theme slot.
                // That holds because the first load adds the theme before the strings.
                bool haveThemeAlready = System.Windows.Application.Current.Resources.MergedDictionaries.Count() > 0;
                
                // clear the oem theme merged dictionary before merging in new theme
                if (haveThemeAlready)
                {
                    // Slot 0 is emptied before the new theme replaces it, so no stale keys survive
                    // if the load below fails.
                    System.Windows.Application.Current.Resources.MergedDictionaries[0].Clear();
                }

                using (System.IO.StreamReader sr = new System.IO.StreamReader(xamlStream))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // With DTD processing prohibited, any DOCTYPE in the XAML makes the reader
                    // throw, which ends in the catch below.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    using (XmlReader reader = XmlReader.Create(sr, settings))
                    {
                        // A root element other than ResourceDictionary fails the cast with
                        // InvalidCastException, which the catch below logs.
                        ResourceDictionary dict = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(reader);
                        // just load it into the merged dictionary if we already have a theme
                        // lets avoid adding more and more resource dictionaries..
                        if(haveThemeAlready)
                            System.Windows.Application.Current.Resources.MergedDictionaries[0] = dict;
                        else
                            System.Windows.Application.Current.Resources.MergedDictionaries.Add(dict);
                    }
                }

                // load localized strings
                if(!haveThemeAlready) LoadThemeStrings(System.Threading.Thread.CurrentThread.CurrentUICulture.Name);

            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so startup goes on with whatever resources are
                // already merged.
                PerfTuneCommon.Logging.LogError(e + "Exception thrown while attempting to load UI skin");
            }
            finally
            {
                // On the normal path, disposing the reader in the using block already closed this
                // stream. This close matters when an exception comes before the reader exists.
                if (xamlStream != null)
                {
                    xamlStream.Close();
                }
            }
        }

        /// <summary>
        /// Loads string for UI by language
        /// </summary>
        /// <param name="lang">Language id string</param>        
        public static void LoadThemeStrings(string lang)
        {
            Stream xamlStream = null;

            try
            {
                string lang_file;
                // Only "en-US" has a mapping. Every other culture name, including the empty
                // invariant name, logs the gap and loads the same English dictionary.
                if (lang == "en-US")
                {
                    lang_file = "PerfTune.Initialization.IntelThemeStrings_EN.xaml";
                }
                else
                {
                    Logging.LogImportant("No localization for [" + lang + "]");
                    lang_file = "PerfTune.Initialization.IntelThemeStrings_EN.xaml";
                }
                
                xamlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(lang_file);
                

                using (System.IO.StreamReader sr = new System.IO.StreamReader(xamlStream))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    using (XmlReader reader = XmlReader.Create(sr, settings))
                    {
                        ResourceDictionary dict = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(reader);

                        // Each call appends a new dictionary rather than replacing one.
                        // LoadColorTheme calls this only on the first theme load.
                        System.Windows.Application.Current.Resources.MergedDictionaries.Add(dict);
                        
                    }
                }
            }
            catch (Exception e)
            {
                PerfTuneCommon.Logging.LogError("Exception thrown while attempting to load theme strings\n" + e);
            }
            finally
            {
                if (xamlStream != null)
                {
                    xamlStream.Close();
                }
            }
        }

        /// <summary>
        /// OnExit override
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // Shutdown work runs before base.OnExit raises the Exit event, so Exit subscribers see
            // saved state and closed helpers.
            DoShutdownTasks();

            base.OnExit(e);
        }

        /// <summary>
        /// Shutdown the service connection and other helper events..
        /// </summary>
        private static void DoShutdownTasks()
        {
            // The first caller clears Running, so OnExit and Current_SessionEnding never both do
            // the work. End also clears it, so after End this method skips everything.
            if (ApplicationManager.Running)
            {
                ApplicationManager.Running = false;

                try
                {
                    // Settings are saved first, before telemetry, the job object and the
                    // stress-test model are torn down.
                    SaveSettings();

                    ITelemetryManager telemetryManager = IoC.Resolve<ITelemetryManager>();

                    if (telemetryManager != null)
                    {
                        // The theme-change event is recorded while telemetry is still initialized;
                        // DeInitialize comes after it.
                        SettingsViewModel.RecordThemeChangeTelemetryEvent(telemetryManager);
                        telemetryManager.DeInitialize();
                    }

                    // cancel a job manager
                    jobManager.Close();

                    // Resolved through the container, so this needs a completed SetupIoc. If it
                    // throws, the catch below skips OnAppExit.
                    IoC.Resolve<IStressTestModel>().Close();

                    if (OnAppExit != null)
                    {
                        // Raised last and only if every earlier step succeeded, since the whole
                        // sequence shares one try block.
                        OnAppExit();
                    }
                }
                catch (Exception e)
                {
                    // A single catch covers all steps, so the first failure skips the rest. The
                    // log text names only the software update.
                    PerfTuneCommon.Logging.LogError(e + "Exception trying to cancel software update");
                }
            }
        }

        /// <summary>
        /// Overridden version of OnStartup
        /// </summary>
        /// <param name="e">start up event arguments</param>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Not an issue")] 
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Runs before the checks so GetInterfaceLevel can resolve the registry abstraction
            // later.
            AppManager.SetupStartupIoC();
            //Ensure that XTU is not running using symlinks or from drops in unauthorized locations
            if (!IsXtuRunningFromValidLocation() || !AdminCheck())
            {
                // Because of the OR, AdminCheck runs only after the location check passes, so a
                // bad location gives only its own message. Shutdown here comes before the splash,
                // so nothing needs closing.
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // Runs before the single-instance test, so even a second instance that is about to
            // exit is first placed in its own job object.
            SetXtuJobPriority();

            singleInstance = new SingleInstanceManager(e.Args);
            
            // During single instances if another instance is already running, this new instance is closed
            if (!singleInstance.IsFirstInstance)
            {
                Logging.LogWarning("An instance of this application already exists - exiting.");
                // The duplicate exits before any splash, theme or service work. ArgumentsReceived
                // on the first instance then gets this launch's arguments.
                this.Shutdown(); 
                return;
            }
            
            Logging.LogImportant("Running a single instance of application");
            
            // use the OEM theme if it's available, else use the Intel theme as a fallback and check settings
            string theme = string.Empty;
            // The skin file's presence alone picks the OEM theme. LoadColorTheme later loads that
            // same path.
            string resourceDictLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "skin\\skin.xaml");

            if (File.Exists(resourceDictLocation))
            {
                theme = UI_THEME.INTEL_THEME_OEM.ToString();
            }
            else
            {
                // Without a skin file, the saved setting decides between the dark and light
                // built-in themes.
                theme = SettingsViewModel.GetIntelUIThemeColor();
            }

            AppManager.DisplaySplash(theme);

            // run in a virtual dispatcher mode until we have heavier interactions running...
            lock (this.initializationLock)
            {
                // Subscribing while the lock is held means that re-launch arguments arriving from
                // now on wait in ArgumentsReceived until this block ends.
                this.singleInstance.ArgumentsReceived += new SingleInstanceManager.ArgumentsReceivedDelegate(this.ArgumentsReceived);

                // init the theme manager which needs to be set up before the main window is displayed..
                Logging.LogImportant("Loading Themes");
                // The theme and, on first load, the strings are merged before base.OnStartup and
                // before any window exists, so resource lookups find them.
                LoadColorTheme(resourceDictLocation, theme);

                int mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

                PerfTuneCommon.Logging.LogImportant("Application On Startup event called");

                // base.OnStartup raises the Startup event, so those subscribers run with the theme
                // already merged.
                base.OnStartup(e);

                // On logoff or system shutdown, Current_SessionEnding runs the shutdown tasks and
                // ends the application.
                System.Windows.Application.Current.SessionEnding += new SessionEndingCancelEventHandler(Current_SessionEnding);

                this.Dispatcher.UnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);

                PerfTuneCommon.Logging.LogImportant("Starting up UI");

                // cache the path of the application for later retrieval...
                PerfTuneCommon.SystemPaths.AppStartupPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\";
                
                // From here on, DoShutdownTasks does real work. The job manager it closes was
                // created in SetXtuJobPriority above.
                PerfTune.Managers.ApplicationManager.Running = true;

                DesignerManager.InteractiveMode = true;

                // The title comes from the merged string resources. If the key is missing,
                // TryFindResource returns null and the word "application" is used.
                string applicationName = (TryFindResource("ApplicationTitleString") ?? "application").ToString();

                if (!singleInstance.IsGlobalInstance)
                {
                    // Unlike the earlier silent exit for a non-first instance, this path shows a
                    // dialog, closes the splash and ends.
                    ShowErrorDialogThenExit(string.Format("An instance of {0} is already running \non this system.", applicationName), "Application already running");
                    return;
                }

                // connect to our service asynchronously so that we can continue to show the splash screen and do other things....
                if (ConnectToService())
                {
                    // The check runs only after a successful connection, because it reads the
                    // service's version and interface level through the service info library.
                    CheckGuiAndServiceVersionCompatibility(applicationName);
                }
                else
                {
                    // Reached when ConnectToService returns false, including after the platform
                    // error dialog has already been shown.
                    ShowErrorDialogThenExit(AppManager.connectionFailureMessage, "Unable to start");
                }
            }
        }

        private static void CheckGuiAndServiceVersionCompatibility(string applicationName)
        {
            // A null version together with interface level 0 is taken below to mean the drivers
            // are not running.
            ServiceVersion = serviceInfoLibrary.ServiceInfo.GetOverclockingServiceVersion();
            var clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Logging.LogInfo("Client version - " + clientVersion + ",  Service version - " + ServiceVersion);

            var serviceInterfaceLevel = serviceInfoLibrary.ServiceInfo.GetInterfaceLevel();
            // Never 0: it is either a non-zero registry override or the default of 3. The first
            // branch below is therefore always followed by an exit.
            uint uiInterfaceLevel = GetInterfaceLevel();
            Logging.LogInfo(string.Format("Interface Levels - Client : {0}, Service : {1}", uiInterfaceLevel, serviceInterfaceLevel));

            string interfaceMessage = string.Empty;
            string interfaceTitle = string.Empty;


            // Worked cases with client level 3: service 4 gives "too advanced"; service 2, or 0
            // with a version present, gives "too low"; a null version with level 0 gives the
            // drivers message.
            if (ServiceVersion == null && serviceInterfaceLevel == 0)
            {
                interfaceTitle = "Unable to start";
                interfaceMessage = string.Format("Unable to start {0} because the drivers are not running. A reboot may be necessary if {0} was just installed, otherwise download and install the latest version of {0} from https://www.intel.com/", applicationName);
            }
            else if (serviceInterfaceLevel > uiInterfaceLevel)
            {
                interfaceTitle = "App version not supported by driver";
                interfaceMessage = string.Format("The XTU Driver version present on this machine is too advanced compared to the version of the Windows App and correct operation cannot be guaranteed. Download and install {0} from https://www.intel.com/ to fix this problem.", applicationName);
            }
            else if (serviceInterfaceLevel < uiInterfaceLevel)
            {
                interfaceTitle = "App version not supported by driver";
                interfaceMessage = "The XTU Driver version present on this machine is too low compared to the version of the Windows App and correct operation cannot be guaranteed. Ensure you have all the latest Windows Updates to fix this problem. If it persists, then download and install the latest XTU drivers from https://www.intel.com/";
            }

            // Any difference ends the app. Only an exact match returns normally and lets startup
            // go on.
            if (serviceInterfaceLevel != uiInterfaceLevel)
            {
                ShowErrorDialogThenExit(interfaceMessage, interfaceTitle);
            }
        }

        /// <summary>
        /// Places the current process in a job object and sets the job's priority class
        /// </summary>
        private static void SetXtuJobPriority()
        {
            // The job manager is kept in a field so DoShutdownTasks can close it. The priority
            // class is set before the current process is added to the job.
            jobManager = new JobManager();
            jobManager.SetJobObjectPriorityClass(32);
            jobManager.AddProcess(Process.GetCurrentProcess().Handle);
        }

        /// <summary>
        /// Determines if the application is being run deeper than our control
        /// </summary>
        private bool IsXtuRunningFromValidLocation()
        {
            // Symlinks are checked first. If one is found, this returns false at once, without
            // starting the log and without the launch-folder check.
            bool XTUisRunningFromSymlink = CheckDirectoriesForSymlinks();
            bool valid = false;

            if (XTUisRunningFromSymlink == false)
            {
                valid = true;
                // The log is started only after the data directories pass the symlink check.
                Log.Initialize("GUI", FileSystemCommon.XtuLogDataDirectory);
                // The executable's directory must equal clientLaunchDirectory exactly. A copy run
                // from any other folder shows the denial message and returns false.
                string executablePath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                if (executablePath != AppManager.clientLaunchDirectory)
                {
                    valid = false;
                    MessageBox.Show("This program is being launched from an invalid location", "Permission Denied", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Logging.LogError("XTU is being launched from invalid location");
                }
            }    
                return valid;
            

        }



        /// <summary>
        /// Shows the error dialog
        /// </summary>
        private static void ShowErrorDialogThenExit(string interfaceMessage, string interfaceTitle)
        {
            // The message is logged before the modal dialog, so it is recorded even if the dialog
            // never appears.
            Logging.LogError(interfaceMessage);

            StartupErrorWindow window = new StartupErrorWindow();
            window.SetErrorTitle(interfaceTitle);
            window.SetErrorMessage(interfaceMessage);

            // The dialog has no owner, so it can be shown before any main window exists, for
            // example during startup.
            window.ShowDialog();

            PerfTune.AppManager.CloseSplash();

            // End only queues the shutdown, so the caller keeps running after this returns.
            // Callers return right away so no more startup work runs.
            PerfTune.AppManager.End();
        }

        /// <summary>
        /// Handles platform errors
        /// </summary>
        /// <param name="message">The message to be displayed</param>
        /// <param name="flags">The errors associated with the platform</param>
        /// <param name="errors">The list of Platform errors to display</param>
        private void HandlePlatformErrors(string message, BravaRex.Common.SystemCompatibility flags, List<string> errors)
        {
            // Any of these four flags stops the service first. ConnectToService always passes
            // CouldNotContactService when the service is not running, so that path always stops
            // it.
            if (flags.HasFlag(BravaRex.Common.SystemCompatibility.CouldNotContactService) || flags.HasFlag(BravaRex.Common.SystemCompatibility.HwbotUnlockRequired) || flags.HasFlag(BravaRex.Common.SystemCompatibility.OverclockingLockRequired) || flags.HasFlag(BravaRex.Common.SystemCompatibility.OverclockingLockEngineeringRequired))
            {
                Managers.ServiceManager.StopService();
            }

            bool resolved = false;

            PlatformErrorWindow window = new PlatformErrorWindow();
            ProcessLaunchLibrary processLauncher = new ProcessLaunchLibrary();
            window.SetErrorTitle("Unable to start");
            window.SetErrorMessage(message);
            window.SetErrorList(errors);
            // The first showing is outside the loop. Each later showing happens at the end of a
            // pass that launched a system dialog.
            window.ShowDialog();

            while (!resolved)
            {
                // The loop keeps going while the closed window reports ShowSystemDialog. Each pass
                // launches the requested target, waits for it, resets the request and shows the
                // window again.
                if (window.ShowSystemDialog)
                {
                    try
                    {
                        // we need to handle 2 cases separately, one is the control panel and the other is the help link...

                        // help doesn't need to be started elevated
                        if (!string.IsNullOrEmpty(window.SystemDialogHelp) && !string.IsNullOrEmpty(window.SystemDialogPath))
                        {
                            // With both help and path set, hh.exe opens a help page through the
                            // de-elevated launcher. For example, path "a.chm" and help "/t.htm"
                            // give "a.chm::/t.htm".
                            string helpArgs = window.SystemDialogPath + "::" + window.SystemDialogHelp;
                            using (Process helpProcess = processLauncher.LaunchDeelevatedProcess("hh.exe", helpArgs))
                            {
                                if (helpProcess != null)
                                {
                                    // WaitForExit blocks the UI thread until the help viewer
                                    // closes, and only then does the error window return.
                                    helpProcess.WaitForExit();
                                }
                                else
                                {
                                    Logging.LogError("Failed to load help docs for platform error [" + helpArgs + "]");
                                }
                            }
                        }
                        else
                        {
                            // start a full elevated system dialog
                            // since we've had performance timeouts and other failures with launching de-elevated
                            using (Process settingsProcess = new Process())
                            {
                                if (!string.IsNullOrEmpty(window.SystemDialogPath))
                                {
                                    // A plain path is started directly, without the shell, and
                                    // ErrorDialog asks Windows to report a failed start to the
                                    // user.
                                    settingsProcess.StartInfo.FileName = window.SystemDialogPath;
                                    settingsProcess.StartInfo.ErrorDialog = true;
                                    // reshell to force elevated system setting
                                    settingsProcess.StartInfo.UseShellExecute = false;
                                }
                                else if (window.SystemDialogUri != null)
                                {
                                    // A URI is handed to the shell, so Windows opens it with
                                    // whatever handler is registered for its scheme.
                                    settingsProcess.StartInfo.FileName = window.SystemDialogUri.ToString();
                                    settingsProcess.StartInfo.UseShellExecute = true;
                                }
                                else
                                {
                                    // can't fire off control panel or help for some reason so just bail out
                                    resolved = true;
                                    // The break leaves the while loop at once, so the window is
                                    // not shown again and control goes straight to OnShutdown.
                                    break;
                                }

                                // Process.Start returns false when no new process was started, and
                                // then nothing is waited for.
                                if (settingsProcess.Start())
                                {
                                    Logging.LogImportant("Windows settings dialog started successfully");
                                    settingsProcess.WaitForExit();
                                }
                                else
                                {
                                    Logging.LogError("Failed to capture Windows settings dialog");
                                }
                            }


                        }


                    }
                    catch (Exception e)
                    {
                        // Launch failures are logged only. The pass still resets the request and
                        // shows the window again.
                        Logging.LogError("Error trying to load Windows settings dialog:\n" + e);
                    }

                    window.ShowSystemDialog = false;
                    window.SystemDialogPath = string.Empty;
                    window.SystemDialogHelp = string.Empty;
                    // The window comes back after every launch, so several settings or help pages
                    // can be opened one after another.
                    window.ShowDialog();
                }
                else
                {
                    resolved = true;
                }
            }


            // The app is not ended here. ConnectToService returns false afterwards, and OnStartup
            // then shows the connection failure dialog and calls End.
            if (OnShutdown != null)
            {
                OnShutdown();
            }
        }

        /// <summary>
        /// Gets the interface level to use
        /// </summary>
        /// <returns> the interface level that was used </returns>
        private static uint GetInterfaceLevel()
        {
            uint uiInterfaceLevel = 0;

            // Check to see if we should consider the registry interface level override.
            uint registryInterfaceLevel = IoC.Resolve<IRegistryAbstraction>().UIInterfaceLevelOverride;
            // A registry value of 0 counts as no override. For example, an override of 5 makes the
            // client claim level 5, while 0 gives the default of 3.
            if (registryInterfaceLevel != 0)
            {
                uiInterfaceLevel = registryInterfaceLevel;
            }
            else
            {
                uiInterfaceLevel = AppManager.defaultClientInterfaceLevel;
            }

            return uiInterfaceLevel;
        }

        /// <summary>
        /// Checks if the client has admin rights
        /// </summary>
        /// <returns> True if all the security checks are passed </returns>
        private static bool AdminCheck()
        {
            SecurityCheck securityCheck = new SecurityCheck();
            bool securityCheckPass = false;

            // Without administrative rights, the trust log is never attempted and false is
            // returned after the message.
            if (!securityCheck.HasAdministrativeRights)
            {
                Logging.LogError("Client does not appear to have administrative rights; throwing up an error dialog");
                MessageBox.Show("This program requires administrative privileges to run. Please right click on the application tile and choose \"Run as administrator\"", "Permission Denied", MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }
            else
            {
                try
                {
                    // The result of creating the trust log decides whether startup may go on. It
                    // starts false, so only a true from CreateLogFile passes.
                    securityCheckPass = SoftwareTrustVerification.CreateLogFile();
                }
                catch (FileNotFoundException e)
                {
                    // Only FileNotFoundException is turned into the reinstall message and false;
                    // any other exception type leaves this method.
                    PerfTuneCommon.Logging.LogError(e + " Log file could not be generated for the application.");
                    MessageBox.Show("Some program files are corrupted or missing. This could be the result of an incomplete installation or corrupted file system. Please try reinstalling the program.", "Permission Denied", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }

                return securityCheckPass;
            }
        }

        /// <summary>
        /// Saves settings, etc.
        /// </summary>
        private static void SaveSettings()
        {
            PerfTuneCommon.Logging.LogImportant("Saving application settings");

            // only save the ui settings if we are running..
            if (SuccessfulStartup)
            {
                // Gated on SuccessfulStartup, which SetupIoc sets only after its last
                // registration. So IShutdownManager and IRestartManager are both registered when
                // resolved here.
                Managers.IShutdownManager shutdownManager = IoC.Resolve<Managers.IShutdownManager>();
                
                // Saving Monitor settings
                shutdownManager.PerformShutdown();

                // cleanup the reboot state
                try
                {
                    // Reboot cleanup has its own try, so its failure is only logged.
                    // PerformShutdown above is outside that try.
                    IoC.Resolve<IRestartManager>().CleanupRebootIfNecessary();
                }
                catch (Exception e)
                {
                    PerfTuneCommon.Logging.LogError(e + "Exception occurred saving UI settings");
                }
                
            }
        }

        /// <summary>
        /// Displays warning for possible restore
        /// </summary>
        private static void DisplayStartupErrors()
        {
            // The only caller is ConnectToService, and only after the compatibility query on a
            // live service threw. The service is registered by then.
            PerfTuneCommon.Interfaces.IPerfTuneService service = IoC.Resolve<PerfTuneCommon.Interfaces.IPerfTuneService>();
            StartupErrorWindow window = new StartupErrorWindow();
            window.SetErrorTitle("An error occurred");
            // The title resource is looked up on the running application. A missing key gives
            // "application".
            string name = (string)PerfTune.AppManager.Current.TryFindResource("ApplicationTitleString");
            name = name ?? "application";
            string message = "The " + name + " service could not be contacted.";

            // A conflicting tool gets a fixed message, and a Broken status gets the "could not be
            // contacted" message. Any other status returns with no dialog.
            if (service.Status == PerfTuneCommon.Interfaces.ServiceStatus.ConflictingToolPresent)
            {
                // this is not wrapped so as to show which tool is installed....
                message = "Another application is currently tuning your system";
                window.SetErrorMessage(message);
                // Owned by MainWindow when one exists; during startup that owner may still be
                // unset.
                window.Owner = PerfTune.AppManager.Current.MainWindow;
                window.ShowDialog();
            }
            else if (service.Status == PerfTuneCommon.Interfaces.ServiceStatus.Broken)
            {
                window.SetErrorMessage(message);
                window.Owner = PerfTune.AppManager.Current.MainWindow;
                window.ShowDialog();
            }
        }

        /// <summary>
        /// Initialize telemetry data and popup msg box for user
        /// </summary>
        private void TelemetryInitialize()
        {
            Managers.IInputManager inputManager = IoC.Resolve<Managers.IInputManager>();
            Managers.IStateManager stateManager = IoC.Resolve<Managers.IStateManager>();
            ITelemetryMessageBox messageBox = IoC.Resolve<ITelemetryMessageBox>();
            ITelemetryManager telemetryManager = IoC.Resolve<ITelemetryManager>();
            ITelemetryMessageViewModel telemetryViewModel = IoC.Resolve<ITelemetryMessageViewModel>();

            try
            {
                // The prompt runs first, and the enable setting is read only after it returns.
                inputManager.MessagePromptTelemetryMessageBox(messageBox);

                // Get the setting to determine whether or not to start Telemetry
                bool useTelemetryFlag = stateManager.GetBoolState(telemetryViewModel.TelemetryEnableKey).GetValueOrDefault();

                if (useTelemetryFlag)
                {
                    telemetryManager.Initialize();
                }
            }
            catch (Exception e)
            {
                // Prompt or initialization failures are logged. Startup goes on to create the main
                // window regardless.
                PerfTuneCommon.Logging.LogError("Exception in TelemetryInitialize : " + e.ToString());
            }
        }

        /// <summary>
        /// Accepts app re-launch parameters from Single Instance Connectors 
        /// </summary>
        /// <param name="args">incoming arguments</param>
        private void ArgumentsReceived(string[] args)
        {
            // Raised before the lock, so handlers run at once even while startup still holds it.
            if (OnReLaunching != null)
                OnReLaunching();

            // if things are happening on the dispatcher, wait...
            lock (this.initializationLock)
            {
                // import a file?
                if (SuccessfulStartup && IoC.Resolve<XtuCoreClient.IUiPlatformDetect>().IsHWBOTSupported)
                {
                    // Reached only after a successful startup. Because of the short-circuit,
                    // platform detection is resolved only once SetupIoc has registered it.
                    IProfileManager profileManager = IoC.Resolve<IProfileManager>();

                    // With no arguments, nothing is queued, so the window is not activated on this
                    // path.
                    if (args.Length != 0)
                    {
                        // we wil blindly grab the first found xtu file as the one to open
                        string filepath = args.FirstOrDefault(p => (p != null) && (p.EndsWith(".xtu", StringComparison.OrdinalIgnoreCase)));

                        // if you can't find the file from whatever you said (incase no .xtu specified)
                        // just pass them all along as the name and see if the profile manager figures it out and doesn't open a dialog or anything.
                        if (!File.Exists(filepath))
                        {
                            // If no argument ends in .xtu, or that file is missing, all non-null
                            // arguments are joined with spaces, quoting any that contain a space.
                            // For example, "-x" and "my file" become -x "my file".
                            filepath = string.Join(" ", args.Where(a => a != null).Select(v => (v.Contains(' ') ? string.Format("\"{0}\"", v) : v)).ToArray());
                        }

                        var fileActivation = new System.Threading.ThreadStart(() =>
                        {
                            if (filepath != null)
                            {
                                // The import runs on the UI thread, and the window is brought to
                                // the front after it.
                                profileManager.ImportAndProposeProfile(filepath);
                            }

                            this.Activate();
                        });

                        // BeginInvoke only queues the work, at Send, the highest dispatcher
                        // priority. The lock is released before the work runs.
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, fileActivation);
                    }
                }
                else
                {
                    // When startup failed or the platform lacks HWBOT support, the arguments are
                    // ignored and the window is just brought to the front.
                    var fileActivation = new System.Threading.ThreadStart(() => this.Activate());
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, fileActivation);
                }
            }
        }

        /// <summary>
        /// Converts the processor family between namespaces
        /// </summary>
        /// <param name="processorFamily">The source type</param>
        /// <returns>The destination type</returns>
        private static BravaRex.Common.ProcessorFamily ConvertProcessorFamilyAcrossNamespaces(BravaRex.Common.ProcessorFamily processorFamily)
        {
            // these type mappings must be in sync with the namespaces...
            string val = processorFamily.ToString();

            // If Parse throws, the result stays at the enum value 0.
            BravaRex.Common.ProcessorFamily processorFam = 0;
            try
            {
                // The value goes through its name and is parsed back into the named enum type.
                processorFam = (BravaRex.Common.ProcessorFamily)Enum.Parse(typeof(BravaRex.Common.ProcessorFamily), val);
            }
            catch (Exception e)
            {
                // Parse failures go to the console, not the log file. The check below still
                // reports the outcome.
                Console.WriteLine("Exception in ConvertProcessorFamilyAcrossNamespaces : " + e.ToString());
            }

            // show an error if we couldn't convert things properly
            if (processorFam == BravaRex.Common.ProcessorFamily.Unknown && processorFamily != BravaRex.Common.ProcessorFamily.Unknown)
            {
                Log.LogError("Defined ProcessorFamilies between OverClocking SDK and BravaRex Common were not matching. Could not determine current processor.");
            }

            return processorFam;
        }

        /// <summary>
        /// Runs the shutdown tasks when the Windows session ends
        /// </summary>
        /// <param name="sender">unused</param>
        /// <param name="e">unused</param>
        private void Current_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Shutdown tasks run here and clear Running, so the DoShutdownTasks that OnExit runs
            // later skips its work.
            DoShutdownTasks();

            // The session-ending event is never cancelled; the application always shuts down.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Handles exceptions not handled on the dispatcher
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">arguments</param>
        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Every unhandled dispatcher exception is logged before the type checks below.
            PerfTuneCommon.Logging.LogException(e.Exception, "Unhandled exception on dispatcher occurred");

            // This test is true when the exception's runtime type is
            // CommunicationObjectFaultedException or one of its derived types. Only then is the
            // lost-connection dialog shown.
            if (typeof(CommunicationObjectFaultedException).IsAssignableFrom(e.Exception.GetType()))
            {
                // LostConnection may end the application, depending on how its dialog is
                // dismissed.
                LostConnection();
            }
            else
            {
                try
                {
                    // Rethrowing sorts by type: a RemotingException is caught and logged; any
                    // other type leaves this handler as a new throw. e.Handled is not set on any
                    // path.
                    throw e.Exception;
                }
                catch (RemotingException re)
                {
                    PerfTuneCommon.Logging.LogError("Remoting exception occurred: " + re.ToString());
                }
            }
        }

        /// <summary>
        /// Connect to the IPF service host
        /// </summary>
        /// <returns>True if connection was successful</returns>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Reasonable link demand")]
        private bool ConnectToService()
        {
            bool success = false;

            try
            {
                // The service is registered before Initialize so that DisplayStartupErrors can
                // resolve it if the checks below fail.
                Xtu3TuneServiceLayer.PerfTuneService service = new Xtu3TuneServiceLayer.PerfTuneService();
                IoC.RegisterInstance(typeof(PerfTuneCommon.Interfaces.IPerfTuneService), service);
                string name = (string)PerfTune.AppManager.Current.TryFindResource("ApplicationTitleString");
                name = name ?? "Intel® Extreme Tuning Utility";

                if (PerfTune.AppManager.DirectConnect)
                {
                    // Simulator mode initializes with the simulation file and counts as connected.
                    // It skips the service-process and compatibility checks.
                    service.Initialize(true, SimulationFile);
                    success = true;
                }
                else
                {
                    service.Initialize();

                    // Starting IPF process if its not running already
                    bool is_service_running = EnsureXtuServiceIsRunning();
                  
                    // A missing service gets the platform error dialog and an immediate false.
                    // DisplayStartupErrors is not reached on this path.
                    if (!is_service_running)
                    {
                        success = false;
                        Error.Log("Could not find a PerfTuneService instance");
                        string message = "Unable to start Intel(R) Extreme Tuning Utility because of a system incompatibility.";
                        HandlePlatformErrors(message, BravaRex.Common.SystemCompatibility.CouldNotContactService, new List<string> { "IPF not properly installed or running", "If there is another performance tuning application running, you must close it before trying to start this application." });
                        return success;
                    }

                    try
                    {
                        // Startup goes on only when HasPlatformCompatibilityCodes is true. When it
                        // is false, the flags and issue list go to HandlePlatformErrors and false
                        // is returned.
                        if (!service.HasPlatformCompatibilityCodes)
                        {
                            success = false;
                            string message = string.Format("Unable to start " + "Intel(R) Extreme Tuning Utility" + " because of a system incompatibility.");

                            HandlePlatformErrors(message, service.GetSystemCompatibilityFlags(), service.ListPlatformCompatibilityIssues());
                            return success;
                        }

                        success = true;
                    }
                    catch(Exception ex)
                    {
                        // An exception in these checks sets success false. That makes it the one
                        // path that reaches DisplayStartupErrors below.
                        PerfTuneCommon.Logging.LogError("Exception in ConnectToService : " + ex.ToString());
                        success = false; 
                    }
                }
                if (success)
                {
                    // handle ioc here..
                    success = PerfTune.AppManager.SetupIoc();

                    // Creates the main window on the UI thread after telemetry setup, so the
                    // prompt is handled before the window appears.
                    Action dispatch = delegate
                    {
                        TelemetryInitialize();

                        // move to primary window of main thread
                        System.Windows.Application.Current.MainWindow = new PerfTune.PrimaryWindow();
                        System.Windows.Application.Current.MainWindow.Show();
                    };

                    // Dispatched only when SetupIoc succeeded, so nothing is queued ahead of a
                    // shutdown that a failed setup has already requested.
                    if (success)
                    {
                        // BeginInvoke only queues this. The window is built after the caller's
                        // remaining steps, including the version compatibility check, unless a
                        // modal dialog pumps the queue first.
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, dispatch);
                    }
                }
                else
                {
                    // do this synchro on the main thread...
                    DisplayStartupErrors();
                }
            }
            catch (Exception e)
            {
                // success tells where the throw happened. True means after connecting, during
                // setup or queuing; false means during the connection itself. Either way the
                // method returns false.
                if (success)
                {
                    PerfTuneCommon.Logging.LogError(e + "\nException occurred setting up IOC and starting thread");
                }
                else
                {
                    PerfTuneCommon.Logging.LogError(e + "\nException occurred connecting to service");
                }

                success = false;
            }

            return success;
        }

        private static bool EnsureXtuServiceIsRunning()
        {
            bool is_service_running = false;

            // Exactly one process with this name means it is used as the service, with no service
            // manager involved. Zero, or two or more, fall through to starting the service if
            // needed.
            Process[] XtuConsoleprocess = Process.GetProcessesByName("XtuServerConsole");

            if (XtuConsoleprocess.Count() == 1)
            {
                Logging.LogImportant("Console process found, using console settings");
                is_service_running = true;
            }
            else
            {
                is_service_running = PerfTune.Managers.ServiceManager.StartServiceIfNecessary();
            }

            return is_service_running;
        }

        /// <summary>
        ///   Check primary directories for symlinks before proceeding
        /// </summary>
        /// <returns>True if the directories are checked for symlinks and are being launched from a symlinked location.</returns>
        private bool CheckDirectoriesForSymlinks()
        {
            bool XTUisRunningFromSymlink = false;
            SecurityCheck securityCheck = new SecurityCheck();
            string directoryMsg = string.Empty;
            // The skin folder next to this assembly is checked along with the data, log and
            // monitor-log directories.
            string skinDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "skin");

           
            // The directories are tested in order, and the first symlink found stops the search.
            // The message names only that one.
            if (securityCheck.IsDirectorySymlink(FileSystemCommon.IntelApplicationDataDirectory))
            {
                XTUisRunningFromSymlink = true;
                directoryMsg = FileSystemCommon.IntelApplicationDataDirectory;
            }
            else if (securityCheck.IsDirectorySymlink(FileSystemCommon.XtuDataDirectory))
            {
                XTUisRunningFromSymlink = true;
                directoryMsg = FileSystemCommon.XtuDataDirectory;
            }
            else if (securityCheck.IsDirectorySymlink(skinDirectory))
            {
                XTUisRunningFromSymlink = true;
                directoryMsg = skinDirectory;
            }
            else if (securityCheck.IsDirectorySymlink(FileSystemCommon.XtuMonitorLogsDirectory))
            {
                XTUisRunningFromSymlink = true;
                directoryMsg = FileSystemCommon.XtuMonitorLogsDirectory;
            }

            if (XTUisRunningFromSymlink)
            {
                string message = "A symbolic link has been found at " + directoryMsg;
                // The denial is shown here, before the log is started. The caller treats true as
                // an invalid location.
                MessageBox.Show(message, "Permission Denied", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return XTUisRunningFromSymlink;
        }
    }
}
