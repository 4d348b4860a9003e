namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    public class NullMsrService : IMsrService
    {
        public NullMsrService()
        {
        }

        public string Version
        {
            get
            {
                return "0.0.0.0";
            }
        }

        public bool IsMsrAddressValid(ulong address)
        {
            return true;
        }

        public ulong ReadRawMsr(ulong address, out bool isValid)
        {
            // isValid is always set to true, so callers treat every read as successful.
            isValid = true;
            return 0;
        }

        public List<uint> ReadCpuInfo(uint cpuInfoType)
        {
            return new List<uint> { 0 };
        }

        public List<uint> ReadCpuInfoRetrieve(uint cpuFunctionInfoType, uint cpuSubfunctionInfoType)
        {
            return new List<uint> { 0 };
        }

        public Dictionary<int, CpuPerCoreInfo> ReadAllPerCoreCpuInfo(int infoType, int infoParam)
        {
            return new Dictionary<int, CpuPerCoreInfo>();
        }

        public Dictionary<int, CpuPerCoreInfo> ReadPerCoreCpuInfo(IEnumerable<int> cores, int infoType, int infoParam)
        {
            return new Dictionary<int, CpuPerCoreInfo>();
        }

        public uint WriteRawMsr(ulong address, ulong value)
        {
            return 0;
        }

        public MsrCoreReadOutput ReadRawMultiCoreMsr(uint msr, IEnumerable<int> cores)
        {
            return new MsrCoreReadOutput();
        }

        public uint WriteRawMultiCoreMsr(uint address, IEnumerable<int> cores, ulong andMask, ulong dataOrMask)
        {
            return 0;
        }
    }
}
