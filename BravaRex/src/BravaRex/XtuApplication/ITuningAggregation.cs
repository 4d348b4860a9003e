/*
 * Declares a contract for reading and writing tuning control values by numeric control ID, and for
 * refreshing them from hardware.
 */
namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;

    public interface ITuningAggregation
    {
        IEnumerable<TuningControlData> TuningControls { get; }

        TuningResult Write(uint controlId, decimal value, bool skipRealTime);

        decimal GetTuningControlByID(uint controlID);

        void RefreshActiveValuesFromHardware();
    }
}
