using Unity;

namespace BravaRex.XtuApplication
{
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareServices;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Registers the engine. It runs after the hardware services (ServicesUnityInitializer,
    /// Order 0) and the hardware-access layer (HardwareAccessUnityInitializer, Order 1): building
    /// the persistence device below builds ServiceInformation at once, over that layer. When the
    /// layer's fixture has not run over the hardware services registered now (a host that runs
    /// only this initializer after ServicesUnityInitializer), it is registered here first.
    /// </summary>
    [InitializationFixture(Order = 2)]
    public static class ApplicationUnityInitializer
    {
        [InitializationMethod]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Initialization method")]
        public static void Initialize()
        {
            if (!HardwareAccessUnityInitializer.IsRegisteredOver(IoC.Resolve<IIpfService>()))
            {
                HardwareAccessUnityInitializer.Initialize();
            }

            // Built directly, not resolved, so the same instance is registered and handed to the
            // persistence device.
            var settings = new ApplicationSettings();
            IoC.RegisterInstance<IApplicationSettings>(settings);
            IoC.RegisterSingleton<IControlFilter, ControlFilter>();
            IoC.RegisterSingleton<ITuningAggregation, TuningAggregation>();
            IoC.RegisterSingleton<IDerivedControls, DerivedControls>();
            IoC.RegisterSingleton<IDependencyResolution, DependencyResolution>();
            IoC.RegisterSingleton<IActivationOrdering, ActivationOrdering>();
            // IServiceInformation must be registered before Initialize, which resolves it to get
            // the hardware fingerprint.
            IoC.RegisterSingleton<IServiceInformation, ServiceInformation>();

            ApplicationPersistenceDevice applicationPersistenceDevice = new ApplicationPersistenceDevice(settings);
            // Loads the persisted file before registering, so anything resolving the device gets
            // loaded values.
            applicationPersistenceDevice.Initialize();
            IoC.RegisterInstance<IApplicationPersistenceDevice>(applicationPersistenceDevice);

            // Registered after the device instance, which its resolution may need.
            IoC.RegisterSingleton<IApplicationPersistence, ApplicationPersistence>();
            IoC.RegisterSingleton<ITuning, XtuTuning>();
            IoC.RegisterSingleton<IMonitoring, XtuMonitoring>();
        }
    }
}
