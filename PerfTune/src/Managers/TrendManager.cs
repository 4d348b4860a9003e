using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers.Interfaces;
using PerfTune.ViewModels.Trend;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace PerfTune.Managers
{
    /// <summary>
    /// UI Event Args for Trends manager
    /// </summary>
    public class TrendChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Trend Id
        /// </summary>
        public string TrendId { get; set; }

        /// <summary>
        /// Trending State
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Trending state Color
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// Is it a User Sort or Default Sort
        /// </summary>
        public bool PreventSort { get; set; }
    }

    /// <summary>
    /// Keeps one TrendLine per available monitor. Colour, order, enabled and displayed state are
    /// persisted through ITrendSettings, and UI listeners are told about changes through events.
    /// </summary>
    public class TrendManager : ITrendManager
    {
        /// <summary>
        /// Raised after MoveTrend with null event args.
        /// </summary>
        public event NotifyOrderChanged OnNotifyOrderChanged;

        /// <summary>
        /// On Trend Enabled Changed notification
        /// </summary>
        public event TrendEnabledChangedHandler OnTrendEnabledChanged;

        /// <summary>
        /// On Trend Color Changed notification
        /// </summary>
        public event TrendColorChangedHandler OnTrendColorChanged;

        /// <summary>
        /// On Active Trend Changed notification
        /// </summary>
        public event ActiveTrendChangedHandler OnActiveTrendChanged;

        /// <summary>
        /// Resort notification
        /// </summary>
        public event System.Action OnResort;

        /// <summary>
        /// Settings
        /// </summary>
        private PerfTune.Managers.Interfaces.ITrendSettings trendSettings;

        /// <summary>
        /// Trend Lines List
        /// </summary>
        private List<ISortableItem> trendLines;

        /// <summary>
        /// Trend Map
        /// </summary>
        private Dictionary<string, ISortableItem> trendMap;
        /// <summary>
        /// While true, enabled-change events carry PreventSort so listeners can skip sorting until
        /// a single OnResort at the end.
        /// </summary>
        private bool preventSort = false;
        /// <summary>
        /// Set by SetTrendPauseValue. While true, StopTrendLines leaves the lines alone.
        /// </summary>
        private bool trendPaused = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public TrendManager()
        {
            trendSettings = IoC.Resolve<PerfTune.Managers.Interfaces.ITrendSettings>();
            IMonitoringManager manager = IoC.Resolve<IMonitoringManager>();

            trendLines = new List<ISortableItem>();
            trendMap = new Dictionary<string, ISortableItem>();

            // Create trend line object for all monitors
            foreach (BasicMonitor cur in manager.GetAvailableMonitors())
            {
                // trendMap.Add throws if two monitors share an Id, which aborts construction.
                TrendLine trendLine = new TrendLine(cur);
                // State is loaded before the line is added so that SortOrder is set before the
                // cleanup below.
                SetupTrendState(trendLine);
                trendLines.Add(trendLine);
                trendMap.Add(cur.Id, trendLine);
            }

            // Persists every line's order only when cleanup reports that it changed something.
            if (SortManager.CleanupSortOrder(trendLines))
            {
                //Update the cleaned up sort order in the database
                trendLines.ForEach(p => trendSettings.UpdateSortOrder(p.Id, p.SortOrder));
            }

            // Cleanup is all done. Sort the trend lines by sort order
            trendLines = trendLines.OrderBy(p => p.SortOrder).ToList();
        }

        /// <summary>
        /// Gets the trend lines
        /// </summary>
        /// <returns>List of all Trend Lines</returns>
        public List<TrendLine> GetAllTrendLines()
        {
            // Any item that is not a TrendLine appears as null in the result.
            return trendLines.Select(p => p as TrendLine).ToList();
        }

        /// <summary>
        /// Pause/Start all Trend Lines
        /// </summary>
        /// <param name="isPause">Is the trend line paused</param>
        public void PauseAllTrendLines(bool isPause)
        {
            foreach (TrendLine cur in GetAllTrendLines())
            {
                cur.Paused = isPause;
            }
        }
        /// <summary>
        /// Start Stop Trend Lines
        /// </summary>
        /// <param name="startStopTrendLine">Is the trend line paused</param>
        public void StopTrendLines(bool startStopTrendLine)
        {
            // A pause set through SetTrendPauseValue takes priority: stop/start requests are
            // ignored until it is cleared.
            if (!trendPaused)
            {
                foreach (TrendLine cur in GetAllTrendLines())
                {
                    cur.Paused = startStopTrendLine;
                }
            }
        }

        /// <summary>
        /// Sets the trend paused value
        /// </summary>
        /// <param name="trendpaused">Is the trend paused</param>
        public void SetTrendPauseValue(bool trendpaused)
        {
            trendPaused = trendpaused;
        }
        public bool IsTrendPaused()
        {
            return trendPaused;
        }

        /// <summary>
        /// Reset Trend Line
        /// </summary>
        public void ResetTrendLine()
        {
            // Monitors are reset first, then each line's buffered points are cleared, so old
            // readings are not re-plotted.
            IMonitoringManager ObjIMonitoringManager = IoC.Resolve<IMonitoringManager>();

            foreach (BasicMonitor cur in ObjIMonitoringManager.GetAvailableMonitors())
            {
                cur.Reset();
            }

            foreach (TrendLine trendLine in GetAllTrendLines())
            {
                trendLine.DisplayPoints.Clear();
                trendLine.DataPoints.Clear();
            }
        }

        /// <summary>
        /// Revert to the defaults for the colors and sorting
        /// </summary>
        public void RevertToDefaults()
        {
            // Suppresses per-line sorting while every line is refreshed. One OnResort follows at
            // the end.
            this.preventSort = true;

            // Load the initial monitor and trend settings. No need to reenable the monitorManager because all that changed was the default colors and sort orders
            trendSettings.Reload();

            // Force refresh state cache to pick up new colors and sort order
            trendLines.ForEach(p => SetupTrendState(p as TrendLine));

            foreach (ISortableItem cur in trendLines)
            {
                TrendLine curLine = cur as TrendLine;
                if (curLine != null)
                {
                    if (this.OnTrendEnabledChanged != null)
                    {
                        this.OnTrendEnabledChanged(this, new TrendChangedEventArgs { Enabled = curLine.IsEnabled, TrendId = curLine.Id });
                    }

                    if (this.OnTrendColorChanged != null)
                    {
                        this.OnTrendColorChanged(this, new TrendChangedEventArgs { Color = curLine.LineColor, TrendId = curLine.Id });
                    }
                }
            }

            this.preventSort = false;
            if (this.OnResort != null)
            {
                this.OnResort();
            }
        }

        /// <summary>
        /// change trend order
        /// </summary>
        /// <param name="itemId">Trend id</param>
        /// <param name="direction">Direction</param>
        public void MoveTrend(string itemId, int direction)
        {
            // Move returns the items whose order changed, and only those are persisted.
            SortManager.Move(this.trendLines, itemId, direction).ForEach(p => this.trendSettings.UpdateSortOrder(p.Id, p.SortOrder));

            if (OnNotifyOrderChanged != null)
            {
                OnNotifyOrderChanged(this, null);
            }
        }
        
        /// <summary>
        /// Gets the trend color
        /// </summary>
        /// <param name="trendId">Trend Id</param>
        /// <returns>Trend Color</returns>
        public Color GetTrendColor(string trendId)
        {
            TrendLine trend = FindTrendById(trendId);
            if (trend == null)
            {
                // An unknown id gets Blue rather than an exception.
                return Colors.Blue;
            }

            return trend.LineColor;
        }

        /// <summary>
        /// Checks if a trend is enabled
        /// </summary>
        /// <param name="trendId">Trend Id</param>
        /// <returns>Operation status</returns>
        public bool IsTrendEnabled(string trendId)
        {
            TrendLine trend = FindTrendById(trendId);
            if (trend != null)
            {
                return trend.IsEnabled;
            }

            // An unknown id counts as disabled.
            return false;
        }
        
        /// <summary>
        /// Update Trend color
        /// </summary>
        /// <param name="trendId">Trend Id</param>
        /// <param name="color">Trend Color to update</param>
        public void UpdateTrendColor(string trendId, Color color)
        {
            TrendLine trendLine = FindTrendById(trendId);
            if (trendLine != null)
            {
                trendLine.LineColor = color;
                trendSettings.UpdateColor(trendId, color);

                if (this.OnTrendColorChanged != null)
                {
                    this.OnTrendColorChanged(this, new TrendChangedEventArgs { Color = color, TrendId = trendId });
                }
            }
        }

        /// <summary>
        /// Updates the trend enabled item
        /// </summary>
        /// <param name="trendIdList">List of Trend Id Names</param>
        /// <param name="enabled">Enabled Option</param>
        public void UpdateTrendEnabled(List<string> trendIdList, bool enabled)
        {
            this.preventSort = true;

            // Each call raises its own enabled event with PreventSort set. Listeners then get a
            // single OnResort below.
            trendIdList.ForEach(p => UpdateTrendEnabled(p, enabled));

            this.preventSort = false;
            if (this.OnResort != null)
            {
                this.OnResort();
            }
        }

        /// <summary>
        /// Updates the trend enabled item
        /// </summary>
        /// <param name="trendId">Trend Id</param>
        /// <param name="enabled">Enabled Option</param>
        public void UpdateTrendEnabled(string trendId, bool enabled)
        {
            TrendLine trend = FindTrendById(trendId);
            if (trend != null)
            {
                trend.IsEnabled = enabled;
                trendSettings.UpdateEnabled(trendId, enabled);

                //Enable automatically displays a trend.
                if (enabled)
                {
                    trendSettings.UpdateDisplayed(trendId, true);
                    trend.IsDisplayed = true;
                }

                if (this.OnTrendEnabledChanged != null)
                {
                    this.OnTrendEnabledChanged(
                        this,
                        new TrendChangedEventArgs { Enabled = enabled, TrendId = trendId, PreventSort = this.preventSort });
                }
            }
        }

        /// <summary>
        /// method to make trend line as active
        /// </summary>
        /// <param name="trendId">Trend Id</param>
        /// <param name="isActive">Is Active</param>
        public void ActivateTrend(string trendId, bool isActive)
        {
            TrendLine trend = FindTrendById(trendId);
            if (trend != null)
            {
                trend.IsActive = isActive;
                if (this.OnActiveTrendChanged != null)
                {
                    // When deactivating, listeners receive an empty TrendId, meaning no trend is
                    // active.
                    if (!isActive)
                    {
                        trendId = string.Empty;
                    }

                    this.OnActiveTrendChanged(this, new TrendChangedEventArgs { TrendId = trendId });
                }
            }
        }

        /// <summary>
        /// Make trend displayed or not
        /// </summary>
        /// <param name="trendId">Trend id</param>
        /// <param name="isDisplayed">Is displayed</param>
        public void DisplayTrend(string trendId, bool isDisplayed)
        {
            TrendLine trend = FindTrendById(trendId);
            if (trend != null)
            {
                trend.IsDisplayed = isDisplayed;
                trendSettings.UpdateDisplayed(trendId, isDisplayed);
            }
        }

        /// <summary>
        /// Finds the trend by id
        /// </summary>
        /// <param name="trendId">Trend Id</param>
        /// <returns>Found trend object or null</returns>
        private TrendLine FindTrendById(string trendId)
        {
            try
            {
                // A null trendId makes ContainsKey throw. The catch turns that into a null result.
                if (trendMap.ContainsKey(trendId))
                {
                    return trendMap[trendId] as TrendLine;
                }
                return null;
            }
            catch
            { }
            return null;
        }

        /// <summary>
        /// Setup Trend state
        /// </summary>
        /// <param name="curLine">Trend Line</param>
        private void SetupTrendState(TrendLine curLine)
        {
            curLine.IsDisplayed = true;
            
            // Set color to next unused in the list
            HashSet<Color> usedColors = trendSettings.GetSavedColors();
            IColorManager colorManager = IoC.Resolve<IColorManager>();
            List<Color> configurationColors = colorManager.GetConfigurationColors();
            HashSet<Color> colorSet = new HashSet<Color>();
            // Candidates are configuration colours not already saved for any trend. Because each
            // new state is saved immediately, the next new line skips this colour.
            configurationColors.ForEach(p => { if (!usedColors.Contains(p)) { colorSet.Add(p); } });            
            // YellowGreen is used once every configuration colour is taken.
            curLine.LineColor = colorSet.Count > 0 ? colorSet.First() : Colors.YellowGreen;

            // Cover case where a new monitor is included
            TrendState state = trendSettings.GetState(curLine.Id);
            // No saved state means a new monitor: it starts disabled but displayed, and goes after
            // the highest saved order. With saved orders 1..5 it gets 6.
            if (state == null)
            {
                // cache trend state
                curLine.IsEnabled = false;
                curLine.IsDisplayed = true;
                curLine.SortOrder = trendSettings.GetMaxSavedSortOrder() + 1;

                TrendState savedState = new TrendState { Id = curLine.Id, IsEnabled = false, SortOrder = curLine.SortOrder };
                savedState.SetColor(curLine.LineColor);
                // Saved at once so the next new line sees this order and colour when computing its
                // own.
                trendSettings.UpdateState(savedState);
            }
            else
            {
                // cache trend state
                curLine.SortOrder = state.SortOrder;
                // A saved colour overrides the one picked above.
                curLine.LineColor = state.GetColor();
                curLine.IsEnabled = state.IsEnabled;
                curLine.IsDisplayed = state.IsDisplayed;
            }
        }
    }
}
