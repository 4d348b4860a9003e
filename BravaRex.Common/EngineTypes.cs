using System;
using System.Reflection;

namespace BravaRex.Common
{
    /// <summary>
    /// A monitor a hardware-monitor access offers: its id and the range its values keep to.
    /// </summary>
    public class HardwareMonitorData
    {
        public uint MonitorId { get; set; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
    }

    /// <summary>
    /// Names the client a tuning request came from, so change events can tell their own changes
    /// apart; Default stands for the service itself.
    /// </summary>
    public class SdkClientToken
    {
        public static SdkClientToken Default { get; } = new SdkClientToken { ClientId = Guid.Empty };

        public Guid ClientId { get; set; } = Guid.NewGuid();
    }

    /// <summary>
    /// The kinds of speed-optimizer (ISO) profile. SpeedOptimizer, CpuTuningControlsIso and the
    /// GUI's Standard, IsoTypeSafest, OverClocking and Aggressive (its one-button overclock) are
    /// other names of the standard profile Iso; Extreme and IsoTypeExtreme of IsoExtreme;
    /// AiOptimizerBase of AiOptimizer: each looks up the same ISO table and service-information
    /// key. Current is no profile: the client library reads it as the type in use (the active
    /// one, else Iso) before it reaches the server.
    /// </summary>
    public enum IsoType
    {
        Current = -1,
        Unknown = 0,
        Iso = 1,
        SpeedOptimizer = Iso,
        CpuTuningControlsIso = Iso,
        Standard = Iso,
        IsoTypeSafest = Iso,
        OverClocking = Iso,
        Aggressive = Iso,
        IsoExtreme = 2,
        Extreme = IsoExtreme,
        IsoTypeExtreme = IsoExtreme,
        AiOptimizer = 3,
        AiOptimizerBase = AiOptimizer
    }

    public enum XtuRebootOption
    {
        KeepVoltageOverridesAdaptive
    }

    public static class XtuHardwareConstants
    {
        /// <summary>
        /// Milliseconds the engine waits after each control it writes, for the hardware to settle.
        /// </summary>
        public const int XtuTuningDelay = 10;

        /// <summary>
        /// The value of the energy-efficient turbo control (110) that switches it off.
        /// </summary>
        public const decimal EnergyEfficiencyDisable = 0m;
    }

    public enum PlatformType
    {
        Unknown,
        Desktop,
        Mobile
    }

    /// <summary>
    /// Reasons the system cannot be tuned, or can be tuned only in part; none set means fully
    /// compatible.
    /// </summary>
    [Flags]
    public enum SystemCompatibility : long
    {
        Compatible = 0,
        IpfObsolete = 1 << 0,
        IpfNotInstalled = 1 << 1,
        IpfDisabled = 1 << 2,
        NotOverclockable = 1 << 3,
        RebootRequired = 1 << 4,
        UnknownProcessor = 1 << 5,
        VerifyBios = 1 << 6,
        VerifyOs = 1 << 7,
        VerifyUndervoltProtection = 1 << 8,
        BiosUnpatchable = 1 << 9,
        WindowsUnpatchable = 1 << 10,
        VbsPresent = 1 << 11,
        UnsupportedProcessor = 1 << 12,
        /// <summary>
        /// The platform detection may not be overridden; the system is compatible otherwise.
        /// </summary>
        OverrideDisallowed = 1 << 13,
        /// <summary>
        /// Set by the GUI when the service could not be reached.
        /// </summary>
        CouldNotContactService = 1 << 14,
        HwbotUnlockRequired = 1 << 15,
        OverclockingLockRequired = 1 << 16,
        OverclockingLockEngineeringRequired = 1 << 17
    }

    /// <summary>
    /// Restores the user's tuning at start-up and keeps it across suspend and shutdown; it works
    /// through the events it subscribes to, so it has no members of its own.
    /// </summary>
    public interface IApplicationPersistence
    {
    }

    public static class VersionInformation
    {
        public static string Version => typeof(VersionInformation).Assembly.GetName().Version.ToString();
    }
}
