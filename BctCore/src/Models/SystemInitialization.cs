/*
 * Brings the backend up and down. Initialize tries to start a named Windows service, then builds
 * the service layer, choosing for each hardware area a simulator, a driver-backed service or a
 * null/stub fallback, and registers each choice in the IoC container before the access layer and
 * models are registered. Drivers are reached either over local named-pipe WCF channels (ACPI,
 * watchdog) or through an in-process wrapper (IOC BIOS), and the three *Loaded flags record which
 * ones came up. Dispose closes the channel factories, signals service shutdown and stops the
 * Windows service; container registrations are left in place.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.ServiceProcess;
using Annotations;
using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.Common.Privileges;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.SystemSimulator;
using BravaRex.HardwareServicesInterfaces;
using Interop.IccProxy;
using PlatformDetection;
using Services = BravaRex.HardwareServices;

namespace BctCore.Models
{
    /// <summary>
    /// Holds the driver handles and channel factories created during initialization so Dispose can
    /// release them. SetupAcpiDriver and SetupIocBiosDriver return early when a driver is already
    /// held, while InitializeWatchdogDriver creates a new factory on each call.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Dana Sucks")]
    public class SystemInitialization : ISystemInitialization, IDisposable
    {
        /// <summary>
        /// True once the ACPI driver proxy answers IsValid, or when ACPI tables are simulated;
        /// stays false if the connection fails.
        /// </summary>
        [UsedImplicitly]
        public bool AcpiDriverLoaded { get; private set; }

        /// <summary>
        /// True once the watchdog proxy answers IsValid, or when the watchdog is simulated, even
        /// though a null watchdog service is registered in that case.
        /// </summary>
        [UsedImplicitly]
        public bool WatchdogLoaded { get; private set; }

        /// <summary>
        /// True when the IOC BIOS driver loads, and also set whenever MSRs or the OC mailbox are
        /// simulated, whether or not the driver loaded.
        /// </summary>
        [UsedImplicitly]
        public bool IocBiosLoaded { get; private set; }

        /// <summary>
        /// Closed and nulled in SetupAcpiDriver when no valid driver was obtained, otherwise kept
        /// until Dispose closes it.
        /// </summary>
        private ChannelFactory<IDriverWrapper> acpiChannelFactory;

        /// <summary>
        /// Kept even when the watchdog driver fails to load; only Dispose closes it.
        /// </summary>
        private ChannelFactory<IDriverWrapper> watchdogChannelFactory;

        /// <summary>
        /// In-process driver wrapper shared by the MCHBAR, PCI, HPET, MSR, OC mailbox and SMI
        /// services; null when loading failed or was skipped.
        /// </summary>
        private IDriverWrapper iocBiosDriver;

        /// <summary>
        /// WCF proxy to the ACPI driver, set only when it reports IsValid; backs the ACPI
        /// monitoring and ACPI hardware services.
        /// </summary>
        private IDriverWrapper acpiDriver;

        /// <summary>
        /// WCF proxy to the watchdog driver, set only when valid and then wrapped by
        /// PchWatchdogService.
        /// </summary>
        private IDriverWrapper watchdogDriver;

        /// <summary>
        /// Registered as IServiceStateNotification; Dispose notifies it of shutdown before
        /// disposing it.
        /// </summary>
        private ServiceStateNotification stateNotifier;

        /// <summary>
        /// Must exist before the three driver setup helpers run, because each writes its result to
        /// it.
        /// </summary>
        private ISystemLog systemLogs;

        /// <summary>
        /// Set only when simulation is active; one object stands in for many hardware interfaces,
        /// and a simulate flag can only be true after it has been loaded.
        /// </summary>
        private BasicSystemSimulator simulator;

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This needs to be addressed later")]
        public void Initialize()
        {
            Log.LogInformation("*** Starting system initialization ***");
            Log.Initialize("BET", FileSystemCommon.BetLogDataDirectory);

            // The returned result is ignored, so initialization continues with only a logged error
            // if the service could not be started.
            TryStartService();

            // Registers IRestartManager along with the hardware services; the restart manager is
            // resolved at the end of this method, so this call has to come first.
            SetupServiceLayer();

            // Setup HW Access Layer
            IoC.RegisterSingleton<IWriteSteppingConfiguration, WriteSteppingConfiguration>();
            IoC.RegisterSingleton<IWriteStepping, WriteStepping>();
            IoC.RegisterSingleton<IAcpiHwInit, AcpiHwInit>();
            // Several implementations share IHardwareAccessDevice and are told apart only by the
            // registration name.
            IoC.RegisterSingleton<IHardwareAccessDevice, AcpiTuning>("Acpi");
            IoC.RegisterSingleton<IHardwareAccessDevice, SmiTuning>("Smi");
            IoC.RegisterSingleton<IHardwareAccessDevice, RealTimeTurboOverrideAccess>("SnbRealTimeTurbo");
            IoC.RegisterSingleton<IHardwareAccessDevice, SnbERealTimeTurbo>("SnbERealTimeTurbo");
            IoC.RegisterSingleton<IIccTuningAccess, IccTuning>();
            IoC.RegisterSingleton<IMsrAccess, MsrAccess>();
            IoC.RegisterSingleton<IOcMailboxAccess, OcMailboxAccess>();
            IoC.RegisterSingleton<IAtaAccess, AtaAccess>();
            IoC.RegisterSingleton<IPlatformInformation, PlatformInformation>();
            IoC.RegisterSingleton<IXmpDataAccess, XmpDataAccess>();
            IoC.RegisterSingleton<IAuxiliaryWatchdogFlag, AuxiliaryWatchdogFlag>();
            IoC.RegisterSingleton<IWatchdogAccess, XtuWatchdogAccess>();
            IoC.RegisterSingleton<MsrValueConversion, MsrValueConversion>();
            IoC.RegisterSingleton<OcMailboxValueConversion, OcMailboxValueConversion>();

            // Setup Hardware Monitoring
            IoC.RegisterSingleton<IHardwareMonitorAccess, MsrMonitorAccess>("Msr");

            // Setup models
            IoC.RegisterSingleton<IAcpiRealtimeControlsModel, AcpiRealtimeControlsModel>();
            IoC.RegisterSingleton<ISmiModel, SmiModel>();
            IoC.RegisterSingleton<IMsrModel, MsrModel>();
            IoC.RegisterSingleton<IOcMailboxModel, OcMailboxModel>();
            IoC.RegisterSingleton<IRunTimeTurboModel, RunTimeTurboModel>();
            IoC.RegisterSingleton<IIccControlsModel, IccControlsModel>();
            IoC.RegisterSingleton<IXmpProfilesModel, XmpProfilesModel>();
            IoC.RegisterSingleton<IAtaModel, AtaModel>();
            IoC.RegisterSingleton<ITunableControlsModel, TunableControlsModel>();

            // Runs after every registration above so the restart manager can be built; any failure
            // is logged and does not stop initialization.
            try
            {
                var restartMgr = IoC.Resolve<IRestartManager>();
                restartMgr.CleanupReboot();
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception cleaning up restart manager");
            }

            Log.LogInformation("*** Done with System Initialization *** ");
        }

        /// <summary>
        /// Runs the same cleanup as Dispose with disposing set to false and without suppressing
        /// finalization; Dispose(bool) does not read the flag, so the steps taken are identical.
        /// </summary>
        public void Destroy()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls Start only when the service is fully Stopped; a service already starting or
        /// running is just waited on. WaitForStatus throws if Running is not reached within 10
        /// seconds and Status throws for an unknown service, and both cases end in a logged false.
        /// </summary>
        private static bool TryStartService()
        {
            using (var bmgService = new ServiceController("XTUBETSERVICE"))
            {
                try
                {
                    if (bmgService.Status == ServiceControllerStatus.Stopped)
                    {
                        bmgService.Start();
                    }

                    bmgService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10.0));
                    return true;
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Could not start XTUBETSERVICE.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Mirror of TryStartService: stops only a Running service, waits up to 10 seconds for
        /// Stopped, and returns false after logging any exception, timeout included.
        /// </summary>
        private static bool TryStopService()
        {
            using (var bmgService = new ServiceController("XTUBETSERVICE"))
            {
                try
                {
                    if (bmgService.Status == ServiceControllerStatus.Running)
                    {
                        bmgService.Stop();
                    }

                    bmgService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10.0));
                    return true;
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Could not stop XTUBETSERVICE.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Each factory Close is wrapped so a faulted or already closed channel cannot halt the
        /// rest of cleanup, and fields are nulled so a repeat call skips them. An exception from
        /// the state notifier is logged and rethrown, and then TryStopService does not run.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (this.acpiChannelFactory != null)
                {
                    try
                    {
                        this.acpiChannelFactory.Close();
                    }
                    catch
                    {
                        // ignored
                    }

                    this.acpiChannelFactory = null;
                }

                if (this.watchdogChannelFactory != null)
                {
                    try
                    {
                        watchdogChannelFactory.Close();
                    }
                    catch
                    {
                        // ignored
                    }

                    this.watchdogChannelFactory = null;
                }

                if (this.stateNotifier != null)
                {
                    // Listeners are notified while the notifier is still alive, before Dispose
                    // releases it.
                    this.stateNotifier.NotifyServiceShutDown();
                    this.stateNotifier.Dispose();
                    this.stateNotifier = null;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception cleaning up Service Factories");
                throw;
            }

            // Outside every null check, so it runs again on each repeated Dispose or Destroy call.
            TryStopService();
        }

        /// <summary>
        /// Order matters here: the driver setup calls must finish before the services that take
        /// iocBiosDriver, acpiDriver or watchdogDriver are built, and those fields stay null when
        /// setup was skipped or failed.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "Should not be calling dispose on mailboxService at this time.")]
        [SuppressMessage(
                "Microsoft.Maintainability",
                "CA1506:AvoidExcessiveClassCoupling",
                Justification = "Initialization method")]
        [SuppressMessage(
                "Microsoft.Maintainability",
                "CA1502:AvoidExcessiveComplexity",
                Justification = "Complex conditional")]
        private void SetupServiceLayer()
        {
            // BCT Simulation
            var simulateMsr = false;
            bool simulateSmi = false;
            var simulateAcpiTables = false;
            var simulateWatchdog = false;
            var simulateAcpiMonitoring = false;
            var simulateMchBarOffsetData = false;
            var simulatePciData = false;
            var simulatePlatformDetect = false;
            var simulateIcc = false;
            var simulateRestart = false;
            var simulateOcMailbox = false;
            var simulateAta = false;

            // Every flag stays false unless the simulator is active and returns options, so real
            // hardware is the default path.
            if (SystemSimulation.IsSimulatorActive())
            {
                this.simulator = SystemSimulation.LoadSimulator();

                SimulationOptions options = SystemSimulation.GetSimulationOptions();
                if (options != null)
                {
                    simulateMsr = options.SimulateMsr;
                    simulateSmi = options.SimulateSmi;
                    simulateAcpiTables = options.SimulateAcpiTables;
                    simulateWatchdog = options.SimulateWatchdog;
                    simulateAcpiMonitoring = options.SimulateAcpiMonitoring;
                    simulateMchBarOffsetData = options.SimulateMchBarOffsetData;
                    simulatePciData = options.SimulatePciData;
                    simulatePlatformDetect = options.SimulatePlatformDetect;
                    simulateIcc = options.SimulateIcc;
                    simulateRestart = options.SimulateRestart;
                    simulateOcMailbox = options.SimulateOcMailbox;
                    simulateAta = options.SimulateAta;
                }
            }

            // Created before any driver setup, because the helpers and later branches log status
            // messages to it.
            this.systemLogs = new SystemLog();
            IoC.RegisterInstance(this.systemLogs);

            this.stateNotifier = new ServiceStateNotification();
            IoC.RegisterInstance<IServiceStateNotification>(this.stateNotifier);

            // Register elevation
            IoC.RegisterType<IPrivilege, Privilege>();
            IoC.RegisterSingleton<IRegistryAbstraction, RegistryAbstraction>();

            IoC.RegisterSingleton<IRestartManager, BctRestartManager>();

            if (simulateRestart)
            {
                IoC.RegisterSingleton<ISystemMethods, SimulatedSystemMethods>();
            }
            else
            {
                IoC.RegisterSingleton<ISystemMethods, BravaRex.Common.SystemMethods>();
            }

            if (simulateIcc)
            {
                IoC.RegisterInstance<IIccHardwareService>(this.simulator);
            }
            else
            {
                IoC.RegisterSingleton<IIccProxyClockManipulations, IccProxyClockManipulationsClass>();
                IoC.RegisterSingleton<IIccHardwareService, IccProxyService>();
            }

            if (simulatePlatformDetect)
            {
                // Replace PlatformDetectionLibrary with a simulator that implements IPlatformDetect interface
                IoC.RegisterInstance((IPlatformDetect)this.simulator);
            }
            else
            {
                IoC.RegisterSingleton<IPlatformDetect, PlatformDetect>();
            }

            IoC.RegisterSingleton(typeof(INativeMethodsWrapper), typeof(NativeMethodsWrapper));

            // The IOC BIOS driver is loaded unless all five areas listed are simulated; for
            // example, with only simulateMsr true, simulateSmi is false and the driver is still
            // loaded.
            if (!simulateMsr || !simulateSmi || !simulateMchBarOffsetData || !simulateOcMailbox || !simulatePciData)
            {
                // Setup IOC Bios driver
                SetupIocBiosDriver();
            }

            if (!simulateAcpiTables)
            {
                // Setup IOC Acpi driver
                SetupAcpiDriver();
            }

            if (!simulateWatchdog)
            {
                // Setup ICC Watchdog driver
                this.InitializeWatchdogDriver();
            }

            // Null watchdog service
            IWatchdogService watchdogService = new NullWatchdogService();
            // When simulated, the registered service remains NullWatchdogService; only the
            // WatchdogLoaded flag reports the watchdog as present.
            if (simulateWatchdog)
            {
                // simulate watchdog
                this.systemLogs.LogSystemMessage(StatusType.Info, "Watchdog is being simulated");
                this.WatchdogLoaded = true;
            }
            else if (this.watchdogDriver != null)
            {
                // create icc watchdog service
                this.systemLogs.LogSystemMessage(StatusType.Info, "Attempting to create PCH Watchdog service");
                watchdogService = new PchWatchdogService(this.watchdogDriver);
            }

            IoC.RegisterInstance(watchdogService);
            // Each service here starts as its null implementation and is replaced by the simulator
            // when flagged or by the driver-backed service when the IOC BIOS driver is valid; the
            // result is registered whichever path was taken.
            IMchBarService mchBarService = new NullMchbarService();
            if (simulateMchBarOffsetData)
            {
                // simulate mchbar
                mchBarService = this.simulator;
            }
            else if (this.iocBiosDriver != null && this.iocBiosDriver.IsValid)
            {
                // create hw mchbar service
                mchBarService = new MchBarHardwareService(this.iocBiosDriver);
            }

            // Register Mchbar Service
            IoC.RegisterInstance(mchBarService);

            // Register Pci Service
            IPciHardwareService pciService = new NullPciService();

            if (simulatePciData)
            {
                pciService = this.simulator;
            }
            else if ((this.iocBiosDriver != null) && this.iocBiosDriver.IsValid)
            {
                pciService = new PciHardwareService(this.iocBiosDriver);
            }

            IoC.RegisterInstance(pciService);

            // Register HPET Service
            IHpetService hpetService = new NullHpetService();

            // HPET has no simulation option, so it is either driver-backed or null.
            if ((this.iocBiosDriver != null) && this.iocBiosDriver.IsValid)
            {
                hpetService = new HpetHardwareService(this.iocBiosDriver);
            }

            IoC.RegisterInstance(hpetService);

            // MSR Service
            IMsrService msrService = new NullMsrService();
            // The simulated branch sets IocBiosLoaded whether or not the real driver loaded.
            if (simulateMsr)
            {
                this.IocBiosLoaded = true;
                this.systemLogs.LogSystemMessage(StatusType.Info, "MSRs are being simulated");
                msrService = this.simulator;
            }
            else
            {
                msrService = new MsrService(this.iocBiosDriver);
            }

            IoC.RegisterInstance(typeof(IMsrService), msrService);

            // OC Mailbox Service
            IOcMailboxService ocMbService = new NullOcMailboxService();
            if (simulateOcMailbox)
            {
                this.IocBiosLoaded = true;
                this.systemLogs.LogSystemMessage(StatusType.Info, "OcMailbox is being simulated");
                ocMbService = this.simulator;
            }
            else
            {
                // Takes msrService, so the MSR branch above must run first; when MSRs are
                // simulated it receives the simulator.
                ocMbService = new OcMailboxService(this.iocBiosDriver, msrService);
            }
            IoC.RegisterInstance(ocMbService);

            // The real path registers two named ATA services, "ATA" and "CSMI", while the
            // simulated path registers only "ATA".
            if (simulateAta)
            {
                this.systemLogs.LogSystemMessage(StatusType.Info, "AtaService is being simulated");
                IoC.RegisterInstance<IAtaService>("ATA", this.simulator);
            }
            else
            {
                // Default to AtaService
                IAtaService service = new AtaService();
                IoC.RegisterInstance<IAtaService>("ATA", service);

                // Use CSMI as CS service override
                service = new CsmiService();
                IoC.RegisterInstance<IAtaService>("CSMI", service);
            }

            // Setup Smi
            ISmiHardwareService smiService = new XmlSmiStub();
            if (simulateSmi)
            {
                this.systemLogs.LogSystemMessage(StatusType.Info, "SMI Tables are being simulated");
                smiService = this.simulator;
            }
            else
            {
                smiService = new SmiHardwareService(this.iocBiosDriver);
            }

            // One recorder instance wraps the chosen SMI service and is registered under both
            // interfaces, so calls through ISmiHardwareService reach the same object that
            // ISmiHardwareRecording exposes.
            if (smiService != null)
            {
                var recordService = new SmiHardwareServiceRecorder(smiService);
                IoC.RegisterInstance<ISmiHardwareService>(recordService);
                IoC.RegisterInstance<ISmiHardwareRecording>(recordService);
            }

            // Setup Acpi Monitoring Service
            IAcpiMonitoringService acpiMonService = new XmlAcpiStub();
            // Preference is the simulator, then the driver-backed service, then the XML stub from
            // the initial assignment when no ACPI driver is held.
            if (simulateAcpiMonitoring)
            {
                acpiMonService = this.simulator;
            }
            else if (this.acpiDriver != null)
            {
                acpiMonService = new AcpiMonitoringService(this.acpiDriver);
            }

            if (acpiMonService != null)
            {
                // AcpiMonitorAccess.Initialize runs while SeSystemEnvironmentPrivilege is
                // requested; the object returned by ElevatePrivileges is disposed when the block
                // exits.
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    var acpiMonAccess = new AcpiMonitorAccess(acpiMonService);
                    acpiMonAccess.Initialize();
                    IoC.RegisterInstance<IHardwareMonitorDebug>("Acpi", acpiMonAccess);
                }

                IoC.RegisterInstance(acpiMonService);
                IoC.RegisterSingleton<IAcpiMonitoringModel, AcpiMonitoringModel>();
            }

            // Setup Acpi Service
            IAcpiHardwareService acpiService = new XmlAcpiStub();
            // Setting AcpiDriverLoaded here lets simulated tables count as a loaded ACPI driver.
            if (simulateAcpiTables)
            {
                this.AcpiDriverLoaded = true;
                this.systemLogs.LogSystemMessage(StatusType.Info, "ACPI Table are being simulated");
                acpiService = this.simulator;
            }
            else if (this.acpiDriver != null)
            {
                acpiService = new AcpiHardwareService(this.acpiDriver);
            }

            IoC.RegisterInstance(acpiService);

            // Recording service
            if (acpiService != null)
            {
                var recordService = new AcpiHardwareSvcRecorder(acpiService);
                IoC.RegisterInstance<IAcpiHardwareService>(recordService);
                IoC.RegisterInstance<IAcpiHardwareRecording>(recordService);
            }
        }

        /// <summary>
        /// Connects to the ACPI driver wrapper over a local named pipe. IsValid is a remote call,
        /// so an endpoint with no listener surfaces as an exception there, which is caught and
        /// logged. Returns at once if a driver is already held.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "IDriverWrapper does not correctly implement IDisposable")]
        private void SetupAcpiDriver()
        {
            if (this.acpiDriver != null)
            {
                return;
            }

            try
            {
                var binding = new NetNamedPipeBinding();
                this.acpiChannelFactory = new ChannelFactory<IDriverWrapper>(
                                                         binding,
                                                         "net.pipe://localhost/BiosEnablementTool/AcpiDriverWrapper");
                var driver = this.acpiChannelFactory.CreateChannel();
                if (driver == null || !driver.IsValid)
                {
                    Log.LogError("Error initializing ACPI Driver");
                }
                else
                {
                    this.acpiDriver = driver;
                    this.systemLogs.LogSystemMessage(StatusType.Info, "IOC ACPI driver loaded successfully");

                    IoC.RegisterInstance("AcpiDriverWrapper", this.acpiDriver);
                    this.AcpiDriverLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
            finally
            {
                // Whenever no valid driver was kept, the factory is closed and nulled here; the
                // empty catch also absorbs the case where the factory was never created because
                // its constructor threw.
                if (this.acpiDriver == null)
                {
                    try
                    {
                        this.acpiChannelFactory.Close();
                    }
                    catch
                    {
                        // ignored
                    }
                    
                    this.acpiChannelFactory = null;

                    this.systemLogs.LogSystemMessage(StatusType.Error, "The ACPI Driver could not be loaded");
                }
            }
        }

        /// <summary>
        /// This wrapper is constructed in-process rather than reached over a channel, so there is
        /// no factory to release when it fails.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "IDriverWrapper does not correctly implement IDisposable")]
        private void SetupIocBiosDriver()
        {
            if (this.iocBiosDriver != null)
            {
                return;
            }

            try
            {
                var driver = new MsrDriverWrapper();
                if (driver == null || !driver.IsValid)
                {
                    Log.LogError("Error initializing IOC Bios Driver");
                }
                else
                {
                    // Set only on success here, though SetupServiceLayer may set it again later
                    // for simulated MSRs or OC mailbox.
                    this.IocBiosLoaded = true;
                    this.iocBiosDriver = driver;
                    this.systemLogs.LogSystemMessage(StatusType.Info, "IOC Bios driver loaded successfully");

                    // Registered under a name so consumers can resolve this particular driver
                    // wrapper.
                    IoC.RegisterInstance("MsrDriverWrapper", this.iocBiosDriver);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
            finally
            {
                if (this.iocBiosDriver == null)
                {
                    this.systemLogs.LogSystemMessage(StatusType.Error, "The IOCBios driver could not be loaded");
                }
            }
        }

        /// <summary>
        /// Uses the same connection pattern as SetupAcpiDriver, but without the early return and
        /// without closing the factory on failure; the factory stays in watchdogChannelFactory
        /// until Dispose.
        /// </summary>
        private void InitializeWatchdogDriver()
        {
            try
            {
                var binding = new NetNamedPipeBinding();
                this.watchdogChannelFactory = new ChannelFactory<IDriverWrapper>(
                                                             binding,
                                                             "net.pipe://localhost/BiosEnablementTool/WatchdogDriverWrapper");
                var driver = this.watchdogChannelFactory.CreateChannel();
                if (driver == null || !driver.IsValid)
                {
                    Log.LogError("Error initializing ICCWDT driver");
                }
                else
                {
                    this.WatchdogLoaded = true;
                    this.watchdogDriver = driver;

                    this.systemLogs.LogSystemMessage(StatusType.Info, "ICCWDT driver loaded successfully");
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
            finally
            {
                // This check calls IsValid on the proxy again, which is another call over the
                // pipe.
                if (this.watchdogDriver == null || !this.watchdogDriver.IsValid)
                {
                    this.systemLogs.LogSystemMessage(StatusType.Error, "The ICCWDT driver could not be loaded");
                }
            }
        }

    }
}
