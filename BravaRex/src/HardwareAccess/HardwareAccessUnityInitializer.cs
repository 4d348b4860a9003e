using BravaRex.Common;
using BravaRex.Common.Privileges;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Registers the hardware-access layer that the engine resolves. Order 1: it runs after
    /// ServicesUnityInitializer (0), whose IIpfService, IOcMailboxService, IWatchdogService and
    /// ISPDService it is built on, and before ApplicationUnityInitializer (2), which builds
    /// ServiceInformation over it at once. Tuning devices and monitors are named registrations,
    /// as the engine collects them with IoC.TryResolveAll; XtuTuning resolves the XMP device by
    /// the name "XmpAccess". The host raises the service-state events through the
    /// ServiceStateNotification registered here.
    /// </summary>
    [InitializationFixture(Order = 1)]
    public static class HardwareAccessUnityInitializer
    {
        private static IIpfService registeredOver;

        /// <summary>
        /// Whether the layer registered last is built over this framework service.
        /// </summary>
        public static bool IsRegisteredOver(IIpfService ipf)
        {
            return registeredOver != null && ReferenceEquals(registeredOver, ipf);
        }

        [InitializationMethod]
        public static void Initialize()
        {
            Log.LogImportant("Initializing HardwareAccessUnityInitializer");

            IoC.RegisterSingleton<IPrivilege, Privilege>();
            var notification = new ServiceStateNotification();
            IoC.RegisterInstance(notification);
            IoC.RegisterInstance<IServiceStateNotification>(notification);

            IIpfService ipf = IoC.Resolve<IIpfService>();
            var mailbox = new OcMailboxAccess(IoC.Resolve<IOcMailboxService>());
            IoC.RegisterInstance<IOcMailboxAccess>(mailbox);
            var cpuid = new CpuidInfoAccess(ipf);
            IoC.RegisterInstance<ICpuidInfoAccess>(cpuid);
            var platform = new PlatformInformation(ipf, mailbox, cpuid);
            platform.Initialize();
            IoC.RegisterInstance<IPlatformInformation>(platform);

            IoC.RegisterSingleton<IWatchdogAccess, WatchdogAccess>();
            var spd = new SpdAccess(IoC.Resolve<ISPDService>());
            IoC.RegisterInstance<ISPDAccess>(spd);
            IoC.RegisterInstance<IXmpDataAccess>(spd);

            IoC.RegisterSingleton<IHardwareAccessDevice, OcMailboxTuning>("OcMailbox");
            IoC.RegisterSingleton<IHardwareAccessDevice, XmpAccess>("XmpAccess");
            IoC.RegisterSingleton<IHardwareMonitorAccess, PlatformMonitorAccess>("Platform");
            registeredOver = ipf;
        }
    }
}
