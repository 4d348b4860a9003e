namespace BravaRex.HardwareServices
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Input of the MSR read call: the register to read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsrRead
    {
        public uint RegisterId;
        public ulong MsrByteRead;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsrReadOutput
    {
        public ulong MsrByteResult;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsrWrite
    {
        public uint RegisterId;
        public ulong MsrByteWrite;
    }

    /// <summary>
    /// Read-modify-write of one MSR on the cores of two 64-bit group masks: value = (value &amp;
    /// AndMask) | OrMask.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsrMultiCoreWrite
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ulong[] GroupAffinities;
        public uint Address;
        public ulong AndMask;
        public ulong OrMask;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CpuPerCoreIdRead
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ulong[] Affinity;
        public int InfoType;
        public int InfoParam;
    }

    /// <summary>
    /// ReadLength is in bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MchbarOffsetRead
    {
        public MchBarOffset Offset;
        public uint ReadLength;
    }

    /// <summary>
    /// WriteLength is in bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MchbarOffsetWrite
    {
        public MchBarOffset Offset;
        public uint WriteLength;
        public uint WriteData;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PciWrite
    {
        public PciAddress Address;
        public ulong WriteValue;
    }

    /// <summary>
    /// The watchdog driver's status answer; times are in seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WatchdogStatus
    {
        public byte Enabled;
        public byte Running;
        public byte PostSupportEnabled;
        public byte Failed;
        public uint CountdownSeconds;
        public uint MinimumTimeoutSeconds;
        public uint MaximumTimeoutSeconds;
        public uint ResolutionSeconds;
    }
}
