/*
 * Wraps a TrendLine for a chart view, passing through its display state and turning its
 * notifications into property changes for binding. Size, duration, play/pause and view-line calls
 * are forwarded to the TrendLine. When display data changes, it re-announces TrendLine and, if
 * tracking is on, re-applies the last view-line position so the shown value follows the new
 * points.
 */
using System.ComponentModel;
using System.Windows.Media;
using PerfTune.Managers;

namespace PerfTune.ViewModels.Trend
{
    public class TrendLineViewModel : ViewModelBase<TrendLineViewModel>
    {
        #region Properties

        private bool isViewLineTrackingEnabled = false;
        private double lastViewLinePosition = 0;

        #endregion

        #region Constructor

        public TrendLineViewModel(TrendLine line)
        {
            Id = line.Id;
            TrendLine = line;
            TrendLine.DisplayDataChanged += OnDisplayDataChanged;
            // A brush built from the line's current color. OnPropertyChanged replaces it whenever
            // LineColor changes.
            LineColor = new SolidColorBrush(line.LineColor);

            TrendLine.PropertyChanged += OnPropertyChanged;
            // Starting stacking order. OnPropertyChanged moves it to 106 or -2 when IsActive
            // changes.
            ZIndex = 1;
        }

        #endregion

        #region Public Properties

        public string Id { get; private set; }

        public bool IsDisplayed
        {
            get { return TrendLine.IsDisplayed; }
        }

        public bool IsActive
        {
            get { return TrendLine.IsActive; }
        }

        /// <summary>
        /// Gets the ZIndex.
        /// </summary>
        public int ZIndex { get; set; }

        public int SortOrder
        {
            get { return TrendLine.SortOrder; }
        }

        public SolidColorBrush LineColor { get; set; }

        public TrendLine TrendLine { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Plays or pauses the trend line.
        /// </summary>
        /// <param name="playing"></param>
        public void PlayGraph(bool playing)
        {
            // While paused, the TrendLine ignores monitor updates, so no samples are recorded
            // until play resumes.
            TrendLine.Paused = !playing;
        }

        public void EnableViewLineTracking(bool isEnabled)
        {
            isViewLineTrackingEnabled = isEnabled;
        }

        public void UpdateViewLineTracking(double positionX)
        {
            // Stored so OnDisplayDataChanged can re-apply the same position after the points
            // shift.
            lastViewLinePosition = positionX;
            TrendLine.UpdateViewLinePosition(positionX);
        }

        public void UpdateDimensions(double width, double height)
        {
            TrendLine.ControlHeight = height;
            // Setting the width recomputes the point spacing and rebuilds the display points.
            TrendLine.UpdateControlWidth(width);
        }

        public void UpdateDuration(int duration)
        {
            TrendLine.UpdateControlDuration(duration);
        }
        #endregion

        private void OnDisplayDataChanged(object sender, string trendId)
        {
            // The TrendLine reference itself does not change. Raising its name makes bindings
            // re-read its points.
            NotifyPropertyChanged(p => p.TrendLine);
            if (isViewLineTrackingEnabled)
            {
                UpdateViewLineTracking(lastViewLinePosition);
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsDisplayed":
                    NotifyPropertyChanged(p => p.IsDisplayed);
                    break;
                case "IsActive":
                    // Active lines are raised to ZIndex 106 and inactive ones are sent to -2.
                    // ZIndex and IsActive are then both announced.
                    if (TrendLine.IsActive)
                    {
                        ZIndex = 106;
                    }
                    else
                    {
                        ZIndex = -2;
                    }
                    NotifyPropertyChanged(p => p.ZIndex);
                    NotifyPropertyChanged(p => p.IsActive);
                    break;
                case "LineColor":
                    // A new brush is built from the line's updated color and announced.
                    LineColor = new SolidColorBrush(TrendLine.LineColor);
                    NotifyPropertyChanged(p => p.LineColor);
                    break;
            }
        }
    }
}
