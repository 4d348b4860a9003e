using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.Common
{
    /// <summary>
    /// The tuning control ids and the groups the engine treats alike. The single ids and the
    /// turbo ratio limits are the ids the code and XtuMetadata's KnobMetadata.xml name; the
    /// per-core families are numbered in blocks of 100 from 20000, index n of a list being core
    /// (or active-core count, or point) n. P-core lists hold 8 ids and E-core lists 16, the most a
    /// desktop part has. XMP ids are 0xB0 ss pp cc (slot, profile, XmpControls) and memory-point
    /// timing ids 0xB1 00 tt cc (point, RealTimeMemoryControls).
    /// </summary>
    public static class ControlIdHelper
    {
        /// <summary>
        /// The fields of an XMP profile that can be read and edited. Frequency and
        /// FrequencyControl are other names of FrequencyMT.
        /// </summary>
        public enum XmpControls
        {
            FrequencyMT,
            Frequency = FrequencyMT,
            FrequencyControl = FrequencyMT,
            VoltageVDD,
            VoltageVDDQ,
            VoltageVDD2,
            VoltageVPP,
            TimingCL,
            TimingtRAS,
            TimingtRCD,
            TimingtRCDmin,
            TimingtRPmin,
            TimingtRCmin,
            TimingtRFCmin,
            TimingtRFCminX,
            TimingtRFCminSamebank,
            TimingtCCD_Lmin,
            TimingtWR,
            TimingtWRmin,
            TimingtRRDLR,
            TimingtRRDDS,
            TimingtFAW,
            TimingtRRDSG,
            TimingtRRDDLx2,
            TimingtRRDDLx4,
            TimingtRRDDLx8,
            TimingtODT_RTT_ON_RTT_OFF
        }

        /// <summary>
        /// The values each memory point (SAGV point) of real-time memory tuning sets.
        /// </summary>
        public enum RealTimeMemoryControls
        {
            Frequency,
            TimingCL,
            TimingtRCD,
            TimingtRP,
            TimingtRAS
        }

        private const uint XmpTag = 0xB0000000;
        private const uint MemoryPointTag = 0xB1000000;
        private const uint TagMask = 0xFF000000;

        // Single controls.
        public const uint Disabled = 0;
        public const uint StaticOffset = 1;
        public const uint Platform2Limit = 47;
        public const uint Platform1Limit = 48;
        public const uint RingRatioLimit = 76;
        public const uint CoreVoltageOffset = 34;
        public const uint CPUMaximumCurrentLimit = 102;
        public const uint EnhancedTVB = 250;
        public const uint MemoryPointSelector = 10011;
        public const uint AVX2VoltageOffset = 22700;
        public const uint AVX512VoltageOffset = 22701;
        public const uint TVBEnhanceDisableControlId = 22702;

        /// <summary>
        /// Not a control: the OC mailbox field whose value is nonzero when E-core turbo targets
        /// may be set (IOcMailboxAccess field ids, not control ids).
        /// </summary>
        public const uint OCMailboxBitCrossClusterControl = 0x40;

        /// <summary>Turbo ratio limit for 1 to 8 active P-cores.</summary>
        public static IReadOnlyList<uint> CoreMaxTurboRatio { get; } = new uint[] { 29, 30, 31, 32, 42, 43, 96, 97 };
        public static IReadOnlyList<uint> ProcessorCoreRatioLimit { get; } = Block(20000, 8);
        public static IReadOnlyList<uint> EfficientCoreRatioLimits { get; } = Block(20100, 16);
        public static IReadOnlyList<uint> ProcessorCoreVoltageOverride { get; } = Block(20200, 8);
        public static IReadOnlyList<uint> ProcessorCoreVoltageOffset { get; } = Block(20300, 8);
        public static IReadOnlyList<uint> ProcessorCoreVoltageMode { get; } = Block(20400, 8);
        public static IReadOnlyList<uint> EfficientCoreVoltageOverrides { get; } = Block(20500, 16);
        public static IReadOnlyList<uint> EfficientCoreVoltageOffsets { get; } = Block(20600, 16);
        public static IReadOnlyList<uint> EfficientCoreVoltageModes { get; } = Block(20700, 16);
        /// <summary>Turbo ratio limit for 1 to 16 active E-cores.</summary>
        public static IReadOnlyList<uint> EfficientCoreMaxTurboRatio { get; } = Block(20800, 16);
        /// <summary>TVB temperature thresholds and ratio offsets by active P-core count.</summary>
        public static IReadOnlyList<uint> TVBTemperature { get; } = Block(21000, 8);
        public static IReadOnlyList<uint> TVBRatioOffset { get; } = Block(21100, 8);
        public static IReadOnlyList<uint> TVBTemperature2 { get; } = Block(21200, 8);
        public static IReadOnlyList<uint> TVBRatioOffset2 { get; } = Block(21300, 8);
        /// <summary>TVB thresholds and offsets per P-core, then per E-core.</summary>
        public static IReadOnlyList<uint> ProcessorCoreTVBTemperature { get; } = Block(21400, 8);
        public static IReadOnlyList<uint> ProcessorCoreTVBRatioOffset { get; } = Block(21500, 8);
        public static IReadOnlyList<uint> ProcessorCoreTVBTemperature2 { get; } = Block(21600, 8);
        public static IReadOnlyList<uint> ProcessorCoreTVBRatioOffset2 { get; } = Block(21700, 8);
        public static IReadOnlyList<uint> ProcessorECoreTVBTemperature { get; } = Block(21800, 16);
        public static IReadOnlyList<uint> ProcessorECoreTVBRatioOffset { get; } = Block(21900, 16);
        public static IReadOnlyList<uint> ProcessorECoreTVBTemperature2 { get; } = Block(22000, 16);
        public static IReadOnlyList<uint> ProcessorECoreTVBRatioOffset2 { get; } = Block(22100, 16);
        /// <summary>The 15 points of the core V/F curve: ratio, core and cache voltage offset.</summary>
        public static IReadOnlyList<uint> CoreVFPointRatio { get; } = Block(22200, 15);
        public static IReadOnlyList<uint> CoreVFPointVoltageOffset { get; } = Block(22300, 15);
        public static IReadOnlyList<uint> CacheVFPointVoltageOffset { get; } = Block(22400, 15);
        public static IReadOnlyList<uint> ProcessorCoreParking { get; } = Block(22500, 8);
        public static IReadOnlyList<uint> ProcessorECoreParking { get; } = Block(22600, 16);

        /// <summary>
        /// The read-only controls the engine computes from others (DerivedControls): maximum
        /// non-turbo clock, maximum turbo clock and maximum graphics turbo clock.
        /// </summary>
        public static IReadOnlyList<uint> DerivedControls { get; } = new uint[] { 0xD0000000u, 0xD0000002u, 0xD0000004u };

        /// <summary>Override and mode ids of one voltage: a domain's, or one core's.</summary>
        public class VoltageControlSet
        {
            public VoltageControlSet(uint overrideId, uint offsetId, uint modeId)
            {
                OverrideId = overrideId;
                OffsetId = offsetId;
                ModeId = modeId;
            }

            public uint OverrideId { get; }
            public uint OffsetId { get; }
            public uint ModeId { get; }
        }

        /// <summary>Core (2, 34, 88), graphics (81, 83, 82) and cache (77, 79, 78) voltages.</summary>
        public static IEnumerable<VoltageControlSet> PackageVoltageControls { get; } = new[]
        {
            new VoltageControlSet(2, 34, 88),
            new VoltageControlSet(81, 83, 82),
            new VoltageControlSet(77, 79, 78)
        };

        public static IEnumerable<VoltageControlSet> PerformanceCoreVoltageControls { get; } =
            Enumerable.Range(0, 8).Select(i => new VoltageControlSet(ProcessorCoreVoltageOverride[i], ProcessorCoreVoltageOffset[i], ProcessorCoreVoltageMode[i])).ToList();

        public static IEnumerable<VoltageControlSet> EfficientCoreVoltageControls { get; } =
            Enumerable.Range(0, 16).Select(i => new VoltageControlSet(EfficientCoreVoltageOverrides[i], EfficientCoreVoltageOffsets[i], EfficientCoreVoltageModes[i])).ToList();

        public static IEnumerable<uint> VoltageModeControls { get; } =
            PackageVoltageControls.Select(s => s.ModeId).Concat(ProcessorCoreVoltageMode).Concat(EfficientCoreVoltageModes).ToList();

        public static IEnumerable<uint> VoltageOffsetControls { get; } =
            new uint[] { 34, 79, 83, 85, 112, 10003, 32003, AVX2VoltageOffset, AVX512VoltageOffset }
                .Concat(ProcessorCoreVoltageOffset).Concat(EfficientCoreVoltageOffsets).ToList();

        /// <summary>
        /// The voltage offsets, the V/F points' included: the controls that lower a voltage, which
        /// the platform may refuse while under-volt protection is on.
        /// </summary>
        public static IEnumerable<uint> UndervoltProtectedControls { get; } =
            VoltageOffsetControls.Concat(CoreVFPointVoltageOffset).Concat(CacheVFPointVoltageOffset).ToList();

        /// <summary>Per-core families remapped together when cores are disabled.</summary>
        public static IEnumerable<IEnumerable<uint>> PerCorePerformanceCoreControlIdLists { get; } = new[]
        {
            ProcessorCoreRatioLimit, ProcessorCoreVoltageOverride, ProcessorCoreVoltageOffset, ProcessorCoreVoltageMode,
            ProcessorCoreTVBTemperature, ProcessorCoreTVBRatioOffset, ProcessorCoreTVBTemperature2, ProcessorCoreTVBRatioOffset2,
            ProcessorCoreParking
        };

        public static IEnumerable<IEnumerable<uint>> PerCoreECoreControlIdLists { get; } = new[]
        {
            EfficientCoreRatioLimits, EfficientCoreVoltageOverrides, EfficientCoreVoltageOffsets, EfficientCoreVoltageModes,
            ProcessorECoreTVBTemperature, ProcessorECoreTVBRatioOffset, ProcessorECoreTVBTemperature2, ProcessorECoreTVBRatioOffset2
        };

        /// <summary>XMP fields stored as times, whose value in clocks follows the frequency.</summary>
        public static IEnumerable<XmpControls> FrequencyDependentXMPControls { get; } = new[]
        {
            XmpControls.TimingCL, XmpControls.TimingtRAS, XmpControls.TimingtRCD, XmpControls.TimingtRCDmin,
            XmpControls.TimingtRPmin, XmpControls.TimingtRCmin, XmpControls.TimingtRFCmin, XmpControls.TimingtRFCminSamebank,
            XmpControls.TimingtWR, XmpControls.TimingtFAW, XmpControls.TimingtRRDSG, XmpControls.TimingtRRDDLx2,
            XmpControls.TimingtRRDDLx4, XmpControls.TimingtRRDDLx8, XmpControls.TimingtRRDDS, XmpControls.TimingtRRDLR,
            XmpControls.TimingtCCD_Lmin
        };

        private const int XmpSlots = 4;
        private const int XmpProfiles = 5;
        private const int MemoryPoints = 4;

        public static IEnumerable<uint> RealTimeMemoryControlsList { get; } =
            Enumerable.Range(0, MemoryPoints).SelectMany(t => Enum.GetValues(typeof(RealTimeMemoryControls)).Cast<RealTimeMemoryControls>().Select(c => MemoryPointTag | ((uint)t << 8) | (uint)c)).ToList();

        /// <summary>
        /// The pseudo controls written to every device around each activation: override voltage
        /// enable, dynamic V/F offset and dynamic V/F guardband.
        /// </summary>
        public static bool IsBroadcastControl(uint controlId)
        {
            return controlId >= 0xE0000002u && controlId <= 0xE0000004u;
        }

        public static bool IsTurboRatioControl(uint controlId)
        {
            return CoreMaxTurboRatio.Contains(controlId);
        }

        public static bool IsEfficientCoreTurboRatioControl(uint controlId)
        {
            return EfficientCoreMaxTurboRatio.Contains(controlId);
        }

        public static bool IsPerCoreRatioControl(uint controlId)
        {
            return ProcessorCoreRatioLimit.Contains(controlId) || EfficientCoreRatioLimits.Contains(controlId);
        }

        /// <summary>
        /// The ratio controls of the cores: turbo ratio limits by active-core count and per-core
        /// ratio limits, of both core kinds.
        /// </summary>
        public static bool IsCoreRatioControl(uint controlId)
        {
            return IsTurboRatioControl(controlId) || IsEfficientCoreTurboRatioControl(controlId) || IsPerCoreRatioControl(controlId);
        }

        public static bool IsPercoreVoltageControl(uint controlId)
        {
            return IsPerCoreVoltageOffsetControl(controlId) || IsPerCoreVoltageOverrideControl(controlId);
        }

        public static bool IsPerCoreVoltageOffsetControl(uint controlId)
        {
            return ProcessorCoreVoltageOffset.Contains(controlId) || EfficientCoreVoltageOffsets.Contains(controlId);
        }

        public static bool IsPerCoreVoltageOverrideControl(uint controlId)
        {
            return ProcessorCoreVoltageOverride.Contains(controlId) || EfficientCoreVoltageOverrides.Contains(controlId);
        }

        public static bool IsSoloVoltageOverrideControl(uint controlId)
        {
            return PackageVoltageControls.Any(s => s.OverrideId == controlId);
        }

        /// <summary>
        /// Controls that set a clock: the base clocks, ratios, ratio limits and AVX ratio offsets.
        /// </summary>
        public static bool IsPerformanceControl(uint controlId)
        {
            return controlId == 0 || controlId == 1 || controlId == 32005 || controlId == 59 || controlId == RingRatioLimit
                || controlId == 114 || controlId == 115 || controlId == 10010 || controlId == 287 || controlId == 288
                || controlId == 0xD0000005 || controlId == 0xD0000006
                || IsTurboRatioControl(controlId) || IsEfficientCoreTurboRatioControl(controlId) || IsPerCoreRatioControl(controlId);
        }

        public static bool IsTvbControl(uint controlId)
        {
            return controlId == EnhancedTVB
                || new[] { TVBTemperature, TVBRatioOffset, TVBTemperature2, TVBRatioOffset2 }.Any(l => l.Contains(controlId))
                || TryGetPerCCPTvbControlInformation(controlId, out _, out _);
        }

        /// <summary>
        /// For a per-core TVB id, the index of its core among the cores of its kind.
        /// </summary>
        public static bool TryGetPerCCPTvbControlInformation(uint controlId, out int coreIndex, out CoreArchitecture arch)
        {
            foreach (var list in new[] { ProcessorCoreTVBTemperature, ProcessorCoreTVBRatioOffset, ProcessorCoreTVBTemperature2, ProcessorCoreTVBRatioOffset2 })
            {
                coreIndex = IndexIn(list, controlId);
                if (coreIndex >= 0)
                {
                    arch = CoreArchitecture.Performance;
                    return true;
                }
            }

            foreach (var list in new[] { ProcessorECoreTVBTemperature, ProcessorECoreTVBRatioOffset, ProcessorECoreTVBTemperature2, ProcessorECoreTVBRatioOffset2 })
            {
                coreIndex = IndexIn(list, controlId);
                if (coreIndex >= 0)
                {
                    arch = CoreArchitecture.Efficient;
                    return true;
                }
            }

            coreIndex = -1;
            arch = CoreArchitecture.Performance;
            return false;
        }

        /// <summary>
        /// On a locked part only these controls are offered: the power and current limits can be
        /// tuned, the clocks only read.
        /// </summary>
        public static Dictionary<string, List<uint>> GetLockedPartControlsAllowlist()
        {
            return new Dictionary<string, List<uint>>
            {
                { "Tunable", new List<uint> { Platform2Limit, Platform1Limit, 49, CPUMaximumCurrentLimit } },
                { "ReadOnly", new List<uint> { 0, 1, 32005 }.Concat(CoreMaxTurboRatio).ToList() }
            };
        }

        public static bool IsXmpControl(uint controlId)
        {
            return (controlId & TagMask) == XmpTag;
        }

        public static uint GetXmpControlId(XmpControls control, uint profileIndex, uint slotIndex)
        {
            return XmpTag | (slotIndex << 16) | (profileIndex << 8) | (uint)control;
        }

        public static void ParseXmpControlId(uint controlId, out uint profileIndex, out uint slotIndex, out XmpControls control)
        {
            profileIndex = GetProfileFromXmpControlId(controlId);
            slotIndex = GetSlotFromXmpControlId(controlId);
            control = GetControlFromXmpControlId(controlId);
        }

        public static uint GetSlotFromXmpControlId(uint controlId)
        {
            return (controlId >> 16) & 0xFF;
        }

        public static uint GetProfileFromXmpControlId(uint controlId)
        {
            return (controlId >> 8) & 0xFF;
        }

        public static XmpControls GetControlFromXmpControlId(uint controlId)
        {
            return (XmpControls)(controlId & 0xFF);
        }

        /// <summary>
        /// Every XMP id a module can have: each field of each profile of each slot.
        /// </summary>
        public static IEnumerable<uint> GetXmpControls()
        {
            var controls = Enum.GetValues(typeof(XmpControls)).Cast<XmpControls>().Distinct().ToList();
            for (uint slot = 0; slot < XmpSlots; slot++)
            {
                for (uint profile = 0; profile < XmpProfiles; profile++)
                {
                    foreach (XmpControls control in controls)
                    {
                        yield return GetXmpControlId(control, profile, slot);
                    }
                }
            }
        }

        public static bool IsMemoryPointTimingControl(uint controlId)
        {
            return (controlId & TagMask) == MemoryPointTag;
        }

        /// <summary>
        /// The frequency control of each memory point, in point order.
        /// </summary>
        public static IReadOnlyList<uint> MemoryPointFrequencies { get; } =
            Enumerable.Range(0, MemoryPoints).Select(t => MemoryPointTag | ((uint)t << 8) | (uint)RealTimeMemoryControls.Frequency).ToList();

        public static bool IsMemoryPointFrequencyControl(string controlId)
        {
            return uint.TryParse(controlId, out uint id) && MemoryPointFrequencies.Contains(id);
        }

        public static void ParseMemoryPointTimingControlId(uint controlId, out RealTimeMemoryControls control, out uint tValue)
        {
            control = (RealTimeMemoryControls)(controlId & 0xFF);
            tValue = (controlId >> 8) & 0xFF;
        }

        /// <summary>
        /// How logs name a control: its id in decimal and hexadecimal. The display names live in
        /// XtuMetadata, which this library cannot reference.
        /// </summary>
        public static string ControlIdToString(uint controlId)
        {
            return string.Format("{0} (0x{0:X})", controlId);
        }

        public static string ControlIdToControlName(uint controlId)
        {
            return ControlIdToString(controlId);
        }

        private static uint[] Block(uint first, int count)
        {
            return Enumerable.Range(0, count).Select(i => first + (uint)i).ToArray();
        }

        private static int IndexIn(IReadOnlyList<uint> list, uint controlId)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == controlId)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// The controls the GUI makes of several others: the voltage offset and the frequency of each
    /// V/F curve point.
    /// </summary>
    public enum CompoundControlId : uint
    {
        CurveOffsetPerPointV = 0xD0000005u,
        CurveOffsetPerPointF = 0xD0000006u
    }
}
