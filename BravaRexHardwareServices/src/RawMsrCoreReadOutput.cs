/*
 * Mirrors a raw multi-core MSR result with explicit byte offsets: two 64-bit counters at 0 and 8,
 * affinities at 16, and the two-level MsrData array at 32. This leaves a 16-byte span for
 * affinities, the same size as the two affinity words in MsrCoreRead.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared")]
    [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId="MsrData", Justification="Item doesn't need to be portable")]
    [Serializable]
    public struct RawMsrCoreReadOutput
    {
        [FieldOffset(0)]
        public UInt64 MsSinceLastReboot;

        [FieldOffset(8)]
        public UInt64 CyclesSinceLastReboot;

        [FieldOffset(16)]
        public UInt64[] GroupAffinities;

        [FieldOffset(32)]
        public UInt64[][] MsrData;
    }
}
