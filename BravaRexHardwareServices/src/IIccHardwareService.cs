/*
 * Names the clock uses and declares a lookup-then-act clock service. A usage maps to zero or more
 * clock ids, and each id is then queried for its frequencies or has its runtime setting read or
 * set.
 */
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    public enum IccClockUsage
    {
        BCLK,
        DMI,
        PEG,
        PCIE,
        PCI33,
        Reserved0,
        SATA,
        USB3,
        Gfx,
        GfxBending,
        TwentySevenMhz
    }

    public interface IIccHardwareService
    {
        IEnumerable<UInt32> GetClockId(IccClockUsage usage);
        IEnumerable<UInt64> GetClockFrequencies(UInt32 clockId);

        UInt64 ReadRuntimeClockSetting(UInt32 clockId);
        void SetRuntimeClockSetting(UInt32 clockId, UInt64 frequency);
    }
}
