/*
 * Defines a packed native request of 20 bytes. Two 64-bit group affinity words are marshalled
 * inline at bytes 0 to 15, followed by a 32-bit MSR number at byte 16.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared")]
    [Serializable]
    public struct MsrCoreRead
    {
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public UInt64[] GroupAffinities;

        [FieldOffset(16)]
        public UInt32 Msr;
    }
}
