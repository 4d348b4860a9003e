namespace BravaRex.HardwareServices
{
    using System.Runtime.InteropServices;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// This is the Struct that modles the Input and Output for GetCpuIdRetrieve
    /// Input : FuncInfoType, SubFuncInfoType
    /// Output : CpuInfo0, CpuInfo1, CpuInfo2, CpuInfo3
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared")]
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct CpuIdReadRetrieve
    {        
        /// <summary>
        /// The first 16 bytes carry the four output values; with Pack 1 and explicit offsets the
        /// struct is 24 bytes, matching what the driver expects.
        /// </summary>
        [FieldOffset(0)]
        public uint CpuInfo0;

        [FieldOffset(4)]
        public uint CpuInfo1;

        [FieldOffset(8)]
        public uint CpuInfo2;

        [FieldOffset(12)]
        public uint CpuInfo3;

        /// <summary>
        /// Input fields come after the outputs, so the same struct serves as both request and
        /// reply.
        /// </summary>
        [FieldOffset(16)]
        public uint FunctionInfoType;

        [FieldOffset(20)]
        public uint SubfunctionInfoType;
    }
}
