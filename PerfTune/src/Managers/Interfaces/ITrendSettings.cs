/*
 * Stored trend state per id: setters for colour, displayed, enabled and sort order, a whole-state
 * update, the saved colours, the highest saved sort order, and Reload.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace PerfTune.Managers.Interfaces
{
    public interface ITrendSettings
    {
        int GetMaxSavedSortOrder();
        HashSet<Color> GetSavedColors();
        TrendState GetState(string trendId);
        void Reload();
        void UpdateColor(string id, Color color);
        void UpdateDisplayed(string id, bool displayed);
        void UpdateEnabled(string id, bool enabled);
        void UpdateSortOrder(string id, int order);
        void UpdateState(TrendState state);
    }
}
