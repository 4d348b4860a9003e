using System.Collections.Generic;

using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// Contract for per-core processor register access and processor identity queries. Field-based
    /// overloads resolve address and bit range from MsrFieldId, while address overloads take raw
    /// values.
    /// </summary>
    public interface IMsrAccess
    {
        /// <summary>
        /// Check if a given MSR boundaries are valid
        /// </summary>
        /// <param name="fieldId">Msr field to validate</param>
        /// <returns>Msr address is valid or not</returns>
        bool IsMsrAddressValid(MsrFieldId fieldId);

        /// <summary>
        /// Read a MSR based on the given MSR field.
        /// </summary>
        /// <param name="fieldId">Msr field to read</param>
        /// <returns>MSR Read Value</returns>
        ulong ReadMsr(MsrFieldId fieldId);

        /// <summary>
        /// Reads a value of an MSR
        /// </summary>
        /// <param name="address">MSR Address</param>
        /// <param name="offset">Bits to offset</param>
        /// <param name="numBits">Number of bits to read</param>
        /// <returns>Manipulated MSR value according to parameters</returns>
        ulong ReadMsr(ulong address, byte offset, byte numBits);

        /// <summary>
        /// Reads a value of an MSR. This is raw read without any mask
        /// </summary>
        /// <param name="address">MSR Address</param>
        /// <returns>Raw MSR register value</returns>
        ulong ReadMsr(ulong address);

        /// <summary>
        /// Write to a MSR based on the given MSR field
        /// </summary>
        /// <param name="fieldId">Msr field to write</param>
        /// <param name="value">Value to write</param>
        /// <returns>Status</returns>
        uint WriteMsr(MsrFieldId fieldId, ulong value);

        /// <summary>
        /// Read multi-core MSR
        /// </summary>
        /// <param name="msr">Address</param>
        /// <param name="cores">List of cores</param>
        /// <returns>MsrCoreReadOutput</returns>
        MsrCoreReadOutput ReadMultiCoreMsr(uint msr, IEnumerable<int> cores);

        /// <summary>
        /// Write multi-core MSR
        /// </summary>
        /// <param name="fieldId">Msr field</param>
        /// <param name="cores">List of cores</param>
        uint WriteMultiCoreMsr(MsrFieldId fieldId, IEnumerable<int> cores, ulong andMask, ulong dataOrMask);

        /// <summary>
        /// Read cpu specific info
        /// </summary>
        /// <param name="infoType">Specifies the info type.</param>
        /// <returns>Returns the CPU info in the following order: EAX, EBX, ECX, EDX</returns>
        List<uint> ReadCpuInfo(uint infoType);

        /// <summary>
        /// Reads CPU identification registers for a function and subfunction pair, presumably in
        /// the same EAX, EBX, ECX, EDX order as ReadCpuInfo.
        /// </summary>
        List<uint> ReadCpuInfoRetrieve(uint cpuFunctionInfoType, uint cpuSubfunctionInfoType);

        /// <summary>
        /// Runs the given identification query on every core and keys each result by core index.
        /// </summary>
        Dictionary<int, CpuPerCoreInfo> ReadAllPerCoreCpuInfo(int infoType, int infoParam);

        /// <summary>
        /// Same as ReadAllPerCoreCpuInfo but limited to the listed cores, so only those indices
        /// appear as keys.
        /// </summary>
        Dictionary<int, CpuPerCoreInfo> ReadPerCoreCpuInfo(IEnumerable<int> cores, int infoType, int infoParam);

        /// <summary>
        /// Returns the information about the MSR register
        /// </summary>
        /// <param name="id">The msr field id</param>
        /// <returns>The field information</returns>
        MsrFieldInfo GetFieldInfo(MsrFieldId id);

        /// <summary>
        /// Read the information about the current processor
        /// </summary>
        /// <returns>The descriptive string describing the processor</returns>
        string ReadRawInfo();

        /// <summary>
        /// Processor family as reported by the hardware, used to decide which registers and
        /// features apply.
        /// </summary>
        ProcessorFamily GetProcessorFamily();

        /// <summary>
        /// Processor model within the family, used alongside GetProcessorFamily for
        /// platform-specific behaviour.
        /// </summary>
        ProcessorModel GetProcessorModel();

        /// <summary>
        /// Check if the processor supports MSR PCODE patching
        /// </summary>
        /// <returns>true if processor is patchable else false</returns>
        bool IsPcodePatchable();

        /// <summary>
        /// Gets a string containing CPU brand string.
        /// </summary>
        /// <returns>A string containing CPU brand string</returns>
        string GetBrandString();

        /// <summary>
        /// Gets a ulong value containing CPU platform id.
        /// </summary>
        /// <returns>A ulong value containing the CPU platform id.</returns>
        ulong GetProcessorPlatformId();

        /// <summary>
        /// Gets the stepping a given processor.
        /// </summary>
        /// <returns>The stepping for the processor on the device.</returns>
        uint GetProcessorStepping();

        /// <summary>
        /// In addition to checking if an MSR exists on this platform, this also
        /// checks if a given bit is present in this MSR.
        /// </summary>
        /// <param name="fieldId">The MSR to check</param>
        /// <returns>true if the MSR exists on this platform, false otherwise</returns>
        bool IsMsrValidForThisPlatform(MsrFieldId fieldId);
    }
}
