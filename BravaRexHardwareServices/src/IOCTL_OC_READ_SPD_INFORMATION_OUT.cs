namespace BravaRex.HardwareServices
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This is the Struct that modles the Output used in
    /// IOCTL_OC_READ_SPD_INFORMATION_OUT
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Item is not compared")]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IOCTL_OC_READ_SPD_INFORMATION_OUT
    {
        /// <summary>
        /// Boolean valid value for every byte
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] ByteValid;

        /// <summary>
        /// SPD bytes
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] Bytes;
    }
}
