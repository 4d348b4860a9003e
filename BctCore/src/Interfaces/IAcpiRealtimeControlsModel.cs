/*
 * Contract for realtime controls: a control list, refreshing or changing a value by id, and an
 * initialization step.
 */
using System.Collections.Generic;
using BctCore.DataStructures;

namespace BctCore.Interfaces
{
    public interface IAcpiRealtimeControlsModel
    {
        List<AcpiRealtimeControl> Controls { get; }
        uint RefreshValue(uint id);
        bool ApplyChange(uint id, decimal value);
        void Initialize();
    }
}
