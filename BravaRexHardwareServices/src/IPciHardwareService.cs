namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Wrapper for all PCI read/writes for a given platform.
    /// </summary>
    public interface IPciHardwareService
    {
        /// <summary>
        /// Reads PCI data at the specified PCI Configuration address.
        /// </summary>
        /// <param name="address">The PCI Configuration address to read.</param>
        /// <returns>The 64-bit value read from the specified PCI Configuration address.</returns>
        ulong ReadPciData(PciAddress address);

        /// <summary>
        /// Write PCI data to the specified PCI Configuration address.
        /// </summary>
        /// <param name="address">The PCI Configuration address to write.</param>
        /// <param name="value">The value to write.</param>
        /// <returns>The 64-bit data that has been written to the specified PCI Configuration address.</returns>
        uint WritePciData(PciAddress address, ulong value);
    }

    /// <summary>
    /// Enum faciliating PCI configuration address names in axgisc.cpp.
    /// This value should map to the index row of the address and the full
    /// PCI address may be obtained through msc.cpp for specific platforms
    /// in=FindAndInitializeMCHBARAddress.
    /// </summary>
    public enum PciAddress : uint
    {
        /// <summary>
        /// These members are row indexes into a native address table, not raw addresses, so their
        /// order must not change.
        /// </summary>
        MchbarBase,
        RuntimeTurbo,
        TurboPowerLimit,
        RuntimeTurboServer,
        TurboPowerLimitServer
    }
}
