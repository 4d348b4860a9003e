/*
 * Holds the selected IsoType and turns the speed optimizer on or off.
 */
using BravaRex.Common;

namespace PerfTune.ViewModels
{
    public interface INoviceTuningViewModel
    {
        IsoType SelectedIsoType { get; set; }
        void SpeedOptimizer(bool turnOn);
    }
}
