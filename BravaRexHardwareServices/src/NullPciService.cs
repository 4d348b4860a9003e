/*
 * Stands in for PCI access when there is no hardware: reads always return 0, and writes only log
 * the address and value, then return 0.
 */
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    public class NullPciService : IPciHardwareService
    {
        public ulong ReadPciData(PciAddress address)
        {
            return 0;
        }

        public uint WritePciData(PciAddress address, ulong value)
        {
            Log.LogInformation(
                "WritePciData called for {0} for value {1}", address, value);

            return 0;
        }
    }
}
