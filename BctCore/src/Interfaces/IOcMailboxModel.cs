/*
 * Contract exposing mailbox items, an Initialize step and a CPU-information string reader.
 */
using BctCore.DataStructures;
using System.Collections.Generic;

namespace BctCore.Interfaces
{
    public interface IOcMailboxModel
    {
        List<OcMailboxItem> OcMailboxItems { get; }

        void Initialize();

        string ReadCpuInfo();
    }
}
