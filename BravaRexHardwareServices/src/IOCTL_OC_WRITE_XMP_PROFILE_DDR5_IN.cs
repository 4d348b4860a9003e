namespace BravaRex.HardwareServices
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;


    /// <summary>
    /// This is the Struct that modles the Input used in
    /// IOCTL_OC_WRITE_XMP_PROFILE_DDR5_IN
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Item is not compared")]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IOCTL_OC_WRITE_XMP_PROFILE_DDR5_IN
    {
        /// <summary>
        /// Slot to write.
        /// </summary>
        public byte Slot;
        
        /// <summary>
        /// Profile to write.
        /// </summary>
        public byte Profile;

        /// <summary>
        /// XMP bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Bytes;
    }
}
