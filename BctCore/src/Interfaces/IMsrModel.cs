/*
 * Contract exposing MSR items, an Initialize step and a CPU-information string.
 */
using BctCore.DataStructures;
using System.Collections.Generic;

namespace BctCore.Interfaces
{
    public interface IMsrModel
    {
        List<MsrItem> MsrItems { get; }
        void Initialize();
        string ReadCpuInfo();
    }
}
