/*
 * Declares turning one tuning-control write into a sequence of decimal values, and a per-control
 * check that also returns a step size.
 */
using System.Collections.Generic;

using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    public interface IWriteStepping
    {
        IEnumerable<decimal> StepChange(TuningControlData tuningControlData, decimal writeValue);
    }

    public interface IWriteSteppingConfiguration
    {
        bool ControlRequiresStepping(uint controlId, out decimal stepSize);
    }
}
