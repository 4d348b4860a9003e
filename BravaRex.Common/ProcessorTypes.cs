using System.Collections.Generic;

namespace BravaRex.Common
{
    /// <summary>
    /// Processor generations, oldest first, so that a generation compares as at least another.
    /// </summary>
    public enum ProcessorFamily
    {
        Unknown,
        Clarkdale,
        RaptorLake,
        MeteorLake,
        ArrowLake
    }

    public static class ProcessorFamilyFlags
    {
        public const ProcessorFamily Family23_MeteorLake = ProcessorFamily.MeteorLake;
    }

    public enum ProcessorModel
    {
        Unknown,
        ArrowLakeS,
        ArrowLakeM,
        ArrowLakeMAdvanced
    }

    /// <summary>
    /// The kind of a core. A hybrid part has performance cores (also named Core and GoldenCove
    /// by the callers) and efficient cores (Atom, ECore); a part of one kind has only the first.
    /// </summary>
    public enum CoreArchitecture
    {
        Core = 0,
        Performance = Core,
        GoldenCove = Core,
        Atom = 1,
        Efficient = Atom,
        ECore = Atom
    }

    /// <summary>
    /// One logical processor: its index among all logical processors, the physical core it
    /// belongs to (overall and among the cores of its kind), the tile (module) holding that core,
    /// and its APIC id.
    /// </summary>
    public class CoreInformation
    {
        public CoreArchitecture Arch { get; set; }
        public int LogicalCoreIndex { get; set; }
        public int PhysicalCoreIndex { get; set; }
        public int ArchPhysicalCoreIndex { get; set; }
        public int Tile { get; set; }
        public int ApicId { get; set; }
    }

    /// <summary>
    /// The logical processors of the platform; PhysicalCores holds the first logical processor of
    /// each physical core, and bit n of CoreDisableMask is set when physical core n is disabled.
    /// </summary>
    public interface IPlatformCores : IEnumerable<CoreInformation>
    {
        ulong CoreDisableMask { get; }
        IEnumerable<CoreInformation> PhysicalCores { get; }
    }

    public enum CpuIdLeaf
    {
        Leaf00 = 0,
        Leaf01 = 1
    }
}

namespace BravaRex.Common.Structs
{
    /// <summary>
    /// The four registers one CPUID leaf returns.
    /// </summary>
    public struct CpuidInfo
    {
        public uint Eax { get; set; }
        public uint Ebx { get; set; }
        public uint Ecx { get; set; }
        public uint Edx { get; set; }
    }
}

namespace BravaRex.Common
{
    /// <summary>
    /// What each known processor supports, by family and model; the engine and the client look
    /// parts up here.
    /// </summary>
    public static class ProcessorInfo
    {
        public static Dictionary<ProcessorFamily, Dictionary<ProcessorModel, ProcessorInfoEntry>> Entries { get; } =
            new Dictionary<ProcessorFamily, Dictionary<ProcessorModel, ProcessorInfoEntry>>
            {
                {
                    ProcessorFamily.ArrowLake, new Dictionary<ProcessorModel, ProcessorInfoEntry>
                    {
                        {
                            ProcessorModel.ArrowLakeS, new ProcessorInfoEntry
                            {
                                PlatformType = PlatformType.Desktop, IsClient = true, SupportsAVX2Instructions = true,
                                SupportsPerCoreRatios = true, SupportsFavoredCoreRatio = true, SupportsSpeedOptimizer = true,
                                MaxTurboRatioBuckets = 8, MemoryFrequencyPointsCount = 4
                            }
                        },
                        {
                            ProcessorModel.ArrowLakeM, new ProcessorInfoEntry
                            {
                                PlatformType = PlatformType.Mobile, IsClient = true, SupportsAVX2Instructions = true,
                                SupportsPerCoreRatios = true, SupportsFavoredCoreRatio = true, SupportsSpeedOptimizer = true,
                                MaxTurboRatioBuckets = 8, MemoryFrequencyPointsCount = 4
                            }
                        }
                    }
                }
            };

        /// <summary>
        /// What a processor generation supports, fixed for the part.
        /// </summary>
        public class ProcessorInfoEntry
        {
            public PlatformType PlatformType { get; set; }
            public bool IsClient { get; set; }
            public bool IsServer { get; set; }
            public bool SupportsAVX2Instructions { get; set; }
            public bool SupportsAVX512Instructions { get; set; }
            public bool SupportsAVXDisable { get; set; }
            public bool SupportsAVX512Disable { get; set; }
            public bool SupportsFIVR { get; set; }
            public bool SupportsFavoredCoreRatio { get; set; }
            public bool SupportsPerCoreRatios { get; set; }
            public bool SupportsPerCoreVoltage { get; set; }
            public bool SupportsPCoreBucketing { get; set; }
            public bool SupportsPerPointVoltageOffset { get; set; }
            public bool SupportsSpeedOptimizer { get; set; }
            public bool SupportsThermalVelocityBoost { get; set; }
            public bool SupportsVFCurve { get; set; }
            public uint MaxTurboRatioBuckets { get; set; }
            public int MemoryFrequencyPointsCount { get; set; }
        }
    }
}
