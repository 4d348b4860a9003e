/*
 * Contract for clock items, plus writing a decimal value to a control chosen by id and reporting
 * success as a bool.
 */
using System.Collections.Generic;
using BctCore.DataStructures;

namespace BctCore.Interfaces
{
    using System.Collections.Generic;

    using BctCore.DataStructures;

    public interface IIccControlsModel
    {
        IEnumerable<IccClockItem> ClockItems { get; }

        bool Write(uint controlId, decimal value);
    }
}
