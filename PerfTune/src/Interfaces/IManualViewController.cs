using System.Collections.Generic;
using PerfTune.ViewModels;

namespace PerfTune.Interfaces
{
    public interface IManualViewController
    {
        event CurrentTuningSetChangedHandler OnTuningSetChanged;

        Dictionary<string, CategorySet> TuningSets { get; }

        CategorySet CurrentTuningSet { get; }

        /// <summary>
        /// The id of the set last shown, or null when none was saved.
        /// </summary>
        string ActiveView { get; }
    }
}
