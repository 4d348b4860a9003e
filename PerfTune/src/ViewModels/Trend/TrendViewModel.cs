/*
 * Drives the trend chart and its legend. TrendViewModel keeps two collections, one of line view
 * models and one of category view models, for the enabled trend lines. Initialize builds them from
 * the trend manager, and the manager's enable, reorder and re-sort events keep them in step. The
 * selected duration is saved through the state manager and pushed to every line. Control size and
 * mouse position go to the lines for drawing and for the view line. Play and Pause clicks pause or
 * resume the lines and the manager together. TrendCategoryViewModel is the legend entry for one
 * trend line: it formats current, range and historical values, passes checkbox and hover actions
 * to the trend manager, and relays the line's property changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Globalization;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Windows.Input;
using System.Data;
using BravaRex.Common;
using PerfTune.Utilities;
using PerfTune.Managers;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon;
using PerfTune.Interfaces;
using System.Runtime.CompilerServices;

namespace PerfTune.ViewModels.Trend
{
    public class TrendViewModel: ViewModelBase<TrendViewModel>, IMouseMoveViewModelHandler, IButtonViewModel
    {
        #region Dependency Properties

        /// <summary>
        /// Attached properties whose change callbacks hook mouse and button events in the view up
        /// to this view model through MouseMoveTag and the button tags.
        /// </summary>
        public static readonly DependencyProperty MouseMoveHandlerProperty = DependencyProperty.RegisterAttached("MouseMoveHandler", typeof(bool), typeof(TrendViewModel), new UIPropertyMetadata(false, MouseMoveViewModelHandler.Callback));
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(TrendViewModel), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        #endregion

        #region Member Variables

        /// <summary>
        /// Resolved only in Initialize; IsPlayVisible and IsPauseVisible read it, so they cannot be
        /// evaluated before Initialize runs.
        /// </summary>
        private IMonitoringManager monitoringMgr;
        private ITrendManager trendsManager;
        private string selectedMinimum = string.Empty;
        private string selectedMaximum = string.Empty;
        private bool isLegendScrollRequired = false;
        /// <summary>
        /// Zero means no duration has been chosen yet, and UpdateControlDuration ignores it.
        /// </summary>
        private int currentTrendDuration = 0;
        /// <summary>
        /// The last size is kept so that a trend line enabled later can be sized in
        /// OnTrendEnabledChanged.
        /// </summary>
        private double controlWidth = 0.0;
        private double controlHeight = 0.0;
        private double viewLineXPosition = 0.0;
        /// <summary>
        /// Set by MouseEnter and MouseLeave; MouseMove does nothing while it is false.
        /// </summary>
        private bool isMouseCaptured = false;
        private bool isViewLineVisible = false;
        private bool isPlaying = false;
        /// <summary>
        /// Snapshot of the temperature unit, used when formatting the selected minimum and maximum;
        /// OnTemperatureUnitsChanged refreshes it.
        /// </summary>
        private bool useFahrenheight = false;

        #endregion

        #region Properties

        public TrendViewModel()
        {
            isPlaying = true;
            this.MouseMoveTag = new MouseMoveTag { PropertyName = "Mouse", ViewModel = this };
            this.PlayButtonTag = new ButtonTag { PropertyName = "Play", ViewModel = this };
            this.PauseButtonTag = new ButtonTag { PropertyName = "Pause", ViewModel = this };
            // Keys are durations in seconds, paired with their display labels; 300 is the default
            // used in Initialize.
            this.PossibleDurations = new List<KeyValuePair<int, string>>();
            this.PossibleDurations.Add(new KeyValuePair<int, string>(60, "1 Minute"));
            this.PossibleDurations.Add(new KeyValuePair<int, string>(120, "2 Minutes"));
            this.PossibleDurations.Add(new KeyValuePair<int, string>(180, "3 Minutes"));
            this.PossibleDurations.Add(new KeyValuePair<int, string>(300, "5 Minutes"));
            this.PossibleDurations.Add(new KeyValuePair<int, string>(600, "10 Minutes"));
            this.PossibleDurations.Add(new KeyValuePair<int, string>(1800, "30 Minutes"));
            this.PossibleDurations.Add(new KeyValuePair<int, string>(3600, "1 Hour"));
        }

        public ButtonTag PauseButtonTag { get; set; }
        public ButtonTag PlayButtonTag { get; set; }

        public string SelectedMinimum
        {
            get { return selectedMinimum; }
            set { selectedMinimum = value; NotifyPropertyChanged("SelectedMinimum"); }
        }

        public string SelectedMaximum
        {
            get { return selectedMaximum; }
            set { selectedMaximum = value; NotifyPropertyChanged("SelectedMaximum"); }
        }

        /// <summary>
        /// Play shows only while paused and Pause only while playing, and both stay hidden whenever
        /// monitoring is not running.
        /// </summary>
        public bool IsPlayVisible
        {
            get { return !isPlaying && monitoringMgr.IsRunning(); }
        }

        public bool IsPauseVisible
        {
            get { return isPlaying && monitoringMgr.IsRunning(); }
        }

        public bool IsLegendScrollRequired
        {
            get { return isLegendScrollRequired; }
            set { isLegendScrollRequired = value; NotifyPropertyChanged("IsLegendScrollRequired"); }
        }

        public int CurrentTrendDuration
        {
            get { return currentTrendDuration; }
            // Any assignment, including one from the view, saves the value and pushes it to every
            // line through UpdateControlDuration.
            set { currentTrendDuration = value; UpdateControlDuration();}
        }

        public List<KeyValuePair<int, string>> PossibleDurations { get; set; }

        public bool IsViewLineVisible
        {
            get { return isViewLineVisible; }
            private set { isViewLineVisible = value; NotifyPropertyChanged("IsViewLineVisible"); }
        }

        public double ViewLineXPosition
        {
            get { return viewLineXPosition; }
            set { viewLineXPosition = value; NotifyPropertyChanged("ViewLineXPosition"); }
        }

        public MouseMoveTag MouseMoveTag { get; set; }

        /// <summary>
        /// Both collections are created in Initialize and kept in ascending SortOrder by Resort.
        /// </summary>
        public SortableObservableCollection<TrendLineViewModel> TrendLineViewModels { get; set; }
        public SortableObservableCollection<TrendCategoryViewModel> TrendCategoryViewModels { get; set; }


        #endregion

        #region Public Methods

        #region SetAndGetProperties

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        public static bool GetMouseMoveHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseMoveHandlerProperty);
        }

        public static void SetMouseMoveHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(MouseMoveHandlerProperty, value);
        }

        #endregion

        /// <summary>
        /// The collections are created before any events can add to them. The duration is applied
        /// after the lines exist so that each line receives it. The monitoring manager is resolved
        /// last, before the play and pause properties are read.
        /// </summary>
        public void Initialize()
        {
            TrendLineViewModels = new SortableObservableCollection<TrendLineViewModel>();
            TrendCategoryViewModels = new SortableObservableCollection<TrendCategoryViewModel>();
           
            ITrendManager mgr = IoC.Resolve<ITrendManager>();
            mgr.OnNotifyOrderChanged += TrendManager_OnNotifyOrderChanged;
            mgr.OnTrendEnabledChanged += OnTrendEnabledChanged;
            mgr.OnResort += this.OnResort;


            List<TrendLine> trends = mgr.GetAllTrendLines();
            foreach (TrendLine trend in trends)
            {
                // Disabled trends get no view models here; OnTrendEnabledChanged adds them when
                // they are enabled.
                if (trend.IsEnabled)
                {
                    this.TrendLineViewModels.Add(new TrendLineViewModel(trend));
                    this.TrendCategoryViewModels.Add(new TrendCategoryViewModel(trend));
                }
            }

            mgr.OnActiveTrendChanged += OnActiveTrendChanged;

            IStateManager stateManager = IoC.Resolve<IStateManager>();
            // Defaults to 300 seconds. A saved "600" gives 10 minutes, while an unparsable value
            // is caught by the handler below and leaves 300.
            int duration = 300;
            string lastDuration = stateManager.GetState("TrendViewModel_TrendDuration");
            if (string.IsNullOrEmpty(lastDuration) == false)
            {
                try
                {
                    duration = Convert.ToInt32(lastDuration, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception in TrendViewModel Initialize : " + ex.ToString());
                }
            }
            
            // Assigning through the property writes the duration back to the state store and
            // updates every line just created.
            this.CurrentTrendDuration = duration;

            this.monitoringMgr = IoC.Resolve<IMonitoringManager>();
            this.trendsManager = IoC.Resolve<ITrendManager>();
            this.useFahrenheight = monitoringMgr.MonitorAsFahrenheit;
            monitoringMgr.OnTemperatureUnitsChanged += this.OnTemperatureUnitsChanged;

            // Start and stop share one handler because both only change which of Play or Pause is
            // visible.
            this.monitoringMgr.OnMonitorStop += MonitoringMgr_OnMonitorStopStart;
            this.monitoringMgr.OnMonitorStart += MonitoringMgr_OnMonitorStopStart;
        }

        private void MonitoringMgr_OnMonitorStopStart()
        {
            NotifyPropertyChanged("IsPauseVisible");
            NotifyPropertyChanged("IsPlayVisible");
        }

        public void UpdateControlDuration()
        {
            int currentTrendDuration = this.CurrentTrendDuration;

            // Zero is the unset initial value, so nothing is saved or pushed.
            if (currentTrendDuration == 0)
            {
                return;
            }

            IStateManager stateManager = IoC.Resolve<IStateManager>();
            stateManager.UpdateState("TrendViewModel_TrendDuration", currentTrendDuration.ToString(CultureInfo.InvariantCulture));

            foreach (TrendLineViewModel viewModel in this.TrendLineViewModels)
            {
                viewModel.UpdateDuration(currentTrendDuration);
            }
        }

        /// <summary>
        /// The size is stored even when the collections do not exist yet, so lines created later
        /// can still use it.
        /// </summary>
        public void UpdateControlDimensions(double width, double height)
        {
            this.controlWidth = width;
            this.controlHeight = height;

            if (this.TrendCategoryViewModels == null)
            {
                return;
            }

            foreach (TrendLineViewModel viewModel in this.TrendLineViewModels)
            {
                viewModel.UpdateDimensions(width, height);
            }
        }

        #region IMouseMovePropertyChangedHandler

        /// <summary>
        /// Entering the chart shows the view line and turns on tracking. With tracking on, each
        /// category stops overwriting its active value with the current value.
        /// </summary>
        public void MouseEnter(string propertyName)
        {
            this.isMouseCaptured = true;
            this.IsViewLineVisible = true;
     
            foreach (TrendCategoryViewModel viewModel in this.TrendCategoryViewModels)
            {          
                viewModel.EnableViewLineTracking(true);
            }
            // ToList takes a snapshot, so the loop works on a fixed copy of the lines.
            this.TrendLineViewModels.ToList().ForEach(p => p.EnableViewLineTracking(true));
        }
        
        public void MouseLeave(string propertyName)
        {
            this.isMouseCaptured = false;
            this.IsViewLineVisible = false;
            
            foreach (TrendCategoryViewModel viewModel in this.TrendCategoryViewModels)
            {
                viewModel.EnableViewLineTracking(false);
            }
            this.TrendLineViewModels.ToList().ForEach(p => p.EnableViewLineTracking(false));
        }
        
        /// <summary>
        /// The x position is measured in the sender element's coordinates and sent to every line,
        /// which updates its ViewLineValue.
        /// </summary>
        public void MouseMove(string propertyName, object sender, MouseEventArgs e)
        {
            if (this.isMouseCaptured == false)
            {
                return;
            }

            FrameworkElement element = sender as FrameworkElement;
            // Mouse moves are expected only from a FrameworkElement.
            Contract.Assert(element != null, "element must not be null");

            double xValue = e.GetPosition(element).X;
            this.ViewLineXPosition = xValue;
            foreach (TrendLineViewModel viewModel in this.TrendLineViewModels)
            {                             
                viewModel.UpdateViewLineTracking(xValue);
            }
        }

        #endregion

        /// <summary>
        /// isPlay true resumes; the manager receives the opposite flag, which is its paused state,
        /// for both itself and all its lines.
        /// </summary>
        public void SetPlayPauseProperty(bool isPlay)
        {
            this.PlayGraph(isPlay);
            this.trendsManager.SetTrendPauseValue(!isPlay);
            this.trendsManager.PauseAllTrendLines(!isPlay);
        }
        #endregion

        #region IButtonViewModel

        public void ButtonClick(string propertyName)
        {
            // Clicks are ignored while monitoring is not running, matching the buttons being
            // hidden then.
            if (this.monitoringMgr.IsRunning())
            {
                switch (propertyName)
                {
                    case "Play":
                        {
                            SetPlayPauseProperty(true);
                            break;
                        }
                    case "Pause":
                        {
                            SetPlayPauseProperty(false);
                            break;
                        }
                }             
            }
        }

        /// <summary>
        /// Updates the local flag and each line, then re-notifies both button visibilities. Unlike
        /// SetPlayPauseProperty, it leaves the trend manager unchanged.
        /// </summary>
        public void PlayGraph(bool playing)
        {
            isPlaying = playing;
            foreach (TrendLineViewModel viewModel in this.TrendLineViewModels)
            {
                viewModel.PlayGraph(playing);
            }

            NotifyPropertyChanged("IsPlayVisible");
            NotifyPropertyChanged("IsPauseVisible");
           
        }
        #endregion

        #region Private Methods

        private void OnResort()
        {
            this.Resort();
        }

        /// <summary>
        /// Sorts both collections by ascending SortOrder, so orders 3, 1, 2 become 1, 2, 3, keeping
        /// legend and lines in the same order.
        /// </summary>
        private void Resort()
        {
            this.TrendCategoryViewModels.Sort(p => p.SortOrder, ListSortDirection.Ascending);
            this.TrendLineViewModels.Sort(p => p.SortOrder, ListSortDirection.Ascending);
        }

        /// <summary>
        /// An empty TrendId clears the selected range. Otherwise the minimum and maximum of the
        /// matching line are formatted using the current temperature unit.
        /// </summary>
        private void OnActiveTrendChanged(object sender, TrendChangedEventArgs trendArgs)
        {
            if (trendArgs == null)
                return;
            TrendLineViewModel viewModel = this.TrendLineViewModels.FirstOrDefault(p => p.Id == trendArgs.TrendId);
            if (string.IsNullOrEmpty(trendArgs.TrendId) == false)
            {
                this.SelectedMinimum = StringHelpers.FormatMonitorValue(viewModel.TrendLine.FormatString, viewModel.TrendLine.Units, viewModel.TrendLine.MinValue, useFahrenheight);
                this.SelectedMaximum = StringHelpers.FormatMonitorValue(viewModel.TrendLine.FormatString, viewModel.TrendLine.Units, viewModel.TrendLine.MaxValue, useFahrenheight);
            }
            else
            {
                this.SelectedMinimum = string.Empty;
                this.SelectedMaximum = string.Empty;
            }
        }

        private void TrendManager_OnNotifyOrderChanged(object sender, EventArgs e)
        {
            this.Resort();
        }

        private void OnTemperatureUnitsChanged()
        {

            // Reads the unit from a freshly resolved monitoring manager rather than the stored
            // field.
            this.useFahrenheight = IoC.Resolve<IMonitoringManager>().MonitorAsFahrenheit;
        }

        /// <summary>
        /// Enabling adds category and line view models only where none exists for that id, which
        /// avoids duplicates. Disabling removes whichever exist. Afterwards the collections are
        /// re-sorted and the manager's pause state is reapplied.
        /// </summary>
        private void OnTrendEnabledChanged(object sender, TrendChangedEventArgs trendArgs)
        {
            Contract.Assert(sender != null, "sender must not be null");
            Contract.Assert(trendArgs != null, "trendArgs must not be null");

            // Nothing is left to remove or sort when the lines are already empty and a trend is
            // being disabled.
            if (this.TrendLineViewModels.Count == 0 && trendArgs.Enabled == false)
                return; //if we've cleared all, we don't need to resort
            TrendCategoryViewModel viewModel = this.TrendCategoryViewModels.FirstOrDefault(p => p.Id == trendArgs.TrendId);
            TrendLineViewModel lineviewModel = this.TrendLineViewModels.FirstOrDefault(p => p.Id == trendArgs.TrendId);

            ITrendManager manager = IoC.Resolve<ITrendManager>();
            if (trendArgs.Enabled)
            {
                TrendLine trend = manager.GetAllTrendLines().FirstOrDefault(p => p.Id == trendArgs.TrendId);
                if (trend != null)
                {
                    // The trend gets the current duration before its view models are built, so a
                    // new line starts with the chart's time span.
                    trend.UpdateControlDuration(this.CurrentTrendDuration);
                    if (viewModel == null)
                    {
                        this.TrendCategoryViewModels.Add(new TrendCategoryViewModel(trend));                        
                    }
                    if (lineviewModel == null)
                    {
                        TrendLineViewModel trendVM = new TrendLineViewModel(trend);
                        // A new line needs the stored size because UpdateControlDimensions reaches
                        // only lines that already exist.
                        trendVM.UpdateDimensions(this.controlWidth, this.controlHeight);
                        this.TrendLineViewModels.Add(trendVM);
                    }
                }
            }
            else
            {
                if (viewModel != null)
                {
                    this.TrendCategoryViewModels.Remove(viewModel);
                }
                if (lineviewModel != null)
                {
                    this.TrendLineViewModels.Remove(lineviewModel);
                }
            }

            // Callers can set PreventSort, for example while changing many trends at once, and
            // trigger the sort themselves.
            if (!trendArgs.PreventSort)
            {
                this.Resort();
            }

            // Reapplies the manager's pause state to every line, including a new one; when the
            // manager is paused this calls SetPlayPauseProperty(false).
            SetPlayPauseProperty(!trendsManager.IsTrendPaused());
        }


        #endregion
    }

    /// <summary>
    /// Legend entry for one trend line: it shows the name, colour, current value, range and
    /// historical statistics, and sends checkbox and hover actions to the trend manager by trend
    /// id.
    /// </summary>
    public class TrendCategoryViewModel : ViewModelBase<TrendCategoryViewModel>, ICheckBoxViewModel, IMouseMoveViewModelHandler
    {
        private TrendLine trendLine;

        #region Dependency Properties

        public static readonly DependencyProperty CheckboxHandlerProperty = DependencyProperty.RegisterAttached("CheckboxHandler", typeof(bool), typeof(TrendCategoryViewModel), new UIPropertyMetadata(false, CheckBoxViewModelHandler.Callback));
        public static readonly DependencyProperty MouseMoveHandlerProperty = DependencyProperty.RegisterAttached("MouseMoveHandler", typeof(bool), typeof(TrendCategoryViewModel), new UIPropertyMetadata(false, MouseMoveViewModelHandler.Callback));

        #endregion

        #region Member Variables

        private string activeValueDisplay = string.Empty;
        private bool isViewLineTrackingEnabled = false;
        private bool useFahrenheight = false;           
        private string usableFormatString = string.Empty;

        #endregion

        #region Properties

        public TrendCategoryViewModel(TrendLine trend)
        {
            // Automation ids include the trend id, so each legend row can be told apart.
            this.CheckboxAutomationId = "TrendLineToggle:" + trend.Id;
            this.DisplayNameAutomationId = "TrendLineName:" + trend.Id;
            this.DisplayValueAutomationId = "TrendLineValue:" + trend.Id;
            this.CheckTag = new CheckBoxTag { Property = "CheckBox", ViewModel = this };
            this.MouseMoveTag = new MouseMoveTag { PropertyName = "MouseMove", ViewModel = this };
            trendLine = trend;
            this.DisplayName = trend.Name;
            this.Id = trend.Id;
            this.Enabled = true;
            // Property changes of the trend line are relayed through OnPropertyChanged so that the
            // view sees them on this object.
            trendLine.PropertyChanged += OnPropertyChanged;
            this.DisplayColor = new SolidColorBrush(trend.LineColor);    
            trendLine.DisplayDataChanged += OnDisplayDataChanged;
            // Called once with a null sender to fill every display string before the first data
            // update arrives.
            OnDisplayDataChanged(null, string.Empty);
            IMonitoringManager monmgr = IoC.Resolve<IMonitoringManager>();
            this.useFahrenheight = monmgr.MonitorAsFahrenheit;
            monmgr.OnTemperatureUnitsChanged += this.OnTemperatureUnitsChanged;
        }

        public string CheckboxAutomationId { get; private set; }
        public string DisplayNameAutomationId { get; private set; }
        public string DisplayValueAutomationId { get; private set; }
        public CheckBoxTag CheckTag { get; set; }
        public MouseMoveTag MouseMoveTag { get; set; }

        
        /// <summary>
        /// Holds the current value while view-line tracking is off and the view-line value while it
        /// is on.
        /// </summary>
        public string ActiveValueDisplay
        {
            get { return activeValueDisplay; }
            private set { activeValueDisplay = value; NotifyPropertyChanged(p => p.ActiveValueDisplay); }
        }

        public bool IsActive
        {
            get { return trendLine.IsActive; }
        }

        public bool IsDisplayed
        {
            get { return trendLine.IsDisplayed; }
        }

        /// <summary>
        /// These four are updated only in OnDisplayDataChanged, which raises their notifications
        /// after setting them.
        /// </summary>
        public string DisplayRange { get; set; }
        public string MonitorMinimum { get; set; }
        public string MonitorMaximum { get; set; }
        public string AvgHistoricalValue { get; set; }

        public bool Enabled { get; set; }
        public string DisplayName { get; set; }
        public SolidColorBrush DisplayColor { get; set; }
        public string Id { get; set; }
        public int SortOrder { get { return this.trendLine.SortOrder; } }


        #endregion

        #region Public Methods

        #region IMouseMovePropertyChangedHandler

        /// <summary>
        /// While enabled, OnDisplayDataChanged leaves ActiveValueDisplay alone and ViewLineValue
        /// changes fill it instead.
        /// </summary>
        public void EnableViewLineTracking(bool isEnabled)
        {
            this.isViewLineTrackingEnabled = isEnabled;
        }

        public void DisplayTrend(bool display)
        {
            ITrendManager trendMgr = IoC.Resolve<ITrendManager>();
            trendMgr.DisplayTrend(this.Id, display);
        }

        public void ActivateTrend(bool active)
        {
            ITrendManager trendMgr = IoC.Resolve<ITrendManager>();
            trendMgr.ActivateTrend(this.Id, active);
        }
        #endregion

        #region SetAndGetProperties

        public static bool GetMouseMoveHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseMoveHandlerProperty);
        }

        public static void SetMouseMoveHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(MouseMoveHandlerProperty, value);
        }

        public static bool GetCheckboxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(CheckboxHandlerProperty);
        }

        public static void SetCheckboxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(CheckboxHandlerProperty, value);
        }

        #endregion

        #endregion

        #region IButtonViewModel

        /// <summary>
        /// The checkbox toggles display through the manager. The result returns as an IsDisplayed
        /// change on the trend line, which OnPropertyChanged relays.
        /// </summary>
        public void UpdateCheck(string propertyName, bool isChecked)
        {
            this.DisplayTrend(isChecked);
        }

        /// <summary>
        /// Hovering a legend row marks its trend active in the manager, and leaving clears it.
        /// </summary>
        public void MouseEnter(string propertyName)
        {
            ActivateTrend(true);
        }

        public void MouseLeave(string propertyName)
        {
            ActivateTrend(false);
        }

        public void MouseMove(string propertyName, object sender, MouseEventArgs e)
        {
            // not expected
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Refreshes the range as the formatted minimum and maximum joined by "-", along with the
        /// historical maximum, minimum and average. The active value changes only while tracking is
        /// off, so the view line's value is not overwritten.
        /// </summary>
        private void OnDisplayDataChanged(object sender, string trendId)
        {
            if (isViewLineTrackingEnabled == false)
            {
                this.ActiveValueDisplay = FormatMonitorValue(this.trendLine.CurrentDisplayValue, this.trendLine.Units, this.trendLine.FormatString); ;
            }
            
            this.DisplayRange = FormatMonitorValue(this.trendLine.MinValue, this.trendLine.Units, this.trendLine.FormatString);
            this.DisplayRange += "-";
            this.DisplayRange += FormatMonitorValue(this.trendLine.MaxValue, this.trendLine.Units,this.trendLine.FormatString);

            this.MonitorMaximum = FormatMonitorValue(this.trendLine.HistorcialMaximum, this.trendLine.Units, this.trendLine.FormatString);
            this.MonitorMinimum = FormatMonitorValue(this.trendLine.HistoricalMinimum, this.trendLine.Units, this.trendLine.FormatString);
            this.AvgHistoricalValue = FormatMonitorValue(this.trendLine.HistoricalAverage, this.trendLine.Units, this.trendLine.FormatString);

            NotifyPropertyChanged(p => p.DisplayRange);
            NotifyPropertyChanged(p => p.MonitorMaximum);
            NotifyPropertyChanged(p => p.MonitorMinimum);
            NotifyPropertyChanged(p => p.AvgHistoricalValue);
        }

        private void OnDisplayChanged()
        {
        }

        private void OnTemperatureUnitsChanged()
        {
            this.useFahrenheight = IoC.Resolve<IMonitoringManager>().MonitorAsFahrenheit;
        }

        /// <summary>
        /// Only the listed trend-line properties are relayed; a ViewLineValue change reformats the
        /// active value, and a LineColor change rebuilds the brush.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsDisplayed":
                    NotifyPropertyChanged(p => p.IsDisplayed);
                    break;
                case "IsActive":
                    NotifyPropertyChanged(p => p.IsActive);
                    break;
                case "ViewLineValue":
                    {
                        this.ActiveValueDisplay = FormatMonitorValue(this.trendLine.ViewLineValue, this.trendLine.Units, this.trendLine.FormatString);
                    }
                    break;
                case "LineColor":
                    {
                        this.DisplayColor = new SolidColorBrush(this.trendLine.LineColor);
                        NotifyPropertyChanged(p => p.DisplayColor);
                    }
                    break;
            }
        }

        /// <summary>
        /// Reorders the arguments into the helper's order and applies this entry's current
        /// temperature unit.
        /// </summary>
        private string FormatMonitorValue(decimal value, string units,string format)
        {
            return StringHelpers.FormatMonitorValue(format,units, value, this.useFahrenheight);
        }

        #endregion
    }
}
