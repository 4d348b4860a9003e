/*
 * Orders tuning controls per primary category and tracks the available size. It exposes ignored
 * control ids and events for category order changes and property changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Managers
{
    public interface IDapConfigurationManager
    {
        double GetRecommendedSize();
        List<TuningControl> GetSortedItems(string primaryCategoryId);
        List<string> IgnoreControlIds { get; }
        event CategoryOrderChangedHandler OnCategoryOrderChanged;
        event PropertyChangedEventHandler PropertyChanged;
        void ReOrderCategory(string categoryId);
        void RevertToDefaults();
        void UpdateSizeAvailable(double newSize);
    }
}
