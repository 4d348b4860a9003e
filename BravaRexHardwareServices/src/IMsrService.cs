/*
 * Declares raw MSR and CPU-info access. Single reads report validity through an out flag, and
 * IsMsrAddressValid checks an address alone. The multi-core calls take a set of int core numbers
 * and return either MsrCoreReadOutput or results keyed by int.
 */
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    public interface IMsrService
    {
        string Version { get; }
        UInt64 ReadRawMsr(UInt64 address, out bool isValid);
        bool IsMsrAddressValid(UInt64 address);
        List<uint> ReadCpuInfo(UInt32 cpuInfoType);
        List<uint> ReadCpuInfoRetrieve(UInt32 cpuFunctionInfoType, UInt32 cpuSubfunctionInfoType);
        Dictionary<int, CpuPerCoreInfo> ReadPerCoreCpuInfo(IEnumerable<int> cores, int infoType, int infoParam);
        UInt32 WriteRawMsr(UInt64 address, UInt64 value);

        MsrCoreReadOutput ReadRawMultiCoreMsr(UInt32 msr, IEnumerable<int> cores);
        UInt32 WriteRawMultiCoreMsr(UInt32 address, IEnumerable<int> cores, UInt64 andMask, UInt64 dataOrMask);
    }
}
