/*
 * Describes a 16-byte block of four 32-bit integers placed back to back at bytes 0, 4, 8 and 12
 * with no padding. It is the per-core value type that IMsrService.ReadPerCoreCpuInfo returns in
 * its dictionary.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared")]
    [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "CpuInfoArray", Justification = "Item doesn't need to be portable")]
    public struct CpuPerCoreInfo
    {
        [FieldOffset(0)]
        public Int32 CpuInfo0;

        [FieldOffset(4)]
        public Int32 CpuInfo1;

        [FieldOffset(8)]
        public Int32 CpuInfo2;

        [FieldOffset(12)]
        public Int32 CpuInfo3;
    }
}
