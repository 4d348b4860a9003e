using System;
using System.Collections.Generic;
using BravaRex.Common;
using static BravaRex.Common.ProcessorInfo;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// This class provides access to platform-related details.
    /// </summary>
    public interface IPlatformInformation
    {
        /// <summary>
        /// Reports whether the processor is an engineering sample rather than a production part.
        /// </summary>
        bool IsEngineeringSample { get; }
        /// <summary>
        /// Determine whether hardware is unlocked without making BIOS calls.
        /// </summary>
        bool IsUnlockedPart { get; }
        /// <summary>
        /// Returns whether Enhanced Intel(R) Speedstep is supported by platform and by BIOS
        /// </summary>
        bool EistIsEnabled { get; }
        /// <summary>
        /// Returns whether Turbo is supported by platform
        /// </summary>
        bool TurboIsEnabled { get; }
        /// <summary>
        /// Whether overclocking is enabled on this platform, separate from whether the part is
        /// unlocked.
        /// </summary>
        bool OverclockingIsEnabled { get; }
        /// <summary>
        /// Determines if Configurable TDP (cTDP) is supported on the desktop. Generally this feature's 
        /// controls are hidden when false.
        /// </summary>
        [Obsolete("Config TDP is no longer a supported feature on Intel(R) platforms")]
        bool IsConfigTdpSupported { get; }
        /// <summary>
        /// Determines if Memory Ratio Multiplier is supported on the desktop. Generally this feature's 
        /// controls are hidden when false.
        /// </summary>
        [Obsolete("IsMemoryRatioMultiplierSupported will be deprecated as it is now standard")]
        bool IsMemoryRatioMultiplierSupported { get; }
        /// <summary>
        /// Returns whether embedded DRAM (DIMM eDRAM) is enabled for this platform.
        /// </summary>
        [Obsolete("EDRAM is no longer a supported feature on Intel platforms")]
        bool IsEdRamEnabled { get; }

        /// <summary>
        /// Family and model here match ProcessorDesignation, which pairs the two for lookups keyed
        /// on both.
        /// </summary>
        ProcessorFamily ProcessorFamily { get; }
        ProcessorModel ProcessorModel { get; }

        KeyValuePair<ProcessorFamily, ProcessorModel> ProcessorDesignation { get; }
        /// <summary>
        /// Per-core view of the platform; the counts below give physical totals split by core type.
        /// </summary>
        IPlatformCores Cores { get; }
        /// <summary>
        /// On a hybrid part P-cores and E-cores are counted separately; NumPhysicalCores gives the
        /// overall total.
        /// </summary>
        uint NumPhysicalPCores { get; }
        uint NumPhysicalECores { get; }
        /// <summary>
        /// Number of turbo ratio bins that overclocking may set.
        /// </summary>
        int NumAllowedOCTurboBins { get; }
        uint NumPhysicalCores { get; }

        /// <summary>
        /// True when the processor mixes core architectures, so per-core settings may differ by
        /// core type.
        /// </summary>
        bool IsHybridArchitecture { get; }

        bool IsAVXDisabled { get; }
        bool IsAVX512Disabled { get; }
        /// <summary>
        /// When true, writes that lower voltage can fail with WriteResult.UndervoltProtection.
        /// </summary>
        bool IsUnderVoltProtectionEnabled { get; }
        SystemCompatibility SystemCompatibilityFlags { get; }

        /// <summary>
        /// Interface for getting the CPU's microcode version.
        /// </summary>
        long MicrocodeUpdate { get; }

        /// <summary>
        /// Settable, unlike most flags here, so the value can change after Initialize.
        /// </summary>
        bool FavoredCoreSupported { get; set; }

        /// <summary>
        /// Determines if HWP is enabled.
        /// </summary>
        bool HwpEnabled { get; set; }
        /// <summary>
        /// Determines if HWP interrupts are enabled.
        /// </summary>
        bool HwpInterruptEnabled { get; }

        /// <summary>
        /// Determines if Dynamic Memory Boost (Advanced Memory Boost/RealTime Memory Performance) is enabled
        /// </summary>
        bool IsRealTimeMemoryEnabled { get; set; }
        /// <summary>
        /// Determines if Dynamic Memory Boost (Advanced Memory Boost/RealTime Memory Performance) over MMIO path is enabled
        /// Used for systems without a MHC.
        /// </summary>
        bool IsRealTimeMemoryMMIOEnabled { get; set; }

        /// <summary>
        /// Lowest IPF version the IPF write path needs; compare it with GetInstalledIpfVersion
        /// before using that path.
        /// </summary>
        string GetMinSupportedIpfVersion { get; }

        /// <summary>
        /// Reports the version of IPF on the system.
        /// </summary>
        string GetInstalledIpfVersion { get; }

        /// <summary>
        /// Reports the version of File Provider used on the system
        /// </summary>
        string GetProviderVersion { get; }

        /// <summary>
        /// Constants for the detected processor, fixed for the session.
        /// </summary>
        ProcessorInfoEntry ProcessorConstants { get; }
        /// <summary>
        /// Returns the maximum number of Memory Frequency Points supported by the System
        /// </summary>
        int MaxMemoryFrequencyPoints { get; }
        /// <summary>
        /// Returns the number of memory channels enabled in hardware
        /// </summary>
        int MaxMemoryChannels { get; }
        /// <summary>
        /// This flag is to tell us if we are in FLL OC mode or not. If true means platform is in locked state.
        /// </summary>
        [Obsolete("FLL OC Mode no longer exists on Intel(R) platforms")]
        bool IsFllOcMode { get; }

        /// <summary>
        /// Should be called to connect the device and initialize the platform information
        /// </summary>
        void Initialize();

    }
}
