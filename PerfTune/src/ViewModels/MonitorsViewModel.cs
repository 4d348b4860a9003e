/*
 * Backs the monitors panel. The constructor resolves the monitoring manager, trend manager and
 * primary display view model, subscribes to their events, and builds the commands and the period
 * list. Initialize must run next: it fills BasicMonitors with the visible monitors, reads the
 * stored polling period, and starts a thread that applies that period once the manager reports
 * ready. Manager events then keep the collection, the button visibilities and the logging flags in
 * step. SortMonitors queues a sort on the dispatcher set by SetDispatcher and pushes the shown
 * monitor IDs back to the manager. The CODE_ANALYSIS symbol keeps the SuppressMessage attribute
 * below in the build, because that attribute is conditional on it.
 */
#define CODE_ANALYSIS

using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.Utilities;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon;


namespace PerfTune.ViewModels
{
    public static class ExceptionHelper<T, R>
    {
        public static R Wrap(
            Func<T, R> d,
            R defaultReturn
            )
        {
            return defaultReturn;
        }
    }

    public class MonitorsViewModel : ViewModelBase<MonitorsViewModel>, IMonitorsViewModel
    {
        #region private memder variables

        private Dispatcher dispatcher;
        private IMonitoringManager monitoringManager;
        private ITrendManager trendManager;
        /// <summary>
        /// Holds the polling period in milliseconds. Initialize may replace it with the stored
        /// value, and the CurrentMonitorPeriod setter pushes and stores it.
        /// </summary>
        private int currentMonitorPeriod = defaultMonitorPeriod;
        private bool isMonitorLoggingActive = false;
        private IPrimaryDisplayViewModel displayViewModel;
        /// <summary>
        /// Backing fields for the start and stop logging buttons. The IsMonitorLoggingActive setter
        /// switches them together, so one of the two is visible and the other collapsed.
        /// </summary>
        private System.Windows.Visibility StartLoggingEnabled = System.Windows.Visibility.Visible;
        private System.Windows.Visibility StopLoggingEnabled = System.Windows.Visibility.Collapsed;
        private bool isViewLogEnabled = false;
        private bool isMonitorLoggingEnabled = false;
        /// <summary>
        /// Starts true to match the Stop button being shown at first. OnMonitorStop and
        /// OnMonitorStart keep it current, and DisplayChanged reads it.
        /// </summary>
        private bool isMonitorRunning = true;
        /// <summary>
        /// Period bounds and step in milliseconds. InitMonitorPeriods builds its list from them,
        /// and Initialize polls at the minimum until the monitors are ready.
        /// </summary>
        private const int minimumMonitorPeriod = 100;
        private const int maximumMonitorPeriod = 5000;
        private const int monitorPeriodIncrement = 100;
        private const int defaultMonitorPeriod = 1000;
        public bool promptDeleteLogOption { get; set; } = true; // This is ONLY for Mock testing purposes.  Default to true
        #endregion

        #region Public Properties
        /// <summary>
        /// Filled once by the constructor with pairs of a period in milliseconds and its label.
        /// </summary>
        public List<KeyValuePair<int, string>> MonitorPeriods { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Subscribes to the start and stop events here, before Initialize creates BasicMonitors.
        /// All four can-execute functions return true, so they never disable their buttons. The
        /// instance is stored in MonitorsViewInstance last, after its state is built.
        /// </summary>
        public MonitorsViewModel()
        {
            monitoringManager = IoC.Resolve<IMonitoringManager>();
            trendManager = IoC.Resolve<ITrendManager>();
            displayViewModel = IoC.Resolve<IPrimaryDisplayViewModel>();
            monitoringManager.OnMonitorStop += OnMonitorStop;
            monitoringManager.OnMonitorStart += OnMonitorStart;
            displayViewModel.OnDisplayDimensionsChanged += OnDisplayViewChange;
            StopMonitorsCommand = new ParameterlessCommand(() => StopMonitoring(), () => CanStopMonitoring());
            StartMonitorsCommand = new ParameterlessCommand(() => StartMonitoring(), () => CanStartMonitoring());
            OpenMonitorModeCommand = new ParameterlessCommand(() => OpenMonitorMode(), () => CanOpenMonitorMode());
            CloseMonitorModeCommand = new ParameterlessCommand(() => CloseMonitorMode(), () => CanCloseMonitorMode());
            InitMonitorPeriods();
            MonitorsViewInstance = this;
        }

        /// <summary>
        /// SortMonitors queues its sort on this dispatcher. Until this is set, sorts are skipped
        /// and only the active IDs are pushed.
        /// </summary>
        public void SetDispatcher(Dispatcher d)
        {
            dispatcher = d;
        }
        #endregion

        /// <summary>
        /// Handles the manager's stop event. It turns logging off, shows the Start button and hides
        /// the Stop button.
        /// </summary>
        private void OnMonitorStop()
        {
            IsMonitorLoggingEnabled = false;
            isMonitorRunning = false;
            ShowStartMonitors = System.Windows.Visibility.Visible;
            ShowStopMonitors = System.Windows.Visibility.Collapsed;
            // The setter is called only when logging was active. That way
            // UpdateMonitorLoggingStatus(false) reaches the manager only to end a running session.
            if (IsMonitorLoggingActive)
            {
                IsMonitorLoggingActive = false;
            }
        }

        private void OnMonitorStart()
        {
            // Logging can start only if at least one monitor is shown. BasicMonitors is null until
            // Initialize runs, so the start and stop events must not arrive before then.
            IsMonitorLoggingEnabled = BasicMonitors.Count() > 0;
            isMonitorRunning = true;
            ShowStartMonitors = System.Windows.Visibility.Collapsed;
            ShowStopMonitors = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// The size and splitter arguments are not used. Only the current display mode decides
        /// which of the two mode buttons is shown.
        /// </summary>
        private void OnDisplayViewChange(GridLength gutterHeight, GridLength displayHeight, Boolean isSplitterDisplayed)
        {
            var mode = displayViewModel.PrimaryDisplayMode;
            if (mode == DisplayMode.MonitorsOnly)
            {
                ShowCloseMonitorMode = Visibility.Visible;
                ShowOpenMonitorMode = Visibility.Collapsed;
            }
            else
            {
                ShowCloseMonitorMode = Visibility.Collapsed;
                ShowOpenMonitorMode = Visibility.Visible;
            }
        }

        #region Commands

        public ICommand StopMonitorsCommand { get; set; }
        public ICommand StartMonitorsCommand { get; set; }
        public ICommand OpenMonitorModeCommand { get; set; }
        public ICommand CloseMonitorModeCommand { get; set; }

        private bool CanStopMonitoring()
        {
            return true;
        }

        /// <summary>
        /// Stops polling and passes true to StopTrendLines. The button visibilities change later,
        /// when the manager raises OnMonitorStop.
        /// </summary>
        private void StopMonitoring()
        {
            Logging.LogImportant("Stop Monitors");
            monitoringManager.StopMonitorPolling();
            trendManager.StopTrendLines(true);
        }

        private bool CanStartMonitoring()
        {
            return true;
        }

        /// <summary>
        /// Restarts polling and passes false to StopTrendLines. The button visibilities change in
        /// OnMonitorStart when the manager raises it.
        /// </summary>
        private void StartMonitoring()
        {
            Logging.LogImportant("Start Monitors");
            monitoringManager.StartMonitorPolling();
            trendManager.StopTrendLines(false);
        }

        private bool CanOpenMonitorMode()
        {
            return true;
        }

        private void OpenMonitorMode()
        {
            Logging.LogImportant("Switch to Monitor Mode");
            displayViewModel.ChangeDisplayMode(DisplayMode.MonitorsOnly);
        }

        private bool CanCloseMonitorMode()
        {
            return true;
        }

        private void CloseMonitorMode()
        {
            Logging.LogImportant("Switch to Show All Mode");
            IoC.Resolve<IPrimaryDisplayViewModel>().ChangeDisplayMode(DisplayMode.All);
        }
        #endregion

        public System.Windows.Visibility IsStartLoggingEnabled
        {
            get
            {
                return StartLoggingEnabled;
            }
            set
            {
                StartLoggingEnabled = value;
                NotifyPropertyChanged(p => p.IsStartLoggingEnabled);
            }
        }

        public System.Windows.Visibility IsStopLoggingEnabled
        {
            get
            {
                return StopLoggingEnabled;
            }
            set
            {
                StopLoggingEnabled = value;
                NotifyPropertyChanged(p => p.IsStopLoggingEnabled);
            }
        }

        public string StartLogging { get => "File Logging ▶"; }
        public string StopLogging { get => "File Logging ⏹️"; }

        /// <summary>
        /// The setter picks the tooltip before raising its own change notice, and the tooltip
        /// property raises a separate notice.
        /// </summary>
        public bool IsViewLogEnabled
        {
            get
            {
                return isViewLogEnabled;
            }
            set
            {
                isViewLogEnabled = value;
                if (value == true)
                {
                    ViewLogButtonTooltip = "Open monitor logging directory";
                }
                else
                {
                    ViewLogButtonTooltip = "No monitoring logging directory has been created. Starting a new file logging session will create this directory.";
                }
                NotifyPropertyChanged(p => p.IsViewLogEnabled);
            }
        }

        private Visibility showStopMonitors = Visibility.Visible;
        public Visibility ShowStopMonitors
        {
            get
            {
                return showStopMonitors;
            }
            set
            {
                showStopMonitors = value;
                NotifyPropertyChanged(p => p.ShowStopMonitors);
            }
        }

        private Visibility showStartMonitors = Visibility.Collapsed;
        public Visibility ShowStartMonitors
        {
            get
            {
                return showStartMonitors;
            }
            set
            {
                showStartMonitors = value;
                NotifyPropertyChanged(p => p.ShowStartMonitors);
            }
        }

        private Visibility showOpenMonitorMode = Visibility.Visible;
        public Visibility ShowOpenMonitorMode
        {
            get
            {
                return showOpenMonitorMode;
            }
            set
            {
                showOpenMonitorMode = value;
                NotifyPropertyChanged(p => p.ShowOpenMonitorMode);
            }
        }

        private Visibility showCloseMonitorMode = Visibility.Collapsed;
        public Visibility ShowCloseMonitorMode
        {
            get
            {
                return showCloseMonitorMode;
            }
            set
            {
                showCloseMonitorMode = value;
                NotifyPropertyChanged(p => p.ShowCloseMonitorMode);
            }
        }

        public bool IsMonitorLoggingEnabled
        {
            get
            {
                return isMonitorLoggingEnabled;
            }
            set
            {
                isMonitorLoggingEnabled = value;
                NotifyPropertyChanged(p => p.IsMonitorLoggingEnabled);
            }
        }

        public SortableObservableCollection<BasicMonitorViewModel> BasicMonitors { get; private set; }

        /// <summary>
        /// Registers the order and font handlers, builds the monitor list, restores the period and
        /// starts the readiness wait. Handlers that read BasicMonitors or stateManager depend on
        /// this having run.
        /// </summary>
        public void Initialize()
        {
            monitoringManager.OnNotifyOrderChanged += OnNotifyOrderChanged;
            monitoringManager.OnFontSizeChanged += OnFontSizeChanged;
            BasicMonitors = new SortableObservableCollection<BasicMonitorViewModel>();
            stateManager = IoC.Resolve<IStateManager>();
            // The View Log button starts enabled only if a logging directory already exists on
            // disk.
            IsViewLogEnabled = Directory.Exists(FileSystemCommon.XtuMonitorLogsDirectory);

            var monitors = monitoringManager.GetAvailableMonitors();
            // Every available monitor gets the DisplayChanged handler, hidden ones too, so a
            // monitor that later becomes visible can be added to the list.
            foreach (var monitor in monitors)
            {
                monitor.DisplayChanged += DisplayChanged;
                if (monitor.Visible)
                {
                    var viewModel = new BasicMonitorViewModel(monitor)
                    {
                        ValueFontSize = monitoringManager.MonitorValueFontSize,
                    };
                    BasicMonitors.Add(viewModel);
                }
            }

            // If no period was stored, the field keeps its 1000 ms initial value. A stored value
            // that is not a valid Int32 ("abc", or one past Int32.MaxValue) throws, and the period
            // falls back to the default.
            string monitorPeriod = stateManager.GetState(UpdatePeriodKey);
            if (!String.IsNullOrEmpty(monitorPeriod))
            {
                try
                {
                    // For example, a stored "250" gives 250. No range check is made, so a stored
                    // "7000" is used as 7000.
                    currentMonitorPeriod = Convert.ToInt32(monitorPeriod, CultureInfo.InvariantCulture);
                }
                catch
                {
                    currentMonitorPeriod = defaultMonitorPeriod;
                }
            }
            // Polling starts at the fastest period. The stored period is applied only after the
            // manager reports its monitors ready. A separate thread does the waiting so Initialize
            // does not block.
            monitoringManager.UpdateMonitorPeriod(minimumMonitorPeriod);
            // The period is read only after the wait ends. A value set through
            // CurrentMonitorPeriod in the meantime is therefore the one applied.
            var orderThread = new System.Threading.Thread(SetOrderedMonitorPeriod);
            orderThread.Start();

            // Counts only the visible monitors added above. Unlike DisplayChanged, it does not
            // check isMonitorRunning.
            IsMonitorLoggingEnabled = BasicMonitors.Count() > 0;
            SortMonitors();
        }

        /// <summary>
        /// Runs on the thread started by Initialize, not on the UI thread.
        /// </summary>
        public void SetOrderedMonitorPeriod()
        {
            // Checks readiness every 100 ms and has no timeout. The loop ends only when
            // MonitorsReady returns true.
            while (!monitoringManager.MonitorsReady())
            {
                System.Threading.Thread.Sleep(100);
            }
            monitoringManager.UpdateMonitorPeriod(currentMonitorPeriod);
        }

        /// <summary>
        /// Updates the view models that already exist. New ones take the current size from the
        /// initializers in Initialize and DisplayChanged.
        /// </summary>
        private void OnFontSizeChanged()
        {
            var fontSize = monitoringManager.MonitorValueFontSize;
            foreach (BasicMonitorViewModel viewModel in BasicMonitors)
            {
                viewModel.UpdateMonitorValueFontSize(fontSize);
            }
        }

        private void OnNotifyOrderChanged(object sender, EventArgs e)
        {
            SortMonitors();
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Valid code")]
        private void SortMonitors()
        {
            // Without a dispatcher nothing is sorted, but the active IDs are still pushed.
            // BeginInvoke only queues the sort, so the IDs sent below follow the collection's
            // order before sorting.
            if (dispatcher != null)
            {
                // Sorts ascending by SortOrder on the dispatcher's thread, after this method has
                // already returned.
                dispatcher.BeginInvoke(new ThreadStart(() => this.BasicMonitors.Sort(p => p.SortOrder, System.ComponentModel.ListSortDirection.Ascending)));
            }
            UpdateActiveMonitorControlIds();
        }

        private void DisplayChanged(object sender, string monitorId)
        {
            // Looks the monitor up by ID in the manager's current list, not through sender. An
            // unknown ID adds or removes nothing, but the logging flag and the sort are still
            // recomputed.
            var monitor = monitoringManager.GetAvailableMonitors().FirstOrDefault(p => p.Id == monitorId);
            if (monitor != null)
            {
                var currentMonitor = BasicMonitors.FirstOrDefault(p => p.MonitorId == monitor.Id);
                // Adds or removes only when visibility and list membership disagree, so repeated
                // events never add duplicates.
                if (!monitor.Visible && currentMonitor != null)
                {
                    BasicMonitors.Remove(currentMonitor);
                }
                if (monitor.Visible && currentMonitor == null)
                {
                    var viewModel = new BasicMonitorViewModel(monitor)
                    {
                        ValueFontSize = monitoringManager.MonitorValueFontSize
                    };
                    BasicMonitors.Add(viewModel);
                }
            }

            // Unlike OnMonitorStart, this also requires polling to be running, so a visibility
            // change while stopped keeps logging disabled.
            IsMonitorLoggingEnabled = (BasicMonitors.Count() > 0) && isMonitorRunning;
            SortMonitors();
        }

        /// <summary>
        /// The setter raises no PropertyChanged for this property itself. Bound controls follow the
        /// two visibility properties instead. Turning logging off leaves IsViewLogEnabled as it
        /// was.
        /// </summary>
        public bool IsMonitorLoggingActive
        {
            get
            {
                return isMonitorLoggingActive;
            }
            set
            {
                // The status is applied first, which creates the log directory when enabling.
                // After that the View Log button can be enabled.
                isMonitorLoggingActive = value;
                UpdateMonitorLoggingStatus(isMonitorLoggingActive);
                if (value)
                {
                    IsStartLoggingEnabled = System.Windows.Visibility.Collapsed;
                    IsStopLoggingEnabled = System.Windows.Visibility.Visible;
                    IsViewLogEnabled = true;
                }
                else
                {
                    IsStartLoggingEnabled = System.Windows.Visibility.Visible;
                    IsStopLoggingEnabled = System.Windows.Visibility.Collapsed;
                }
            }
        }

        private bool isViewCollapsed = false;
        public bool IsViewCollapsed
        {
            get
            {
                return isViewCollapsed;
            }
            set
            {
                isViewCollapsed = value;
                NotifyPropertyChanged(p => p.IsViewCollapsed);
            }
        }
        /// <summary>
        /// No range check is made. A period chosen from MonitorPeriods, such as 300, goes straight
        /// to the manager and to the state store. No PropertyChanged is raised.
        /// </summary>
        public int CurrentMonitorPeriod
        {
            get
            {
                return currentMonitorPeriod;
            }
            set
            {
                // The setter also pushes the new period to the manager and persists it.
                currentMonitorPeriod = value;
                UpdateMonitorPeriod();
            }
        }

        private string viewLogButtonTooltip;
        public string ViewLogButtonTooltip
        {
            get
            {
                return viewLogButtonTooltip;
            }
            set
            {
                viewLogButtonTooltip = value;
                NotifyPropertyChanged(p => p.ViewLogButtonTooltip);
            }
        }


        /// <summary>
        /// Only enabling touches the disk. Disabling goes straight to the manager. When enabling,
        /// the manager is told only after the directory exists.
        /// </summary>
        public void UpdateMonitorLoggingStatus(bool isEnabled)
        {
            if (isEnabled)
            {
                var sc = new SecurityCheck();
                if (sc.IsDirectorySymlink(FileSystemCommon.XtuMonitorLogsDirectory))
                {
                    // A logs directory that is a symlink is removed recursively first, so the
                    // check below finds nothing and creates a real directory.
                    Directory.Delete(FileSystemCommon.XtuMonitorLogsDirectory, true);
                }
                if (!Directory.Exists(FileSystemCommon.XtuMonitorLogsDirectory))
                {
                    Directory.CreateDirectory(FileSystemCommon.XtuMonitorLogsDirectory);
                }
            }
            monitoringManager.UpdateMonitorLoggingStatus(isEnabled);
        }

        /// <summary>
        /// IDs follow the collection's current order. With no monitors shown, an empty list is
        /// sent.
        /// </summary>
        private void UpdateActiveMonitorControlIds()
        {
            List<string> activeMonitorControlIds = new List<string>();
            foreach (var basicMonitor in BasicMonitors)
            {
                activeMonitorControlIds.Add(basicMonitor.MonitorId);
            }
            monitoringManager.SetActiveMonitorControlIds(activeMonitorControlIds);
        }

        public void UpdateMonitorPeriod()
        {
            monitoringManager.UpdateMonitorPeriod(currentMonitorPeriod);
            // Stored with the invariant culture to match the invariant parse in Initialize, so the
            // value round-trips under any locale. stateManager is only set by Initialize.
            stateManager.UpdateState(UpdatePeriodKey, currentMonitorPeriod.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Called once from the constructor, so the list is ready before any binding reads it.
        /// </summary>
        private void InitMonitorPeriods()
        {
            MonitorPeriods = new List<KeyValuePair<int, string>>();
            // 100 to 5000 in steps of 100 gives 50 entries, from (100, "100 ms") to (5000, "5000
            // ms").
            for (int period = minimumMonitorPeriod; period <= maximumMonitorPeriod; period += monitorPeriodIncrement)
            {
                // The label uses the default int formatting, so 1500 gives "1500 ms".
                MonitorPeriods.Add(new KeyValuePair<int, string>(period, period + " ms"));
            }
        }

        /// <summary>
        /// Passes the view's collapse state into IsViewCollapsed, which notifies bindings.
        /// </summary>
        public void OnViewCollapseState(bool isCollapsed)
        {
            IsViewCollapsed = isCollapsed;
        }

        #region private
        private PerfTune.Managers.IStateManager stateManager;
        /// <summary>
        /// The state key under which the period is stored as an invariant-culture string.
        /// Initialize and UpdateMonitorPeriod both use it.
        /// </summary>
        private const string UpdatePeriodKey = "MonitorsViewModel_UpdatePeriod";
        /// <summary>
        /// Set by every constructor call, so it holds the most recently constructed instance.
        /// </summary>
        public static MonitorsViewModel MonitorsViewInstance = null;
        #endregion
    }
}
