/*
 * Answers processor questions from CPUID values that the IPF service reports. GetCpuidInfo looks
 * up one leaf node by name, and everything else derives from it. GetSignature takes leaf 1 EAX,
 * Designation decodes the family and model from that signature, and the per-core reader copies the
 * one reading to every core index. CpuIdWrapper turns leaf 1 ECX and EDX into named flags and a
 * coarser summary of instruction sets.
 */
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.Common.Structs;
using BravaRex.HardwareServices;
using Newtonsoft.Json.Linq;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// CPUID as the platform framework reports it: node Platform.SOC.Info.Cpuid holds one object
    /// per leaf (Leaf01, ...) with the Eax, Ebx, Ecx and Edx values, the same on every core. A
    /// leaf the framework does not report reads as zeros.
    /// </summary>
    public class CpuidInfoAccess : ICpuidInfoAccess
    {
        private readonly IIpfService ipf;

        public CpuidInfoAccess(IIpfService ipf)
        {
            this.ipf = ipf;
        }

        public CpuidInfo GetCpuidInfo(int coreIndex, CpuIdLeaf leaf, int subleaf)
        {
            // The key is "Leaf" followed by the leaf number as two uppercase hex digits, so leaf 1
            // gives "Leaf01" and leaf 0x1A gives "Leaf1A". coreIndex and subleaf play no part in
            // the lookup.
            JToken registers = ipf.GetIpfNode("Platform.SOC.Info.Cpuid")[string.Format("Leaf{0:X2}", (int)leaf)];
            // A leaf missing from the node yields a default CpuidInfo instead of an exception.
            return registers == null
                ? new CpuidInfo()
                : new CpuidInfo { Eax = (uint)registers["Eax"], Ebx = (uint)registers["Ebx"], Ecx = (uint)registers["Ecx"], Edx = (uint)registers["Edx"] };
        }

        /// <summary>
        /// Leaf 1 EAX without the stepping (bits 3:0).
        /// </summary>
        public uint GetSignature()
        {
            // For example, EAX 0x000C0662 gives 0x000C0660.
            return GetCpuidInfo(0, CpuIdLeaf.Leaf01, 0).Eax & ~0xFu;
        }

        public Dictionary<int, CpuidInfo> ReadAllPerCoreCpuInfo(CpuIdLeaf leaf, int subleaf)
        {
            CpuidInfo info = GetCpuidInfo(0, leaf, subleaf);
            // The one reading is keyed 0 to CoreCount - 1. A core count of zero gives an empty
            // dictionary.
            return Enumerable.Range(0, (int)ipf.CoreCount).ToDictionary(core => core, core => info);
        }

        /// <summary>
        /// The kind of each core the framework counts: the P-cores, then the E-cores.
        /// </summary>
        public CoreArchitecture[] ReadAllPerCoreArchitecture()
        {
            uint pCores = ipf.GetUintValue("Platform.SOC.Info.PCoreCount");
            uint eCores = ipf.GetUintValue("Platform.SOC.Info.ECoreCount");
            // For example, 8 P-cores and 16 E-cores give 24 entries: indexes 0 to 7 Performance
            // and 8 to 23 Efficient. This is the same order PlatformCores.Build uses for physical
            // cores.
            return Enumerable.Repeat(CoreArchitecture.Performance, (int)pCores).Concat(Enumerable.Repeat(CoreArchitecture.Efficient, (int)eCores)).ToArray();
        }

        public ProcessorFamily GetProcessorFamily()
        {
            // Each call decodes the signature again, which reads the IPF node again.
            return Designation().Key;
        }

        public ProcessorModel GetProcessorModel()
        {
            return Designation().Value;
        }

        public string GetBrandString()
        {
            return ipf.GetStringValue("Platform.SOC.Info.BrandString");
        }

        /// <summary>
        /// Family 6 parts by display model (extended model and model of the signature).
        /// </summary>
        private KeyValuePair<ProcessorFamily, ProcessorModel> Designation()
        {
            uint signature = GetSignature();
            // The family is bits 11:8. The model joins the extended model (bits 19:16, moved to
            // 7:4) with the model (bits 7:4, moved to 3:0). For signature 0x000C0660 the family is
            // 6 and the model is 0xC0 | 0x6 = 0xC6, which is ArrowLakeS. The extended family is
            // never looked at.
            uint family = (signature >> 8) & 0xF;
            uint model = ((signature >> 12) & 0xF0) | ((signature >> 4) & 0xF);
            if (family == 6)
            {
                switch (model)
                {
                    case 0xC6:
                        return new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.ArrowLake, ProcessorModel.ArrowLakeS);
                    case 0xC5:
                        return new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.ArrowLake, ProcessorModel.ArrowLakeM);
                    case 0xAA:
                    case 0xAC:
                        return new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.MeteorLake, ProcessorModel.Unknown);
                    case 0xB7:
                    case 0xBA:
                    case 0xBF:
                        return new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.RaptorLake, ProcessorModel.Unknown);
                }
            }

            // Any other family, or a family 6 model not listed, gives Unknown for both parts.
            return new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.Unknown, ProcessorModel.Unknown);
        }
    }

    /// <summary>
    /// Names the feature bits of CPUID leaf 1.
    /// </summary>
    public static class CpuIdWrapper
    {
        [System.Flags]
        public enum ProcessorInstructionSets
        {
            MMX = 1 << 0,
            SSE = 1 << 1,
            SSE2 = 1 << 2,
            SSE3 = 1 << 3,
            SSSE3 = 1 << 4,
            SSE41 = 1 << 5,
            SSE42 = 1 << 6,
            AES = 1 << 7,
            AVX = 1 << 8,
            FMA3 = 1 << 9
        }

        /// <summary>Leaf 1 EDX bits.</summary>
        [System.Flags]
        public enum EdxProcessorFeatureFlags : uint
        {
            Fpu = 1u << 0, Vme = 1u << 1, De = 1u << 2, Pse = 1u << 3, Tsc = 1u << 4, Msr = 1u << 5, Pae = 1u << 6,
            Mce = 1u << 7, Cx8 = 1u << 8, Apic = 1u << 9, Sep = 1u << 11, Mtrr = 1u << 12, Pge = 1u << 13, Mca = 1u << 14,
            Cmov = 1u << 15, Pat = 1u << 16, Pse36 = 1u << 17, Clfsh = 1u << 19, Ds = 1u << 21, Acpi = 1u << 22,
            Mmx = 1u << 23, Fxsr = 1u << 24, Sse = 1u << 25, Sse2 = 1u << 26, Ss = 1u << 27, Htt = 1u << 28,
            Tm = 1u << 29, Pbe = 1u << 31
        }

        /// <summary>Leaf 1 ECX bits.</summary>
        [System.Flags]
        public enum EcxProcessorFeatureFlags : uint
        {
            Sse3 = 1u << 0, Pclmulqdq = 1u << 1, Dtes64 = 1u << 2, Monitor = 1u << 3, DsCpl = 1u << 4, Vmx = 1u << 5,
            Smx = 1u << 6, Est = 1u << 7, Tm2 = 1u << 8, Ssse3 = 1u << 9, Fma = 1u << 12, Cx16 = 1u << 13,
            Xtpr = 1u << 14, Pdcm = 1u << 15, Pcid = 1u << 17, Sse41 = 1u << 19, Sse42 = 1u << 20, X2apic = 1u << 21,
            Movbe = 1u << 22, Popcnt = 1u << 23, TscDeadline = 1u << 24, Aes = 1u << 25, Xsave = 1u << 26,
            Osxsave = 1u << 27, Avx = 1u << 28, F16c = 1u << 29, Rdrand = 1u << 30
        }

        public static void SetProcessorFeatureFlags(CpuidInfo info, out ProcessorInstructionSets instructions, out EcxProcessorFeatureFlags ecxFlags, out EdxProcessorFeatureFlags edxFlags)
        {
            // Masking with every defined flag drops bits the enums do not name, such as ECX bit 31
            // or EDX bit 10.
            ecxFlags = (EcxProcessorFeatureFlags)info.Ecx & AllOf<EcxProcessorFeatureFlags>();
            edxFlags = (EdxProcessorFeatureFlags)info.Edx & AllOf<EdxProcessorFeatureFlags>();
            instructions = 0;
            // Each pair maps one CPUID bit to a summary set. MMX, SSE and SSE2 come from EDX and
            // the rest from ECX; FMA3 comes from the Fma bit.
            var sets = new[]
            {
                (edxFlags.HasFlag(EdxProcessorFeatureFlags.Mmx), ProcessorInstructionSets.MMX),
                (edxFlags.HasFlag(EdxProcessorFeatureFlags.Sse), ProcessorInstructionSets.SSE),
                (edxFlags.HasFlag(EdxProcessorFeatureFlags.Sse2), ProcessorInstructionSets.SSE2),
                (ecxFlags.HasFlag(EcxProcessorFeatureFlags.Sse3), ProcessorInstructionSets.SSE3),
                (ecxFlags.HasFlag(EcxProcessorFeatureFlags.Ssse3), ProcessorInstructionSets.SSSE3),
                (ecxFlags.HasFlag(EcxProcessorFeatureFlags.Sse41), ProcessorInstructionSets.SSE41),
                (ecxFlags.HasFlag(EcxProcessorFeatureFlags.Sse42), ProcessorInstructionSets.SSE42),
                (ecxFlags.HasFlag(EcxProcessorFeatureFlags.Aes), ProcessorInstructionSets.AES),
                (ecxFlags.HasFlag(EcxProcessorFeatureFlags.Avx), ProcessorInstructionSets.AVX),
                (ecxFlags.HasFlag(EcxProcessorFeatureFlags.Fma), ProcessorInstructionSets.FMA3)
            };
            foreach (var set in sets.Where(s => s.Item1))
            {
                instructions |= set.Item2;
            }
        }

        /// <summary>
        /// ORs every value of the enum into one mask. Convert.ToUInt32 accepts the boxed values
        /// because both flag enums have uint as their underlying type.
        /// </summary>
        private static T AllOf<T>() where T : struct
        {
            uint all = 0;
            foreach (object value in System.Enum.GetValues(typeof(T)))
            {
                all |= System.Convert.ToUInt32(value);
            }

            return (T)System.Enum.ToObject(typeof(T), all);
        }
    }

    /// <summary>
    /// One monitor's reading for debugging: its id, the raw hardware value and the value shown.
    /// </summary>
    public class HardwareMonitorDetail
    {
        public uint Id { get; set; }
        public decimal HardwareValue { get; set; }
        public decimal Value { get; set; }
    }
}
