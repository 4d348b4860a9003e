namespace BravaRex.HardwareServices
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This is the Struct that modles the Output used in
    /// IOCTL_OC_GET_POPULATED_MEMORY_OUT
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Item is not compared")]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IOCTL_OC_GET_POPULATED_MEMORY_OUT
    {
	    /// <summary>
	    /// One byte of flags giving which memory positions are populated.
	    /// </summary>
	    public byte PopulatedMemoryMask;
    }
}
