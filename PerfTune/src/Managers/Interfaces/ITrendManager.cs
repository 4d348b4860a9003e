/*
 * The trend line contract: list TrendLine objects; activate, display, enable, recolour and reorder
 * them by id; pause or stop them all; and revert to defaults. Events cover active, enabled, order
 * and resort changes.
 */
using System.Collections.Generic;
using System.Windows.Media;
using PerfTune.ViewModels.Trend;

namespace PerfTune.Managers
{
    public interface ITrendManager
    {
        void ActivateTrend(string trendId, bool isActive);
        void DisplayTrend(string trendId, bool isDisplayed);
        List<TrendLine> GetAllTrendLines();
        bool IsTrendPaused();
        void MoveTrend(string itemId, int direction);
        event ActiveTrendChangedHandler OnActiveTrendChanged;
        event NotifyOrderChanged OnNotifyOrderChanged;
        event System.Action OnResort;
        event TrendEnabledChangedHandler OnTrendEnabledChanged;
        void PauseAllTrendLines(bool isPause);
        void RevertToDefaults();
        void SetTrendPauseValue(bool trendpaused);
        void StopTrendLines(bool startStopTrendLine);
        void UpdateTrendColor(string trendId, Color color);
        /// <summary>
        /// UpdateTrendEnabled has a single-id overload and a list overload, both applying one
        /// enabled flag.
        /// </summary>
        void UpdateTrendEnabled(List<string> trendIdList, bool enabled);
        void UpdateTrendEnabled(string trendId, bool enabled);
    }
}
