namespace Intel.Overclocking.SDK.ServiceInfo
{
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.Core.Client;
    using Intel.Overclocking.SDK.Tuning;
    using IntelOverclockingSDK.Common;

    /// <summary>
    /// What the server reports about the processor.
    /// </summary>
    public interface IProcessorInfo
    {
        IEnumerable<CoreInformation> Cores { get; }

        string ProcessorFamily();

        string ProcessorModel();

        string GetBrandString();

        bool IsAVXDisabled();

        bool IsAVX512Disabled();

        bool IsUnderVoltProtectionEnabled();

        bool TurboOverclockable();

        bool IsTurboEnabled();

        bool IsEistIsEnabled();

        bool IsVFCurveSupported();

        bool IsSystemUnlocked();

        bool IsIntegratedGraphicsPresent();

        bool IsProcessorIACoreOCEnabled();

        bool IsProcessorClrOCEnabled();

        bool IsProcessorGfxOCEnabled();

        bool IsIntelSpeedOptimizerSupported();

        bool IsIntelSpeedOptimizerSupported(IsoType isoType);
    }

    /// <summary>
    /// What the server reports about itself and the system.
    /// </summary>
    public interface IServiceInfo
    {
        List<ClientSystemInfoItem> GetAvailableSystemInfo();

        string GetOverclockingServiceVersion();

        /// <summary>
        /// 0 when the server does not say.
        /// </summary>
        uint GetInterfaceLevel();

        /// <summary>
        /// bool.TrueString or bool.FalseString.
        /// </summary>
        string IsEngineeringSample();
    }

    public interface IWatchdogTimer
    {
        bool IsWatchdogTimerPresent();
    }

    /// <summary>
    /// The server's service information; it is also the connection that looks items up.
    /// </summary>
    public interface IServiceInfoLibrary : IServiceInfoConnection
    {
        IProcessorInfo Processor { get; }

        IServiceInfo ServiceInfo { get; }

        IWatchdogTimer WatchdogTimer { get; }

        /// <summary>
        /// The memory modules with XMP profiles, with the names of their profiles.
        /// </summary>
        IEnumerable<XtuXmpSlot> SpdInfo { get; }

        void Initialize();

        SystemCompatibility GetSystemCompatibilityFlags();

        List<string> ListPlatformCompatibilityIssues();
    }

    /// <summary>
    /// The process's one service information library, a client of the server through its
    /// ServiceInfoConnection: over the pipe, or in-process once ClientLibrary.Initialize has
    /// registered a direct connection. Each answer is the server's value of a named item.
    /// </summary>
    public class ServiceInfoLibrary : IServiceInfoLibrary, IProcessorInfo, IServiceInfo, IWatchdogTimer
    {
        private readonly ServiceInfoConnection connection = new ServiceInfoConnection();

        public static ServiceInfoLibrary Instance { get; } = new ServiceInfoLibrary();

        public IProcessorInfo Processor
        {
            get { return this; }
        }

        public IServiceInfo ServiceInfo
        {
            get { return this; }
        }

        public IWatchdogTimer WatchdogTimer
        {
            get { return this; }
        }

        public IEnumerable<XtuXmpSlot> SpdInfo
        {
            get { return connection.Server.GetXmpSlots(); }
        }

        public IEnumerable<CoreInformation> Cores
        {
            get { return XmlSerializationHelper.DeserializeObject<List<CoreInformation>>(Lookup("SerializedPlatformCores")); }
        }

        public void Initialize()
        {
            Initialize(IoC.IsRegistered<IDirectServerConnection>());
        }

        /// <summary>
        /// Connects unless connected already.
        /// </summary>
        public void Initialize(bool directConnect)
        {
            lock (connection)
            {
                if (connection.Server == null)
                {
                    connection.Initialize(directConnect);
                }
            }
        }

        public bool TryLookupItem(string itemId, out string value)
        {
            return connection.TryLookupItem(itemId, out value);
        }

        public bool TryLookupIntItem(string itemId, out int value)
        {
            return connection.TryLookupIntItem(itemId, out value);
        }

        public bool IsWatchdogRunning() => connection.IsWatchdogRunning();

        public SystemCompatibility GetSystemCompatibilityFlags() => (SystemCompatibility)ulong.Parse(Lookup("SystemCompatibilityFlags"));

        public List<string> ListPlatformCompatibilityIssues()
        {
            return connection.Server.GenerateFeatureIssueList();
        }

        public List<ClientSystemInfoItem> GetAvailableSystemInfo()
        {
            return ClientSystemInfo.GetAvailableSystemInfo();
        }

        public string GetOverclockingServiceVersion() => Lookup("ServiceVersion");

        public uint GetInterfaceLevel()
        {
            uint.TryParse(Lookup("ServiceInterfaceLevel"), out uint level);
            return level;
        }

        public string IsEngineeringSample() => Lookup("IsEngineeringSample");

        public bool IsWatchdogTimerPresent() => Flag("WatchdogPresent");

        public string ProcessorFamily() => Lookup("ProcessorFamily");

        public string ProcessorModel() => Lookup("ProcessorModel");

        public string GetBrandString() => Lookup("BrandString");

        public bool IsAVXDisabled() => Flag("AVXIsDisabled");

        public bool IsAVX512Disabled() => Flag("AVX512IsDisabled");

        public bool IsUnderVoltProtectionEnabled() => Flag("UnderVoltProtectionIsEnabled");

        public bool TurboOverclockable() => Flag("TurboOverclockable");

        public bool IsTurboEnabled() => Flag("TurboIsEnabled");

        public bool IsEistIsEnabled() => Flag("EistIsEnabled");

        public bool IsVFCurveSupported() => Flag("IsVFCurveSupported");

        public bool IsSystemUnlocked() => Flag("IsUnlockedPart");

        public bool IsIntegratedGraphicsPresent() => Flag("IsIntegratedGraphicsPresent");

        public bool IsProcessorIACoreOCEnabled() => Flag("ProcessorIACoreOCEnabled");

        public bool IsProcessorClrOCEnabled() => Flag("ProcessorClrOCEnabled");

        public bool IsProcessorGfxOCEnabled() => Flag("ProcessorGfxOCEnabled");

        public bool IsIntelSpeedOptimizerSupported() => IsIntelSpeedOptimizerSupported(IsoType.Iso);

        /// <summary>
        /// IsoType.Current asks about the ISO type in use (see TuningLibrary).
        /// </summary>
        public bool IsIntelSpeedOptimizerSupported(IsoType isoType) => Flag(TuningLibrary.Instance.ResolveIsoType(isoType).ToServiceInformationKey());

        /// <summary>
        /// The item's value; null when the server has none or cannot be reached.
        /// </summary>
        private string Lookup(string itemId)
        {
            return connection.TryLookupItem(itemId, out string value) ? value : null;
        }

        private bool Flag(string itemId)
        {
            return bool.TryParse(Lookup(itemId), out bool value) && value;
        }
    }
}
