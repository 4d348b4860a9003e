/*
 * Exposes a system's memory slots as plain SPD slots and XMP slots.
 */
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    public interface ISPDAccess
    {
        IEnumerable<ISPDSlot> Slots { get; }

        IEnumerable<IXMPSlot> XmpSlots { get; }
    }
}
