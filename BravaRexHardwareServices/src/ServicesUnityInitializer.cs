/*
 * Registers the hardware services in a dependency-injection container and builds the ones that
 * need each other by hand. The registry services come first, then the IPF service, which is
 * created from them and registered as a shared instance. The mailbox service is built from that
 * same IPF instance. A watchdog service is then chosen by trying to open the watchdog driver, and
 * the SPD service is registered last.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BravaRex.Common;
using PlatformDetection;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Registration order matters: IpfService is registered before the mailbox service that is
    /// built on it.
    /// </summary>
    [InitializationFixture(Order = 0)]
    public static class ServicesUnityInitializer
    {
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Initialization method")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Complex conditional")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Should not be calling dispose on mailboxService at this time.")]
        [InitializationMethod]
        public static void Initialize()
        {
            Log.LogImportant("Initializing ServicesUnityInitializer");

            IoC.RegisterSingleton<ISystemMethods, SystemMethods>();
            IoC.RegisterSingleton<IRegistryAbstraction, RegistryAbstraction>();
            IoC.RegisterSingleton<IIpfRegistryInjection, IpfRegistryInjection>();
            // Resolving here creates the injection singleton and runs its activation before
            // IpfService is constructed around it.
            IoC.Resolve<IIpfRegistryInjection>().ActivateXTURoleInIPF(3, 1000);

            // Built by hand rather than registered by type, so the mailbox service below and later
            // resolvers share this one object.
            IIpfService ipfService = new IpfService(IoC.Resolve<IRegistryAbstraction>(), IoC.Resolve<IIpfRegistryInjection>());
            IoC.RegisterInstance<IIpfService>(ipfService);

            IoC.RegisterSingleton<IPlatformDetect, PlatformDetect>();
            IoC.RegisterSingleton<INativeMethodsWrapper, NativeMethodsWrapper>();

            // Registered as a live instance and deliberately not disposed here, since disposing
            // would release the mailbox mutex.
            IOcMailboxService mailboxService = new OcMailboxService(ipfService);
            IoC.RegisterInstance<IOcMailboxService>(mailboxService);

            Log.LogImportant("Starting watchdog initialization");
            // The null watchdog is the default and is replaced only if the real driver opens.
            IWatchdogService watchdogService = new NullWatchdogService();

            Log.LogInformation("Attempting to connect to true watchdog");
            // ConnectWatchdogDriver returns null when the driver is invalid or its constructor
            // throws, so this null check alone picks the watchdog implementation.
            IDriverWrapper driver = ConnectWatchdogDriver();

            if (driver != null)
            {
                Log.LogInformation("Attempting to create PCH Watchdog service");
                watchdogService = new PchWatchdogService(driver);
            }
            else
            {
                Log.LogInformation("Driver was null, using Null watchdog driver");

            }
            // Registered as an instance, so resolvers get whichever watchdog was chosen above.
            IoC.RegisterInstance<IWatchdogService>(watchdogService);

            IoC.RegisterSingleton<ISPDService, SpdService>();
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Not Needed")]
        private static IDriverWrapper ConnectWatchdogDriver()
        {
            // Starting at null means a throwing constructor leaves null to be returned.
            WatchdogDriverWrapper driver = null;
            try
            {
                driver = new WatchdogDriverWrapper();
                // An invalid driver is disposed and set to null before returning, so its handle is
                // not passed back to the caller.
                if ((driver == null) || (driver.IsValid == false))
                {
                    if (driver != null)
                    {
                        driver.Dispose();
                        driver = null;
                    }
                    Log.LogWarning("Could not connect to the Watchdog driver");
                }
            }
            catch (System.Exception xpt)
            {
                // The exception is logged and not rethrown, so the caller treats it as no driver
                // being available.
                Log.LogError(xpt + "Failed to connect to the watchdog driver");
            }
            return driver;
        }
    }
}
