namespace BravaRex.HardwareServices
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This is the Struct that modles the Input used in
    /// IOCTL_OC_READ_SPD_INFORMATION_IN
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Item is not compared")]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IOCTL_OC_READ_SPD_INFORMATION_IN
    {
        /// <summary>
        /// Slot to read
        /// </summary>
        public byte Slot;
    }
}
