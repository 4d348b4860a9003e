/*
 * Keeps the time series for one monitored value and thins it to what a chart of a given width and
 * time span can show. Each monitor update is normalized to a 0–100 percent of the monitor's range
 * and appended to a capped raw history (DataPoints). It is also copied to DisplayPoints when
 * enough time has passed since the last display point. Changing the control width or duration
 * recomputes the spacing between display points and rebuilds DisplayPoints from the raw history.
 * DisplayDataChanged tells listeners the display list changed, and a view-line position can be
 * mapped back to the raw value of the point under it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using IntelOverclockingSDK.Common;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;

namespace PerfTune.ViewModels.Trend
{
    public struct TrendLinePoint
    {
        public decimal NormalizedValue { get; set; }
        public decimal RawValue { get; set; }
        public double Position { get; set; }
    }

    public struct TrendDataPoint
    {
        public decimal NormalizedValue { get; set; }
        public decimal RawValue { get; set; }
        /// <summary>
        /// Milliseconds from GetCurrentMillisecond, compared against pointTimeDelta when display
        /// points are chosen.
        /// </summary>
        public long Tick { get; set; }
    }

    public class TrendLine : ISortableItem, INotifyPropertyChanged
    {
        #region Memebers

        /// <summary>
        /// Smallest horizontal spacing between display points, in pixels. It limits how many points
        /// a given width can hold.
        /// </summary>
        private const int MinPixelsPerPoint = 4;
        /// <summary>
        /// Upper bound on the raw history. If samples arrive once a second, this is one hour of
        /// data.
        /// </summary>
        private const int MaxDataPoints = 3600;

        private decimal currentDisplayValue = 0;
        private decimal viewLineValue = 0;

        private bool isEnabled = false;
        private bool isDisplayed = false;
        private bool isActive = false;

        private double controlWidth = 0;
        private int trendDuration = 0;
        /// <summary>
        /// Minimum spacing in milliseconds between display points. A value of 0 means width or
        /// duration is not yet known, and no live display points are added.
        /// </summary>
        private double pointTimeDelta = 0;
        /// <summary>
        /// Capacity of DisplayPoints. Once it is reached, the oldest display points are dropped.
        /// </summary>
        private int numDisplayPoints = 0;
        private System.Windows.Media.Color lineColor;

        /// <summary>
        /// Tick of the last point added live to DisplayPoints. Because it starts at 0, the first
        /// sample passes the spacing test.
        /// </summary>
        private long lastDisplayPointAddTime;

        private BasicMonitor monitor;

        #endregion

        #region Events

        public delegate void DataChangedHandler(object sender, string trendId);

        public event DataChangedHandler DisplayDataChanged;

         #endregion
       
        #region Constructor

        public TrendLine(BasicMonitor inputMonitor)
        {
            Name = inputMonitor.DisplayName;
            Id = inputMonitor.Id;

            DisplayPoints = new List<TrendLinePoint>();
            DataPoints = new List<TrendDataPoint>();
            Paused = false;

            monitor = inputMonitor;
            // From here on, every monitor update arrives in OnValueChanged.
            monitor.OnValueUpdated += OnValueChanged;

            // Captured once here. Normalization in OnValueChanged reads the monitor's current
            // Maximum and Minimum instead.
            MaxValue = monitor.Maximum;
            MinValue = monitor.Minimum;
        }

        #endregion

        #region ISortItem Members

        public string Id { get; set; }

        public int SortOrder { get; set; }
        #endregion

        #region Public Properties

        public PointCollection PointStore { get; set; }

        public string BenchMarkTimeMaxValue { get; set; }

        public string Units
        {
            get { return monitor.Units; }
        }

        public string FormatString
        {
            get { return monitor.FormatString; }
        }

        public decimal MaxValue { get; private set; }

        public decimal MinValue { get; private set; }

        public decimal HistorcialMaximum
        {
            get { return monitor.MaximumRecordedValue; }
        }

        public decimal HistoricalMinimum
        {
            get { return monitor.MinimumRecordedValue; }
        }

        public decimal HistoricalAverage
        {
            get { return monitor.AverageValue; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                NotifyPropertyChanged("IsActive");
            }
        }

        public decimal CurrentDisplayValue
        {
            get
            {
                return currentDisplayValue;
            }
            private set
            {
                currentDisplayValue = value;
                NotifyPropertyChanged("CurrentDisplayValue");
            }
        }

        public System.Windows.Media.Color LineColor
        {
            get
            {
                return lineColor;
            }
            set
            {
                lineColor = value;
                NotifyPropertyChanged("LineColor");
            }
        }

        public string Name { get; private set; }

        public int TrendDuration
        {
            get
            {
                return trendDuration;
            }
            private set
            {
                trendDuration = value;
                // Width and duration both feed the point spacing, so setting either one recomputes
                // it.
                UpdatePointDelta();
            }
        }

        public double ControlWidth
        {
            get
            {
                return controlWidth;
            }
            private set
            {
                controlWidth = value;
                UpdatePointDelta();
            }
        }

        public int NumPoints
        {
            get { return numDisplayPoints; }
        }

        public List<TrendLinePoint> DisplayPoints { get; set; }

        public List<TrendDataPoint> DataPoints { get; set; }
        
        public int ZIndex { get; set; }

        public bool Paused { get; set; }

        public bool IsDisplayed
        {
            get
            {
                return isDisplayed;
            }
            set
            {
                isDisplayed = value;
                NotifyPropertyChanged("IsDisplayed");
            }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;   
                NotifyPropertyChanged("IsEnabled");
            }
        }

        public decimal ViewLineValue
        {
            get
            {
                return viewLineValue;
            }
            set
            {
                viewLineValue = value;
                NotifyPropertyChanged("ViewLineValue");
            }
        }

        public double ControlHeight { get; set; }

        #endregion

        #region Public Methods

        public void UpdateZIndex(int index)
        {
            ZIndex = index;
        }

        public void UpdateViewLinePosition(double positionX)
        {
            if ((ControlWidth <= 0) || (numDisplayPoints <= 0))
            {
                return;
            }

            if (positionX.Equals(0M))
            {
                lock (DisplayPoints)
                {
                    if (DisplayPoints.Count == 0)
                    {
                        return;
                    }
                    ViewLineValue = DisplayPoints[0].RawValue;
                }
            }
            else
            {
                if (positionX >= ControlWidth)
                {
                    return;
                }
                // Each display point covers ControlWidth / numDisplayPoints pixels. For example,
                // width 400 with 100 points gives 4 pixels, so positionX 10 maps to index 2. An
                // index past the current count leaves ViewLineValue unchanged.
                var visibleDeltaPos = ControlWidth / numDisplayPoints;
                var index = (int)(positionX / visibleDeltaPos);

                lock (DisplayPoints)
                {
                    if (index < this.DisplayPoints.Count)
                    {
                        ViewLineValue = this.DisplayPoints[index].RawValue;
                    }
                }
            }            
        }

        public void UpdateControlWidth(double width)
        {
            ControlWidth = width;
            // The new spacing would otherwise apply only to future samples, so the display list is
            // rebuilt from the raw history at once.
            RefreshDisplayPoints();
        }

        /// <summary>
        /// Updates the display duration for displaying trend points.
        /// </summary>
        /// <param name="duration">The duration in seconds to display trendpoints.</param>
        public void UpdateControlDuration(int duration)
        {
            TrendDuration = duration;
            // Rebuilt immediately for the same reason as a width change: the point spacing depends
            // on the duration.
            RefreshDisplayPoints();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the current time stamp in milliseconds.
        /// </summary>
        /// <returns></returns>
        private static long GetCurrentMillisecond()
        {
            // DateTime ticks are 100 ns each, so dividing by TicksPerMillisecond gives local
            // wall-clock milliseconds.
            var tick = DateTime.Now.Ticks;
            return tick / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Recompute the points to be displaye baed ont eh updated pointTimeDelta.
        /// </summary>
        private void RefreshDisplayPoints()
        {
            // The instance lock is taken before either list's lock, the same order OnValueChanged
            // uses.
            lock (this)
            {
                lock (DataPoints)
                {
                    if (DataPoints.Count == 0)
                    {
                        return;
                    }

                    // Starting at twice pointTimeDelta past the newest tick makes the newest
                    // sample pass the first test.
                    var givenTime = DataPoints[DataPoints.Count - 1].Tick + (long)(2 * pointTimeDelta); // Use twice pointTimeDelta for initial comparison
                    var idxList = new List<int>();

                    // Walks from newest to oldest and keeps a sample only when it is more than
                    // pointTimeDelta older than the last kept one. For example, with 1000 ms
                    // spacing and ticks 10000, 9500, 8900 and 8000, only 10000 and 8900 are kept,
                    // because 8000 is just 900 ms older than 8900.
                    for (int i = DataPoints.Count - 1; i >= 0; i--)
                    {
                        long timeInterval = givenTime - DataPoints[i].Tick;
                        if (timeInterval > pointTimeDelta)
                        {
                            idxList.Add(i);
                            givenTime = DataPoints[i].Tick;
                        }
                    }

                    lock (this.DisplayPoints)
                    {
                        DisplayPoints.Clear();
                    }

                    // Kept indexes are in newest-first order, so they are replayed backwards to
                    // add display points oldest first. AddDisplayPointToList then trims to
                    // numDisplayPoints, which leaves the newest ones.
                    for (var i = idxList.Count - 1; i >= 0; i--)
                    {
                        AddDisplayPointToList(DataPoints[idxList[i]]);
                    }
                }

                // Raised even while paused, unlike the live path in AddDisplayPoint.
                if (this.DisplayDataChanged != null)
                {
                    this.DisplayDataChanged(this, this.Id);
                }
            }
        }

        private void UpdatePointDelta()
        {
            if ((ControlWidth <= 0) || (TrendDuration <= 0))
            {
                // Only the spacing is reset. numDisplayPoints keeps its previous value.
                pointTimeDelta = 0;                
            }            
            else if (TrendDuration < (ControlWidth / MinPixelsPerPoint))
            {
                numDisplayPoints = TrendDuration;
                pointTimeDelta = 1000; // In milliseconds
            }
            else
            {                
                numDisplayPoints = ((int)ControlWidth) / MinPixelsPerPoint;
                pointTimeDelta = ((TrendDuration * 1000) / ControlWidth) * MinPixelsPerPoint; // In milliseconds                
            }
        }

        private void OnValueChanged(string id)
        {
            // Nothing is recorded while paused, so the raw history has a gap instead of buffered
            // samples.
            if (this.Paused)
            {
                return;
            }

            var value = monitor.Value;
            var range = monitor.Maximum - monitor.Minimum;
            decimal relativeValue = 0;
            
            // A zero or negative range records nothing, which also avoids a division by zero.
            if (range > 0)
            {                
                // Gives the percent of the range: value 75 with minimum 0 and maximum 150 gives
                // 50. Results are clamped to 0–100 and the undefined-value marker maps to 0, while
                // RawValue keeps the original reading.
                relativeValue = ((value - monitor.Minimum) / range) * 100;
                if ((relativeValue < 0) || (value == (decimal)Constants.MonitorUndefinedValue))
                {
                    relativeValue = 0;
                }
                
                if (relativeValue > 100)
                {
                    relativeValue = 100;
                }

                var dataPoint = new TrendDataPoint { Tick = GetCurrentMillisecond(), RawValue = value, NormalizedValue = relativeValue };

                // Appending and the display check run under one lock, so RefreshDisplayPoints
                // cannot rebuild between them.
                lock (this)
                {
                    AddDataPointToList(dataPoint);
                    AddDisplayPoint(dataPoint);
                }
            }

        }
        
        private void AddDisplayPointToList(TrendDataPoint pt)
        {
            // No display points are kept until a width and duration have set a capacity.
            if (numDisplayPoints == 0)
            {
                return;
            }

            lock (DisplayPoints)
            {
                // Limit display point count
                while (DisplayPoints.Count >= numDisplayPoints)
                {
                    DisplayPoints.RemoveAt(0);
                }

                var lp = new TrendLinePoint
                {
                    RawValue = pt.RawValue,
                    NormalizedValue = pt.NormalizedValue,
                };

                DisplayPoints.Add(lp);
                // Raises PropertyChanged for CurrentDisplayValue while the DisplayPoints lock is
                // held.
                CurrentDisplayValue = pt.RawValue;
            }
            
        }

        private void AddDataPointToList(TrendDataPoint pt)
        {
            lock (DataPoints)
            {
                // Limit data point count
                while (DataPoints.Count >= MaxDataPoints)
                {
                    // Rolling window: the oldest samples are dropped so the history never exceeds
                    // MaxDataPoints.
                    DataPoints.RemoveAt(0);
                }
                
                DataPoints.Add(pt);
            }
        }

        private void AddDisplayPoint(TrendDataPoint pt)
        {
            lock (this)
            {
                if ((pointTimeDelta != 0) && (DataPoints != null) && (DataPoints.Count > 0))
                {
                    // Limits live display points to one per pointTimeDelta. For example, with 3000
                    // ms spacing and samples one second apart, every third sample is added. A
                    // rebuild in RefreshDisplayPoints does not reset lastDisplayPointAddTime.
                    if (pt.Tick - lastDisplayPointAddTime >= pointTimeDelta)
                    {
                        lastDisplayPointAddTime = pt.Tick;
                        AddDisplayPointToList(pt);
                        // Listeners are notified only when a point was added and the line is not
                        // paused.
                        if (DisplayDataChanged != null && this.Paused == false)
                        {
                            DisplayDataChanged(this, this.Id);
                        }
                    }
                }
            }
        }
        
        #endregion 

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
