using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.Common.Structs;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Common properties/methods related to the CPU
    /// </summary>
    public interface ICpuidInfoAccess
    {
        /// <summary>
        /// Get the CpuID information from the processor.
        /// </summary>
        /// <param name="coreIndex">The core based on the core mask</param>
        /// <param name="leaf">The function code the EAX register (leaf portion of the CPUID command)</param>
        /// <param name="subleaf">The function code in the ECX register (subleaf portion of the CPUID command)</param>
        /// <returns>The CpuId struct</returns>
        CpuidInfo GetCpuidInfo(int coreIndex, CpuIdLeaf leaf, int subleaf);

        /// <summary>
        /// Gets the ProcessorSignature of the CPU (not including revision id)
        /// </summary>
        uint GetSignature();

        /// <summary>
        /// Method to read CPU family info from every core
        /// </summary>
        /// <param name="leaf">The leaf of interest</param>
        /// <param name="subleaf">The subleaf of interest</param>
        /// <returns>Dictionary of core to CPUID info</returns>
        Dictionary<int, CpuidInfo> ReadAllPerCoreCpuInfo(CpuIdLeaf leaf, int subleaf);

        /// <summary>
        ///  Method to read CPU core architecture (atom/core) info from every core
        /// </summary>
        /// <returns>Array containing architecture of each core</returns>
        CoreArchitecture[] ReadAllPerCoreArchitecture();

        /// <summary>
        /// Read the processor family
        /// </summary>
        /// <returns>Processor Family tyoe</returns>
        ProcessorFamily GetProcessorFamily();

        /// <summary>
        /// Read the processor model
        /// </summary>
        /// <returns>Processor Model Type</returns>
        ProcessorModel GetProcessorModel();

        /// <summary>
        /// Gets the Brand String of the processor.
        /// </summary>
        string GetBrandString();
    }
}
