using System;
using System.Collections.Generic;
using PerfTune.Managers.Interfaces;

namespace PerfTune.Interfaces
{
    public interface IPocketXtuTuningManager
    {
        IEnumerable<PocketTuningControl> GetPocketTuningControls();
        void TuneControl(string controlId, int tuneSize);
        event Action<IEnumerable<PocketTuningControl>> TuningControlsUpdated;
    }
}
