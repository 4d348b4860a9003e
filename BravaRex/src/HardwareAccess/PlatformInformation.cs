/*
 * Gathers the platform facts the rest of the program reads through IPlatformInformation. The
 * constructor sets an empty core list and default processor constants, so the properties work
 * before Initialize or without it. Initialize maps the IPF connection status to compatibility
 * flags and stops unless the status is OK. It then reads counts and feature switches from
 * Platform.SOC nodes, identifies the processor through the CPUID reader and the Entries table, and
 * queries the OC mailbox. Last, it builds the core layout with PlatformCores.Build. Several
 * capability properties are fixed constants rather than read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using static BravaRex.Common.ProcessorInfo;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// What the platform is, read once by Initialize: the connection state and versions of the
    /// platform framework (IPF), the core counts and features from its Platform.SOC nodes, the
    /// processor from CPUID, and whether it can be overclocked from the OC mailbox. Without a
    /// working IPF connection only SystemCompatibilityFlags says anything.
    /// </summary>
    public class PlatformInformation : IPlatformInformation
    {
        private readonly IIpfService ipf;
        private readonly IOcMailboxAccess mailbox;
        private readonly ICpuidInfoAccess cpuid;

        public PlatformInformation(IIpfService ipf, IOcMailboxAccess mailbox, ICpuidInfoAccess cpuid)
        {
            this.ipf = ipf;
            this.mailbox = mailbox;
            this.cpuid = cpuid;
            ProcessorConstants = new ProcessorInfoEntry();
            Cores = new PlatformCores(new List<CoreInformation>());
        }

        public bool IsEngineeringSample { get; private set; }
        public bool IsUnlockedPart { get; private set; }
        public bool EistIsEnabled { get; private set; }
        public bool TurboIsEnabled { get; private set; }
        public bool OverclockingIsEnabled { get; private set; }
        /// <summary>
        /// These four answers are constants, whatever the platform reports.
        /// </summary>
        public bool IsConfigTdpSupported => false;
        public bool IsMemoryRatioMultiplierSupported => true;
        public bool IsEdRamEnabled => false;
        public bool IsFllOcMode => false;
        public ProcessorFamily ProcessorFamily { get; private set; }
        public ProcessorModel ProcessorModel { get; private set; }
        public KeyValuePair<ProcessorFamily, ProcessorModel> ProcessorDesignation => new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily, ProcessorModel);
        public IPlatformCores Cores { get; private set; }
        public uint NumPhysicalPCores { get; private set; }
        public uint NumPhysicalECores { get; private set; }
        /// <summary>
        /// The bins are capped by both the P-core count and the number of core turbo ratio
        /// controls. With 8 P-cores and 6 such controls the result is 6.
        /// </summary>
        public int NumAllowedOCTurboBins => (int)Math.Min(NumPhysicalPCores, (uint)ControlIdHelper.CoreMaxTurboRatio.Count);
        public uint NumPhysicalCores => NumPhysicalPCores + NumPhysicalECores;
        /// <summary>
        /// Hybrid only when both kinds of core exist. A part with only P-cores, or only E-cores, is
        /// not hybrid.
        /// </summary>
        public bool IsHybridArchitecture => NumPhysicalPCores > 0 && NumPhysicalECores > 0;
        public bool IsAVXDisabled { get; private set; }
        public bool IsAVX512Disabled { get; private set; }
        public bool IsUnderVoltProtectionEnabled { get; private set; }
        public SystemCompatibility SystemCompatibilityFlags { get; private set; }
        public long MicrocodeUpdate { get; private set; }
        /// <summary>
        /// FavoredCoreSupported, HwpEnabled and the two real-time memory flags have public setters,
        /// so other code can change them after Initialize.
        /// </summary>
        public bool FavoredCoreSupported { get; set; }
        public bool HwpEnabled { get; set; }
        public bool HwpInterruptEnabled { get; private set; }
        public bool IsRealTimeMemoryEnabled { get; set; }
        public bool IsRealTimeMemoryMMIOEnabled { get; set; }
        public string GetMinSupportedIpfVersion => ipf.MinSupportedIpfVersion;
        public string GetInstalledIpfVersion => ipf.InstalledIpfVersion;
        public string GetProviderVersion => ipf.ProviderVersion;
        public ProcessorInfoEntry ProcessorConstants { get; private set; }
        public int MaxMemoryFrequencyPoints => ProcessorConstants.MemoryFrequencyPointsCount;
        public int MaxMemoryChannels { get; private set; }

        public void Initialize()
        {
            // Set before the status check, so even a failed connection reports a reason.
            SystemCompatibilityFlags = CompatibilityOf(ipf.IpfStatus);
            if (ipf.IpfStatus != IpfConnectionStatus.IPF_CONNECTION_OK)
            {
                Log.LogWarning("Platform information: IPF status {0}, flags {1}", ipf.IpfStatus, SystemCompatibilityFlags);
                return;
            }

            try
            {
                // The reads run in this order. If one throws, values read before it stay set and
                // the later ones keep their defaults.
                NumPhysicalPCores = ipf.GetUintValue("Platform.SOC.Info.PCoreCount");
                NumPhysicalECores = ipf.GetUintValue("Platform.SOC.Info.ECoreCount");
                uint threads = ipf.GetUintValue("Platform.SOC.Info.ThreadCount");
                IsEngineeringSample = ipf.GetBoolValue("Platform.SOC.Info.EngineeringSample");
                MicrocodeUpdate = ipf.GetIntValue("Platform.SOC.Info.Microcode");
                EistIsEnabled = ipf.GetBoolValue("Platform.SOC.Features.Eist");
                TurboIsEnabled = ipf.GetBoolValue("Platform.SOC.Features.Turbo");
                HwpEnabled = ipf.GetBoolValue("Platform.SOC.Features.Hwp");
                HwpInterruptEnabled = ipf.GetBoolValue("Platform.SOC.Features.HwpInterrupt");
                IsUnderVoltProtectionEnabled = ipf.GetBoolValue("Platform.SOC.Features.UndervoltProtection");
                IsAVXDisabled = ipf.GetBoolValue("Platform.SOC.Features.AvxDisabled");
                IsAVX512Disabled = ipf.GetBoolValue("Platform.SOC.Features.Avx512Disabled");

                ProcessorFamily = cpuid.GetProcessorFamily();
                ProcessorModel = cpuid.GetProcessorModel();
                // A processor counts as known only when both its family and its model appear in
                // Entries. Otherwise ProcessorConstants keeps the constructor's default and the
                // flag marks the processor unknown.
                if (Entries.TryGetValue(ProcessorFamily, out var models) && models.TryGetValue(ProcessorModel, out ProcessorInfoEntry entry))
                {
                    ProcessorConstants = entry;
                }
                else
                {
                    SystemCompatibilityFlags |= SystemCompatibility.UnknownProcessor;
                }

                // A processor without the OC mailbox cannot be tuned at all; a locked one still
                // offers its limits (ControlFilter keeps those).
                if (!mailbox.IsMailboxValidForThisPlatform(OcMailboxAccess.Capabilities))
                {
                    SystemCompatibilityFlags |= SystemCompatibility.NotOverclockable;
                }

                // The part counts as unlocked when the mailbox supports ratio changes for the IA
                // core domain. Overclocking is treated as enabled exactly when the part is
                // unlocked.
                IsUnlockedPart = mailbox.RatioSupported(MailboxDomain.IA_Core);
                OverclockingIsEnabled = IsUnlockedPart;

                // Depends on ProcessorConstants, so it must run after the Entries lookup.
                FavoredCoreSupported = ProcessorConstants.SupportsFavoredCoreRatio;
                MaxMemoryChannels = (int)mailbox.ReadMailboxValue(OcMailboxAccess.NumMemoryChannels);
                // Built last, so a failure in any earlier read leaves the empty core list from the
                // constructor.
                Cores = PlatformCores.Build((int)NumPhysicalPCores, (int)NumPhysicalECores, (int)threads);
            }
            catch (Exception ex)
            {
                // Errors are logged and folded into the UnknownProcessor flag instead of being
                // thrown to the caller.
                Log.LogError(ex, "Failed to read the platform information");
                SystemCompatibilityFlags |= SystemCompatibility.UnknownProcessor;
            }
        }

        private static SystemCompatibility CompatibilityOf(IpfConnectionStatus status)
        {
            switch (status)
            {
                case IpfConnectionStatus.IPF_CONNECTION_OK:
                    return 0;
                case IpfConnectionStatus.IPF_UNSUPPORTED_VERSION:
                    return SystemCompatibility.IpfObsolete;
                case IpfConnectionStatus.IPF_REQUIRES_REBOOT:
                    return SystemCompatibility.RebootRequired;
                case IpfConnectionStatus.IPF_NOT_RUNNING:
                    return SystemCompatibility.IpfNotInstalled;
                default:
                    // Any status not listed above maps to IpfDisabled.
                    return SystemCompatibility.IpfDisabled;
            }
        }
    }

    /// <summary>
    /// The logical processors of a part: P-cores first, each with threads / cores threads when
    /// the P-cores are hyper-threaded, then the E-cores, one thread each, in tiles of four. APIC
    /// ids are 8 apart per P-core (its threads adjacent) and 2 apart per E-core, after the
    /// P-cores.
    /// </summary>
    public class PlatformCores : IPlatformCores
    {
        private readonly List<CoreInformation> cores;

        public PlatformCores(List<CoreInformation> cores)
        {
            this.cores = cores;
        }

        /// <summary>
        /// Always 0, so no core is ever reported as disabled.
        /// </summary>
        public ulong CoreDisableMask => 0;

        /// <summary>
        /// With hyper-threading several entries share a PhysicalCoreIndex. Grouping keeps the first
        /// of each, which is thread 0 of that core. A new list is built on every read.
        /// </summary>
        public IEnumerable<CoreInformation> PhysicalCores => cores.GroupBy(c => c.PhysicalCoreIndex).Select(g => g.First()).ToList();

        public static PlatformCores Build(int pCores, int eCores, int threads)
        {
            // threads minus eCores is the number of P-core threads. If it exceeds pCores, the
            // P-cores are treated as hyper-threaded. For example, 8 P, 16 E and 32 threads give
            // (32 - 16) / 8 = 2, while 24 threads give 8, which is not more than 8, so 1. Integer
            // division drops any remainder. With no P-cores the value is 1 and goes unused.
            int threadsPerPCore = pCores > 0 && threads - eCores > pCores ? (threads - eCores) / pCores : 1;
            var cores = new List<CoreInformation>();
            for (int p = 0; p < pCores; p++)
            {
                for (int t = 0; t < threadsPerPCore; t++)
                {
                    // In the 8 P, 16 E, 32-thread example, P-core p gets logical indexes 2p and 2p
                    // + 1 and APIC ids 8p and 8p + 1. Each P-core is its own tile.
                    cores.Add(new CoreInformation
                    {
                        Arch = CoreArchitecture.Performance, LogicalCoreIndex = cores.Count, PhysicalCoreIndex = p,
                        ArchPhysicalCoreIndex = p, Tile = p, ApicId = 8 * p + t
                    });
                }
            }

            for (int e = 0; e < eCores; e++)
            {
                // E-cores continue after the P-cores. In the same example they get logical indexes
                // 16 to 31, physical indexes 8 to 23, APIC ids 64, 66 up to 94, and tiles 8 to 11
                // with four E-cores in each.
                cores.Add(new CoreInformation
                {
                    Arch = CoreArchitecture.Efficient, LogicalCoreIndex = cores.Count, PhysicalCoreIndex = pCores + e,
                    ArchPhysicalCoreIndex = e, Tile = pCores + e / 4, ApicId = 8 * pCores + 2 * e
                });
            }

            return new PlatformCores(cores);
        }

        public IEnumerator<CoreInformation> GetEnumerator()
        {
            return cores.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
