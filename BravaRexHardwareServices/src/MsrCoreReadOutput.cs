/*
 * Carries a multi-core MSR read as two reboot-relative counters and a per-core value map. The
 * constructor creates the map empty, so it starts out non-null.
 */
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    public class MsrCoreReadOutput
    {
        public MsrCoreReadOutput()
        {
            PerCoreMsrData = new Dictionary<int, UInt64>();
        }

        public UInt64 MsSinceLastReboot { get; set; }
        public UInt64 CyclesSinceLastReboot { get; set; }
        public Dictionary<int, UInt64> PerCoreMsrData { get; set; }
    }
}
