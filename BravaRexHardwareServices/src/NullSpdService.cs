/*
 * Implements ISPDService with no slots. Each get of Slots or XmpSlots returns a new empty list,
 * Initialize does nothing, and WriteXmp reports success without writing.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using System.Collections.Generic;

    public class NullSpdService : ISPDService
    {
        public IEnumerable<ISPDSlot> Slots => new List<ISPDSlot>();

        public IEnumerable<IXMPSlot> XmpSlots => new List<IXMPSlot>();

        public void Initialize()
        {
        }

        public bool WriteXmp(uint slotIndex, uint profileIndex, IEnumerable<byte> bytes)
        {
            return true;
        }
    }
}
