/*
 * Read-only contract exposing the available hardware controls, a BIOS support flag and two SMI
 * addresses.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public interface IAcpiHwInit
    {
        IEnumerable<AcpiHardwareControlData> AvailableControls { get; }
        uint SmiAddress { get; }
        bool BiosSupported { get; }
        uint SmiPhysicalAddress { get; }
    }
}
