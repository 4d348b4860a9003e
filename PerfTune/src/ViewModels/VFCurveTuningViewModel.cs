/*
 * Drives a WPF chart of core voltage against frequency ratio using four LiveCharts line series:
 * default scan, applied, characterized scan and proposed edit. Their points line up index by index
 * with the ratio controls and per-point voltage-offset controls. A scan starts through the
 * manager's exclusive executor and runs on a background thread that steps through the ratios under
 * a stress test. At each ratio it samples voltage until the readings settle, then hands the
 * results back on the dispatcher. Tuning-control events and chart drags rewrite the proposed
 * series and propose offset changes to the tuning manager. InitializeChart must run before the
 * series-based handlers can do anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.Utilities;
using PerfTune.ViewModelHelpers;
using PerfTune.Views;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.Configurations;
using System.Windows.Media;
using PerfTuneCommon.Interfaces;
using System.Threading;
using Intel.Benchmark.SDK.Profile;
using Intel.Overclocking.SDK.Event;
using Intel.Overclocking.SDK.Profile;
using System.Windows.Threading;
using IntelOverclockingSDK.Common;
using PerfTune.Interfaces;
using System.Windows.Media.Animation;
using System.Collections;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// Fields here are shared by UI-thread handlers and the scan thread. The flags isDragOperation,
    /// isTuningChangeEventRunning, isApplyingChanges and systemSuspended decide which handlers may
    /// rewrite the proposed series at a given moment.
    /// </summary>
    public class VFCurveTuningViewModel : ViewModelBase<VFCurveTuningViewModel>
    {
        #region Constructor

        /// <summary>
        /// Control ids are compared as strings against TuningControl.Id. A proposed value of 1 on
        /// the mode control is treated as static voltage mode throughout this class.
        /// </summary>
        private const uint CoreVoltageControlId = 2;
        private const uint CoreVoltageOffsetControlId = 34;
        private const uint CoreVoltageModeControlId = 88;

        /// <summary>
        /// Static so SetTheme can run before construction. The constructor reads it to decide
        /// whether to build the core-voltage view models, so the theme has to be set first.
        /// </summary>
        private static UI_THEME activeTheme;
        private IManualTuningManager tuningManager;
        private INoviceTuningManager noviceTuningManager;
        private IStressTestManager stressTestManager;
        private INavigationViewModel navigationViewModel;
        private IPerfTuneModel perfTuneModel;
        private IVFCurveManager vfCurveManager;
        private IOperationNotifier _operationNotifier;
        private IEventBroadcastLibrary eventLibrary = EventBroadcastLibrary.Instance;
        /// <summary>
        /// True from the click that starts a point drag until mouse-up or cancel ends it. While it
        /// is set, OnVoltageUpdate ignores control updates, so the dragged point is not
        /// overwritten.
        /// </summary>
        private bool isDragOperation = false;
        public VFCurveTuningViewModel( )
        {
            // Every collaborator is resolved from the IoC container during construction, so each
            // must be registered before this view model is created.
            vfCurveManager = IoC.Resolve<IVFCurveManager>();
            tuningManager = IoC.Resolve<IManualTuningManager>();
            noviceTuningManager = IoC.Resolve<INoviceTuningManager>();
            stressTestManager = IoC.Resolve<IStressTestManager>();
            navigationViewModel = IoC.Resolve<INavigationViewModel>();
            perfTuneModel = IoC.Resolve<IPerfTuneModel>();
            _operationNotifier = IoC.Resolve<IOperationNotifier>();

            // Read once. Every later lookup of ratio and offset controls filters this list, and
            // the order it returns is the order the points appear on the chart.
            tuningControls = tuningManager.GetControls();
            // The scan thread later starts, polls and stops stress tests through this manager.
            stressTestManager.Initialize();

            // The curve counts as supported only when more than one VF-point ratio control exists.
            // With one or none, the event hooks and the minimum-ratio lookup below are skipped,
            // and minRatio stays 0.
            vfCurveEnabled = tuningControls.Where(p => p.PrimaryCategory == "VFPointVoltageOffset" && p.SubCategory1 == "Ratio").Count() > 1;
            IsOcEnabled = noviceTuningManager.CheckOCSupported( "OverclockingIsEnabled" );

            // Create list of existing, stable scans when the viewModel is created
            scans = new List<List<ObservableVFPoint>>();

            // Subscribed whether or not the curve is supported, so IsScanning is cleared whenever
            // the executor reports it has stopped executing.
            vfCurveManager.VfCurveExecutor.ExecutionStatusChanged += _vfCurveExecutor_ExecutionStatusChanged;

            if (vfCurveEnabled)
            {
                // Tuning-state changes and ISO activation or deactivation drive the applied and
                // proposed curves. ISO deactivation reuses the apply handler.
                tuningManager.OnTuningStateChanged += new EventHandler(OnTuningStateChanged);
                noviceTuningManager.OnIsoActivation += new EventHandler(OnIsoActivate);
                noviceTuningManager.OnIsoDeactivation += new EventHandler(OnTuningChangeApply);

                // The minimum scan ratio is the lowest possible value of the max-turbo-ratio
                // control. If that text does not parse as a decimal, the first VF-point ratio's
                // active value is used instead.
                var maxRatioTuningControl = tuningControls.FirstOrDefault(p => p.Id == ControlIdHelper.CoreMaxTurboRatio[0].ToString());
                if (Decimal.TryParse(maxRatioTuningControl.GetMinPossibleValue(), out minRatio))
                {
                    Log.LogImportant(string.Format("VF Curve setting minimum programable ratio point to {0}x", minRatio));
                }
                else
                {
                    var firstVFTuningControl = tuningControls.First(p => p.PrimaryCategory == "VFPointVoltageOffset" && p.SubCategory1 == "Ratio");
                    if (firstVFTuningControl != null)
                    {
                        minRatio = (decimal)firstVFTuningControl.ActiveValue.Value;
                    }
                    else
                    {
                        minRatio = 8m;
                    }
                    Log.LogImportant(string.Format("VF Curve could not find a minimum programmable ratio: setting to first ratio {0}.", minRatio));
                }
                
                // Kept for RenderApplied and the scan thread, which add this control's proposed
                // value to the points they write.
                coreVoltageOffsetTuningControl = tuningControls.FirstOrDefault(p => p.Id == CoreVoltageOffsetControlId.ToString());

                // Sleep cancels a running scan and suspends voltage-update handling until the
                // system wakes.
                eventLibrary.Initialize();
                eventLibrary.XtuWakeFromSleep += new Action( BroadcastLibrary_XtuWakeFromSleep);
                eventLibrary.XtuGoingToSleep += new Action( BroadcastLibrary_XtuGoingToSleep);
            }

            // Set up Enable and View Only View Model for Static Core Voltage 
            if (activeTheme == UI_THEME.INTEL_THEME_DARK || activeTheme == UI_THEME.INTEL_THEME_LIGHT)
            {
                // For either theme value, the mode, static voltage and offset controls each get a
                // view model. The mode and offset controls also feed OnVoltageUpdate, so the
                // proposed curve follows them.
                TuningControl coreVoltageModeTuningControl = tuningControls.FirstOrDefault(p => p.Id == CoreVoltageModeControlId.ToString());
                if (coreVoltageModeTuningControl != null)
                {
                    ProcessorCoreVoltageModeControlViewModel = new OnOffControlViewModel(coreVoltageModeTuningControl);
                    coreVoltageModeTuningControl.OnUpdateValues += new EventHandler(OnVoltageUpdate);
                    // Static mode proposed at construction makes OnVoltageUpdate clear the
                    // proposed curve instead of drawing it.
                    isStaticModeProposed = coreVoltageModeTuningControl.ProposedValue.Value.Equals((Decimal)1);
                }

                TuningControl coreVoltageControl = tuningControls.FirstOrDefault(p => p.Id == CoreVoltageControlId.ToString());
                if (coreVoltageControl != null)
                {
                    ProcessorCoreVoltageControlViewModel = new RangeControlViewModel(coreVoltageControl);
                }

                TuningControl coreVoltageOffsetControl = tuningControls.FirstOrDefault(p => p.Id == CoreVoltageOffsetControlId.ToString());
                if (coreVoltageOffsetControl != null)
                {
                    ProcessorCoreVoltageOffsetControlViewModel = new RangeControlViewModel(coreVoltageOffsetControl);
                    coreVoltageOffsetControl.OnUpdateValues += new EventHandler(OnVoltageUpdate);
                }

            }

            //Initialize bounds for ratio x axis
            maxRatio = 51.0m;
            //Initialize UI
            vfCurveStartDefaultScanEnabled = Visibility.Visible;
            // Both scan rows start idle: start buttons visible, cancel buttons and progress bars
            // collapsed.
            vfCurveCancelDefaultScanEnabled = Visibility.Collapsed;
            vfCurveDefaultScanPercentBarVisibility = Visibility.Collapsed;
            vfCurveStartUpdatedScanEnabled = Visibility.Visible;
            vfCurveCancelUpdatedScanEnabled = Visibility.Collapsed;
            vfCurveUpdatedScanPercentBarVisibility = Visibility.Collapsed;

            vfScanHelpTextVisibility = Visibility.Collapsed;
            progressBarValue = 0;
            vfCurveStartDefaultScanIsEnabled = true;
            // The updated-scan button starts disabled while the default profile is active, because
            // there is then nothing beyond the default to characterize.
            vfCurveStartUpdatedScanIsEnabled = !tuningManager.IsDefaultProfileActive();
            vfCurveClearIsEnabled = false;
            highlightScanButton = false;
            vfScanHelpText = "";

            // The axis gets the 0.6 to 1.4 default range before any points exist.
            InitializeYMinMax();

            // -1 means no series is selected. OnChartMouseUp resets the index to this value.
            SelectedSeriesIndex = -1;

            // Chart Stuff
            tuningChangeTimer = new DispatcherTimer();
            // After a tuning state change, this 100 ms one-shot clears the proposed curve. Its
            // tick handler stops it and releases isTuningChangeEventRunning.
            tuningChangeTimer.Tick += tuningChangeTimer_Tick;
            tuningChangeTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

            // Fires 1.5 s after a valid scan or a cancel. It either restores backed-up settings
            // and chains the updated scan, or ends the executor.
            scanCompleteTimer = new DispatcherTimer();
            scanCompleteTimer.Interval = new TimeSpan(0, 0, 0, 0, 1500);
            scanCompleteTimer.Tick += scanCompleteTimer_Tick;

            // The scan thread raises completion through OnVfScanCompletion on the dispatcher,
            // which ends up in HandleScanResults.
            StartScanCompleted += HandleScanResults;

            // Data Click Command
            DataClickCommand = new ChartCommand<ChartPoint>
            {
                ExecuteDelegate = OnChartPointClick
            };
        }

        #endregion

        #region Command
        /// <summary>
        /// Bound to the chart's data-click event. OnChartPointClick uses it to select a point and
        /// begin a drag.
        /// </summary>
        public ChartCommand<ChartPoint> DataClickCommand { get; set; }

        public ICommand ClearCommand { get; set; }

        /// <summary>
        /// Number of displayed voltage-offset controls, set by SetupSeries. Loops over series
        /// points use it as their bound.
        /// </summary>
        public int OffsetsCount { get; set; }

        public OnOffControlViewModel ProcessorCoreVoltageModeControlViewModel { get; private set; }

        public RangeControlViewModel ProcessorCoreVoltageControlViewModel { get; private set; }

        public RangeControlViewModel ProcessorCoreVoltageOffsetControlViewModel { get; private set; }

        /// <summary>
        /// A collection for SeriesViewModel.
        /// </summary>
        public SeriesCollection VfCurveSeries { get; set; }

        public bool IsOcEnabled { get; set; }

        /// <summary>
        /// Turning the curve off hides and drops any selected point's offset editor.
        /// </summary>
        public bool IsVFCurveActive
        {
            get
            {
                return isVFCurveActive;
            }
            set
            {
                if (!value && SelectedVFOffsetVM != null)
                {
                    VFOffsetSelectedVisibility = Visibility.Hidden;
                    SelectedVFOffsetVM = null;
                }
                isVFCurveActive = value;
                NotifyPropertyChanged("IsVFCurveActive");
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Axis label formatters: a voltage of 1.2 shows as 1.2v and a ratio of 45 as 45x.
        /// </summary>
        public Func<double, string> VoltageFormatter { get; set; } = (value) => $"{value}v";
        public Func<double, string> FrequencyFormatter { get; set; } = (value) => $"{value}x";
        private bool isVFCurveActive = false;
        private bool isTuningChangeEventRunning = false;
        private bool isStaticModeProposed = false;
        /// <summary>
        /// Set around OnTuningChangeApply in OnTuningStateChanged. While it is set, OnVoltageUpdate
        /// and the proposed-clear timer path ignore the updates raised by the apply.
        /// </summary>
        private bool isApplyingChanges = false;
        /// <summary>
        /// Set when an updated scan first needed a default baseline: the user's profile was saved
        /// and the default loaded. After the default scan, the saved profile is restored and the
        /// updated scan runs; cancel and invalid-scan paths restore the profile and clear the flag.
        /// </summary>
        private bool restoreSettingsOnScanComplete = false;
        /// <summary>
        /// Scan window for ratios. Ratio points outside minRatio..maxRatio are marked as non-scan
        /// points and their offset controls are listed as out of bounds.
        /// </summary>
        private decimal minRatio;
        private decimal maxRatio;
        public decimal MinRatio
        {
            get => minRatio;
        }
        public decimal MaxRatio
        {
            get => maxRatio;
        }
        /// <summary>
        /// Set by SetupSeries to the first and last ratios inside the scan window.
        /// </summary>
        public decimal MinXAxis { get; set; }
        public decimal MaxXAxis { get; set; }

        private double minYAxis;
        private double maxYAxis;

        public double MinYAxis
        {
            get => minYAxis;
            set
            {
                minYAxis = value;
                NotifyPropertyChanged("MinYAxis");
            }
        }
        public double MaxYAxis
        {
            get => maxYAxis;
            set
            {
                maxYAxis = value;
                NotifyPropertyChanged("MaxYAxis");
            }
        }

        /// <summary>
        /// Serializes the scan thread's ratio-setting and voltage-reading calls with
        /// CancelVFCurveScan's thread abort. It is static, so every instance shares it.
        /// </summary>
        private static object _vfCurveAbortLock = new object();
        /// <summary>
        /// Window for the settling test. At least this many readings are needed before a voltage is
        /// accepted, and only the newest this many are averaged.
        /// </summary>
        private readonly int voltageSampleSize = 15;
        /// <summary>
        /// Series whose point was last clicked. Its point size switches between the default and
        /// active diameters to show the selection.
        /// </summary>
        private LineSeries SelectedSeries = null;
        /// <summary>
        /// Series the scan thread writes into: Default for a default scan, Characterized for an
        /// updated one. HandleScanResults snapshots it into scans.
        /// </summary>
        private LineSeries LastScannedSeries = null;
        /// <summary>
        /// The values double as indices into VfCurveSeries, so this order must match the order the
        /// series are added in InitializeChart.
        /// </summary>
        private enum ChartSeries { Default, Applied, Characterized, Proposed };
        /// <summary>
        /// Largest distance in volts that a dragged point may move from its zero-offset voltage in
        /// either direction.
        /// </summary>
        private double maxOffset = 0.995;

        /// <summary>
        /// Proposed points are drawn at the active diameter. A selected non-proposed series is
        /// enlarged to it and shrunk back when deselected.
        /// </summary>
        private int defaultPointDiameter = 10;
        private int activePointDiameter = 14;

        /// <summary>
        /// Drag state captured on click: the mouse start position, the proposed point being moved,
        /// its snapped start Y and offset, the clamping range, and the pixels-per-volt scale.
        /// </summary>
        Point ChartDragStartPoint;
        ObservableVFPoint SelectedChartPoint = null;
        ObservableVFPoint PreviousChartPoint = null;
        ObservableVFPoint NextChartPoint = null;
        double SelectedChartStartY;
        double SelectedChartStartOffset;
        double MaxVoltagePointY;
        double MinVoltagePointY;
        int SelectedSeriesIndex;
        int ScaleFactor;
        TuningControl selectedRatioTuningControl = null;
        TuningControl selectedVoltageTuningControl = null;
        TuningControl coreVoltageOffsetTuningControl = null;
        /// <summary>
        /// A deferred query over tuningControls, re-evaluated on every enumeration. Entry i pairs
        /// with vfVoltageOffsets[i] and with point i of every series.
        /// </summary>
        IEnumerable<TuningControl> vfPointRatios = null;
        List<TuningControl> vfVoltageOffsets = null;
        RangeControlViewModel selectedVFOffsetVM = null;

        public RangeControlViewModel SelectedVFOffsetVM
        {
            get => selectedVFOffsetVM;
            set
            {
                selectedVFOffsetVM = value;
                NotifyPropertyChanged("SelectedVFOffsetVM");
            }
        }

        private Visibility vfOffsetSelectedVisibility = Visibility.Hidden;
        public Visibility VFOffsetSelectedVisibility
        {
            get => vfOffsetSelectedVisibility;
            set
            {
                vfOffsetSelectedVisibility = value;
                NotifyPropertyChanged("VFOffsetSelectedVisibility");
            }
        }

        /// <summary>
        /// Visibility for Button <see cref="VFCurveStartDefaultScanEnabled"/>
        /// </summary>
        private Visibility vfCurveStartDefaultScanEnabled;

        public Visibility VFCurveStartDefaultScanEnabled
        {
            get { return vfCurveStartDefaultScanEnabled; }
            set 
            { 
                vfCurveStartDefaultScanEnabled = value;
                NotifyPropertyChanged("VFCurveStartDefaultScanEnabled");
            }
        }

        /// <summary>
        /// Visibility for Button <see cref="VFCurveCancelDefaultScanEnabled"/>
        /// </summary>
        private Visibility vfCurveCancelDefaultScanEnabled;

        public Visibility VFCurveCancelDefaultScanEnabled
        {
            get { return vfCurveCancelDefaultScanEnabled; }
            set
            { 
                vfCurveCancelDefaultScanEnabled = value;
                NotifyPropertyChanged("VFCurveCancelDefaultScanEnabled");
            }
        }

        /// <summary>
        /// Visibility for Progress Bar <see cref="VFCurveDefaultScanPercentBarVisibility"/>
        /// </summary>
        private Visibility vfCurveDefaultScanPercentBarVisibility;

        public Visibility VFCurveDefaultScanPercentBarVisibility
        {
            get { return vfCurveDefaultScanPercentBarVisibility; }
            set 
            { 
                vfCurveDefaultScanPercentBarVisibility = value;
                NotifyPropertyChanged("VFCurveDefaultScanPercentBarVisibility");
            }
        }

        /// <summary>
        /// Visibility for Button <see cref="VFCurveStartUpdatedScanEnabled"/>
        /// </summary>
        private Visibility vfCurveStartUpdatedScanEnabled;

        public Visibility VFCurveStartUpdatedScanEnabled
        {
            get { return vfCurveStartUpdatedScanEnabled; }
            set 
            { 
                vfCurveStartUpdatedScanEnabled = value;
                NotifyPropertyChanged("VFCurveStartUpdatedScanEnabled");
            }
        }

        /// <summary>
        /// Visibility for Button <see cref="VFCurveCancelUpdatedScanEnabled"/>
        /// </summary>
        private Visibility vfCurveCancelUpdatedScanEnabled;

        public Visibility VFCurveCancelUpdatedScanEnabled
        {
            get { return vfCurveCancelUpdatedScanEnabled; }
            set 
            { 
                vfCurveCancelUpdatedScanEnabled = value;
                NotifyPropertyChanged("VFCurveCancelUpdatedScanEnabled");
            }
        }

        private Visibility vfCurveUpdatedScanPercentBarVisibility;

        public Visibility VFCurveUpdatedScanPercentBarVisibility
        {
            get { return vfCurveUpdatedScanPercentBarVisibility; }
            set 
            { 
                vfCurveUpdatedScanPercentBarVisibility = value;
                NotifyPropertyChanged("VFCurveUpdatedScanPercentBarVisibility");
            }
        }

        private Visibility outOfBoundTCVisiblity = Visibility.Hidden;
        public Visibility OutOfBoundTCVisiblity
        {
            get => outOfBoundTCVisiblity;
            set
            {
                outOfBoundTCVisiblity = value;
                NotifyPropertyChanged("OutOfBoundTCVisiblity");
            }
        }

        /// <summary>
        /// Progress bar value binding <see cref="ProgressBarValue"/>
        /// </summary>
        private double progressBarValue;

        public double ProgressBarValue
        {
            get { return progressBarValue; }
            set 
            { 
                progressBarValue = value;
                NotifyPropertyChanged("ProgressBarValue");
            }
        }

        /// <summary>
        /// enabled button binding <see cref="VFCurveStartDefaultScanIsEnabled"/>
        /// </summary>
        private bool vfCurveStartDefaultScanIsEnabled;

        public bool VFCurveStartDefaultScanIsEnabled
        {
            get { return vfCurveStartDefaultScanIsEnabled; }
            set 
            { 
                vfCurveStartDefaultScanIsEnabled = value;
                NotifyPropertyChanged("VFCurveStartDefaultScanIsEnabled");
            }
        }

        /// <summary>
        /// enabled button binding <see cref="VFCurveStartUpdatedScanIsEnabled"/>
        /// </summary>
        private bool vfCurveStartUpdatedScanIsEnabled;

        public bool VFCurveStartUpdatedScanIsEnabled
        {
            get { return vfCurveStartUpdatedScanIsEnabled; }
            set 
            { 
                vfCurveStartUpdatedScanIsEnabled = value;
                NotifyPropertyChanged("VFCurveStartUpdatedScanIsEnabled");
            }
        }

        /// <summary>
        /// enabled button binding <see cref="VFCurveClearIsEnabled"/>
        /// </summary>
        private bool vfCurveClearIsEnabled;

        public bool VFCurveClearIsEnabled
        {
            get { return vfCurveClearIsEnabled; }
            set 
            { 
                vfCurveClearIsEnabled = value;
                NotifyPropertyChanged("VFCurveClearIsEnabled");
            }
        }

        /// <summary>
        /// Whether or not to highlight the scan buttons 
        /// </summary>
        private bool highlightScanButton;

        public bool HighlightScanButton
        {
            get { return highlightScanButton; }
            set 
            { 
                highlightScanButton = value;
                NotifyPropertyChanged("HighlightScanButton");
            }
        }

        /// <summary>
        /// Text help for VF Scan <see cref="vfScanHelpText"/>
        /// </summary>
        private string vfScanHelpText;

        public string VFScanHelpText
        {
            get { return vfScanHelpText; }
            set 
            { 
                vfScanHelpText = value;
                NotifyPropertyChanged("VFScanHelpText");
            }
        }

        private Visibility vfScanHelpTextVisibility;

        public Visibility VFScanHelpTextVisibility
        {
            get => vfScanHelpTextVisibility;
            set 
            {
                vfScanHelpTextVisibility = value;
                NotifyPropertyChanged("VFScanHelpTextVisibility");
            }
        }
        /// <summary>
        /// Filled by FindOutOfBoundControls with the offset controls whose paired ratio lies
        /// outside the scan window.
        /// </summary>
        public ObservableCollection<RangeControlViewModel> OutOfBoundTuningControls { get; set; }
        #endregion

        /// <summary>
        /// Result of ValidateScanSeries on the last scan. It decides between the completion timer
        /// and the invalid-scan prompt.
        /// </summary>
        bool isScanValid = false;
        /// <summary>
        /// Which kind of scan is running or last ran. The completion, cancel and invalid-scan paths
        /// read it to pick the row and series to reset.
        /// </summary>
        bool isDefaultScan;
        bool systemSuspended = false;
        /// <summary>
        /// Created per scan in StartVFCurveScan. CancelVFCurveScan aborts and joins it.
        /// </summary>
        Thread runVFCurveScanThread;
        bool vfCurveEnabled;
        CartesianChart vfCurveChart;
        /// <summary>
        /// History of scan results, each a list of the scanned series' points. OnTuningChangeApply
        /// also appends the default points when the last entry is not a default scan.
        /// </summary>
        List<List<ObservableVFPoint>> scans;
        public List<TuningControl> tuningControls;
        DispatcherTimer tuningChangeTimer;
        DispatcherTimer scanCompleteTimer;

        /// <summary>
        /// This method is used to initialize the chart and filling the UI from Core speed.
        /// </summary>
        public void InitializeChart(CartesianChart chart)
        {
            // Call this once the view's chart exists. It builds the four series, captures the
            // ratio and offset controls and subscribes to offset updates. An exception is only
            // logged, which can leave VfCurveSeries null; the rendered-series checks then report
            // nothing.
            try
            {
                this.vfCurveChart = chart;

                // X and Y are plotted rounded to three decimals. Unscanned or cleared points hold
                // a NaN Y.
                var mapper = Mappers.Xy<ObservableVFPoint>()
                    .X(value => Math.Round(value.X,3))
                    .Y(value => Math.Round(value.Y,3));

                // Create the series.
                SeriesCollection seriesCollection = new SeriesCollection(mapper)
                {
                    new LineSeries
                    {
                        Title = "Default",
                        Values = new ChartValues<ObservableVFPoint>(),
                        LineSmoothness = 1, //0: straight lines, 1: really smooth lines
                        StrokeThickness = 2,
                        PointGeometrySize = defaultPointDiameter
                    },
                    new LineSeries
                    {
                        Title = "Applied",
                        Values = new ChartValues<ObservableVFPoint>(),
                        Fill = Brushes.Transparent,
                        StrokeDashArray = new DoubleCollection { 4, 1 },
                        StrokeThickness = 2,
                        LineSmoothness = 0.2,
                        PointGeometrySize = defaultPointDiameter
                    },
                    new LineSeries
                    {
                        Title = "Characterized",
                        Values = new ChartValues<ObservableVFPoint>(),
                        StrokeThickness = 2,
                        LineSmoothness = 1, //0: straight lines, 1: really smooth lines
                        PointGeometrySize = defaultPointDiameter
                    },
                    new LineSeries
                    {
                        Title = "Proposed",
                        Values = new ChartValues<ObservableVFPoint>(),
                        Fill = Brushes.Transparent,
                        StrokeDashArray = new DoubleCollection { 4, 1 },
                        StrokeThickness = 2,
                        LineSmoothness = 0.2,
                        PointGeometrySize = activePointDiameter,
                    },
                };
                // Stroke and fill colors are dynamic resource references, so they follow theme
                // resource changes. Applied and Proposed keep transparent fills.
                VfCurveSeries = seriesCollection;
                ((LineSeries)VfCurveSeries[(int)ChartSeries.Default]).SetResourceReference(LiveCharts.Wpf.Series.StrokeProperty, "DefaultPlotStrokeColor");
                ((LineSeries)VfCurveSeries[(int)ChartSeries.Characterized]).SetResourceReference(LiveCharts.Wpf.Series.StrokeProperty, "CharacterizedPlotStrokeColor");
                ((LineSeries)VfCurveSeries[(int)ChartSeries.Applied]).SetResourceReference(LiveCharts.Wpf.Series.StrokeProperty, "AppliedPlotStrokeColor");
                ((LineSeries)VfCurveSeries[(int)ChartSeries.Proposed]).SetResourceReference(LiveCharts.Wpf.Series.StrokeProperty, "ProposedPlotStrokeColor");
                ((LineSeries)VfCurveSeries[(int)ChartSeries.Default]).SetResourceReference(LiveCharts.Wpf.Series.FillProperty, "DefaultPlotFillColor");
                ((LineSeries)VfCurveSeries[(int)ChartSeries.Characterized]).SetResourceReference(LiveCharts.Wpf.Series.FillProperty, "CharacterizedPlotFillColor");

                // Ratio controls and displayed offset controls are matched by position. Index i in
                // one must describe the same VF point as index i in the other.
                vfPointRatios = tuningControls.Where(p => p.PrimaryCategory == "VFPointVoltageOffset" && p.SubCategory1 == "Ratio");
                vfVoltageOffsets = tuningControls.Where(p => p.PrimaryCategory == "VFPointVoltageOffset" && p.SubCategory1 != "Ratio" && p.IsDisplayedInDap).ToList();

                FindOutOfBoundControls();

                // With no ratio controls, SetupSeries is skipped and every series stays empty.
                if (vfPointRatios.Count() > 0)
                {
                    SetupSeries();
                }
            }
            catch (Exception e)
            {
                Log.LogError("Exception thrown while initializing VFCurve View Model Chart: " + e);
            }
        }

        /// <summary>
        /// Walks offsets and ratios in step. An offset is listed when its paired ratio is above
        /// maxRatio or below minRatio, and the warning panel appears if any are listed. Example:
        /// with a window of 8 to 51, the offsets paired with ratios 4 and 52 are both listed.
        /// </summary>
        private void FindOutOfBoundControls()
        {
            OutOfBoundTuningControls = new ObservableCollection<RangeControlViewModel>();
            var enumerator = vfPointRatios.GetEnumerator();
            foreach (var tuningControl in vfVoltageOffsets)
            {
                enumerator.MoveNext();
                TuningControl ratioControl = enumerator.Current;
                if (ratioControl != null)
                {
                    if (ratioControl.ActiveValue.Value > maxRatio)
                    {
                        OutOfBoundTuningControls.Add(new RangeControlViewModel(tuningControl));
                    }
                    else if (ratioControl.ActiveValue.Value < minRatio)
                    {
                        OutOfBoundTuningControls.Add(new RangeControlViewModel(tuningControl));
                    }
                }
            }
            if (OutOfBoundTuningControls.Count > 0)
            {
                OutOfBoundTCVisiblity = Visibility.Visible;
            }
        }

        /// <summary>
        /// Seeds every series with one NaN point per ratio control, in ratio order. Sets the x-axis
        /// to the first ratio at or above minRatio and the last at or below maxRatio. Each
        /// displayed offset control is subscribed to OnVoltageUpdate, and their count becomes
        /// OffsetsCount.
        /// </summary>
        private void SetupSeries()
        {
            MinXAxis = vfPointRatios.First(tc => tc.ActiveValue.Value >= minRatio).ActiveValue.Value;
            MaxXAxis = vfPointRatios.Last(tc => tc.ActiveValue.Value <= maxRatio).ActiveValue.Value;
            foreach (var ratioControl in vfPointRatios)
            {
                VfCurveSeries[(int)ChartSeries.Default].Values.Add(new ObservableVFPoint((double)ratioControl.ActiveValue.Value, double.NaN, double.NaN, double.NaN, "Default", true));
                VfCurveSeries[(int)ChartSeries.Characterized].Values.Add(new ObservableVFPoint((double)ratioControl.ActiveValue.Value, double.NaN, double.NaN, double.NaN, "Active", true));
                VfCurveSeries[(int)ChartSeries.Applied].Values.Add(new ObservableVFPoint((double)ratioControl.ActiveValue.Value, double.NaN, double.NaN, double.NaN, "Active", true));
                VfCurveSeries[(int)ChartSeries.Proposed].Values.Add(new ObservableVFPoint((double)ratioControl.ActiveValue.Value, double.NaN, double.NaN, double.NaN, "Proposed", true));
            }

            int offsetindex = 0;
            foreach (var tuningControl in vfVoltageOffsets)
            {
                tuningControl.OnUpdateValues += new EventHandler(OnVoltageUpdate);
                offsetindex += 1;
            }
            OffsetsCount = offsetindex;
        }

        private void InitializeYMinMax()
        {
            MinYAxis = defaultMinYAxis;
            MaxYAxis = defaultMaxYAxis;
        }

        /// <summary>
        /// Fallback y-axis range in volts, and the margin added above and below the fitted range.
        /// </summary>
        private double defaultMinYAxis = 0.6;
        private double defaultMaxYAxis = 1.4;
        private double yAxisBuffer = 0.05;
        /// <summary>
        /// Resets to the default range and, if any point is positive, fits the axis to every
        /// rendered series with a 0.05 margin. The minimum starts at the default maximum and counts
        /// only scan points with non-negative Y. NaN never wins either comparison. Example: points
        /// from 0.75 to 1.25 give an axis of 0.70 to 1.30.
        /// </summary>
        private void UpdateYAxisMinMax()
        {
            InitializeYMinMax();
            if (ChartHasPlot())
            {
                double min = MaxYAxis;
                double max = 0;
                foreach (ChartSeries s in Enum.GetValues(typeof(ChartSeries)))
                {
                    int i = (int)s;
                    if (IsSeriesRenderedAtIndex(i))
                    {
                        var pnts = VfCurveSeries[i].Values as IEnumerable<ObservableVFPoint>;
                        min = pnts.Where(p => p.Y >= 0 && p.IsScanPoint).Min(p => p.Y < min ? p.Y : min);
                        max = pnts.Max(p => p.Y > max ? p.Y : max);
                    }
                }
                MinYAxis = min - yAxisBuffer;
                MaxYAxis = max + yAxisBuffer;
            }
        }

        /// <summary>
        /// Copies the reference series into Proposed so an update starts from the current curve.
        /// Then, on the UI thread, it shrinks a previously enlarged non-proposed selection back to
        /// the default diameter.
        /// </summary>
        private LineSeries GetProposedCurveOnVoltageUpdate(LineSeries refSeries)
        {
            LineSeries proposed = (LineSeries)VfCurveSeries[(int)ChartSeries.Proposed];

            CopySeries(refSeries, proposed);

            Application.Current.Dispatcher.Invoke(() => {
                if (SelectedSeries != proposed && SelectedSeries != null && SelectedSeries.PointGeometrySize == activePointDiameter)
                {
                    SelectedSeries.PointGeometrySize = defaultPointDiameter;
                }
            });

            return proposed;
        }

        /// <summary>
        /// Rebuilds the applied curve from the default scan. Each scan point gets its default
        /// voltage plus its active point offset plus the proposed core offset, floored at 0.
        /// Example: 1.10 V with a point offset of -0.03 and a core offset of 0.02 gives 1.09 V.
        /// Non-scan points keep their previous applied values.
        /// </summary>
        private void RenderApplied()
        {
            if (IsSeriesRenderedAtIndex((int)ChartSeries.Default))
            {
                LineSeries defaultSeries = (LineSeries)VfCurveSeries[(int)ChartSeries.Default];
                LineSeries appliedSeries = (LineSeries)VfCurveSeries[(int)ChartSeries.Applied];

                double coreVoltageOffSet = (double)coreVoltageOffsetTuningControl.ProposedValue.Value;
                // A value at or above the disabled marker means no core offset, so it counts as 0.
                if (coreVoltageOffSet >= Constants.TuningControlDisabledValue)
                {
                    coreVoltageOffSet = 0;
                }

                for (int i = 0; i < OffsetsCount; i++)
                {
                    TuningControl vfVoltageOffset = vfVoltageOffsets[i];            
                    ObservableVFPoint defaultPoint = (ObservableVFPoint)defaultSeries.Values[i];

                    if (!defaultPoint.IsScanPoint)             
                        continue;

                    double defaultVoltage = defaultPoint.Y;
                    double voltageOffset = (double)vfVoltageOffset.ActiveValue.Value;
                    double appliedVoltage = defaultVoltage + voltageOffset + coreVoltageOffSet;

                    if (appliedVoltage < 0)
                    {
                        appliedVoltage = 0;
                    }

                    ((ObservableVFPoint)appliedSeries.Values[i]).Y = appliedVoltage;
                    ((ObservableVFPoint)appliedSeries.Values[i]).CoreVoltageOffset = coreVoltageOffSet;
                    ((ObservableVFPoint)appliedSeries.Values[i]).VoltageOffset = voltageOffset;
                }
            }
            else
            {
                Log.LogError("VF Curve is attempting to render applied graph without default curve graph.");
            }
        }

        /// <summary>
        /// This method is called when one of the core voltage offsets are called.
        /// </summary>
        /// <param name="sender">The tuning control</param>
        private void OnVoltageUpdate(object sender, EventArgs e)
        {
            // Redraws the proposed curve when an offset, core voltage or mode control changes. It
            // does nothing during a drag, a scan, sleep, an apply, or an operation that changes
            // active values, so those flows are not overwritten by the updates they raise
            // themselves.
            if (!isDragOperation && vfCurveManager.IsScanning == false && systemSuspended == false && !_operationNotifier.ActiveOperation.ChangesActiveValues() && !isApplyingChanges)
            {
                try
                {
                    TuningControl tc = (TuningControl)sender;
                    bool isOffset = false;
                    double appliedVoltageDelta = 0.0, coreVoltageOffset = 0.0;
                    // A change to the core offset control shifts every point from the default
                    // curve by its proposed-minus-default value. Any other control change applies
                    // the core offset's pending change, proposed minus active.
                    if (tc.Id == CoreVoltageOffsetControlId.ToString())
                    {
                        coreVoltageOffset = (double)tc.ProposedValue.Value;
                        appliedVoltageDelta = (double)(tc.ProposedValue.Value - tc.DefaultValue.Value);
                        isOffset = true;
                    }
                    else if (coreVoltageOffsetTuningControl != null)
                    {
                        coreVoltageOffset = (double)coreVoltageOffsetTuningControl.ProposedValue.Value;
                        appliedVoltageDelta = (double)(coreVoltageOffsetTuningControl.ProposedValue.Value - coreVoltageOffsetTuningControl.ActiveValue.Value);
                    }

                    if (coreVoltageOffset >= Constants.TuningControlDisabledValue)
                    {
                        coreVoltageOffset = appliedVoltageDelta = 0;
                    }

                    // Only the mode control updates the static-mode flag; other controls reuse its
                    // last value.
                    if (tc.Id == CoreVoltageModeControlId.ToString())
                    {
                        isStaticModeProposed = tc.ProposedValue.Value.Equals((Decimal)1);
                    }
                    if (!isStaticModeProposed)
                    {

                        LineSeries defaultSeries = null;
                        if (IsSeriesRenderedAtIndex((int)ChartSeries.Default))
                        {
                            defaultSeries = (LineSeries)VfCurveSeries[(int)ChartSeries.Default];
                        }

                        LineSeries appliedSeries = null;
                        if (IsSeriesRenderedAtIndex((int)ChartSeries.Applied))
                        {
                            appliedSeries = (LineSeries)VfCurveSeries[(int)ChartSeries.Applied];
                        }

                        // Nothing is drawn without a default scan. The applied curve is preferred
                        // as the base when it has points.
                        if (defaultSeries != null)
                        {
                            bool hasAppliedSeries = appliedSeries != null;
                            bool hasSeriesPlot = false;

                            LineSeries proposedSeries = GetProposedCurveOnVoltageUpdate(hasAppliedSeries ? appliedSeries : defaultSeries);

                            for (int i = 0; i < this.OffsetsCount; i++)
                            {
                                ObservableVFPoint proposedPoint = (ObservableVFPoint)proposedSeries.Values[i];
                                TuningControl vfPointOffset = vfVoltageOffsets[i];

                                double proposedVoltage = proposedPoint.Y;
                                double voltageOffset = (double)vfPointOffset.ProposedValue.Value;
                                double activeVoltageOffset = (double)vfPointOffset.ActiveValue.Value;
                                double defaultVoltageOffset = (double)vfPointOffset.DefaultValue.Value;

                                // Ratios that were never scanned hold NaN and are skipped.
                                if (double.IsNaN(proposedVoltage))
                                {
                                    continue;
                                }
                                double proposedVoltageDelta;
                                // Example for a core offset change: default Y 1.00, core delta
                                // 0.05, and a point proposed offset of -0.02 with default 0 give
                                // 1.03. For other changes over an applied curve, the point's delta
                                // is proposed minus active, because the applied Y already includes
                                // the active offset.
                                if (isOffset)
                                {
                                    proposedVoltageDelta = ((ObservableVFPoint)defaultSeries.Values[i]).Y + appliedVoltageDelta;
                                }
                                else
                                {
                                    proposedVoltageDelta = proposedVoltage + appliedVoltageDelta;
                                }

                                double finalOffsetDelta;
                                if (hasAppliedSeries && !isOffset)
                                {
                                    finalOffsetDelta = voltageOffset - activeVoltageOffset;
                                }
                                else
                                {
                                    finalOffsetDelta = voltageOffset - defaultVoltageOffset;
                                }

                                // A negative result has its point offset raised in 0.005 steps
                                // until the sum is no longer negative. The matching possible value
                                // is then proposed on the control. Example: a base of 0.02 with a
                                // delta of -0.035 steps up to about -0.020.
                                if (proposedVoltageDelta + finalOffsetDelta < 0)
                                {
                                    while (proposedVoltageDelta + finalOffsetDelta < 0)
                                    {
                                        finalOffsetDelta += 0.005;
                                    }

                                    double propVal = defaultVoltageOffset + finalOffsetDelta;
                                    propVal = FormatStepValue(propVal);
                                    // Only a nonzero matching value is written back. Otherwise the
                                    // failure is logged and voltageOffset keeps the control's
                                    // proposed value.
                                    TuningValue curVal = vfPointOffset.PossibleValues.Find(t => t.Value.Equals((decimal)propVal));
                                    if (!curVal.Value.Equals( ((Decimal) 0 )))
                                    {
                                        vfVoltageOffsets[i].ProposedValue = curVal;
                                        voltageOffset = propVal;
                                    }
                                    else
                                    {
                                        Log.LogError(string.Format("Failed to find voltage offset value for [{0}]", propVal));
                                    }
                                }

                                proposedVoltageDelta += finalOffsetDelta;

                                // A point changes the curve only when its Y differs. If none
                                // differ, the proposed curve matches its base and is cleared.
                                if (!proposedPoint.Y.Equals(proposedVoltageDelta))
                                {
                                    hasSeriesPlot = true;
                                    proposedPoint.Y = proposedVoltageDelta;
                                    proposedPoint.CoreVoltageOffset = coreVoltageOffset;
                                    proposedPoint.VoltageOffset = voltageOffset;
                                }
                            }
                            if (hasSeriesPlot)
                            {
                                UpdateYAxisMinMax();
                            }
                            else
                            {
                                ClearSeries(proposedSeries);
                            }
                        }
                    }
                    else
                    {
                        // Static mode has no per-point curve to propose, so any proposed series is
                        // cleared.
                        if (IsSeriesRenderedAtIndex((int)ChartSeries.Proposed))
                        {
                            ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Proposed]);
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    Log.LogError("Exception occured while processing voltage change: " + exception);
                }
            }
        }

        /// <summary>
        /// Discarding drops the proposed curve. The running flag blocks chart clicks while it
        /// clears.
        /// </summary>
        private void OnTuningChangeDiscard(object sender, EventArgs e)
        {
            try
            {
                isTuningChangeEventRunning = true;
                ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Proposed]);
                isTuningChangeEventRunning = false;
            }
            catch (System.Exception exception)
            {
                Log.LogError("Exception occured while handling tuning change discard: " + exception);
            }
        }

        private void OnTuningStateChanged(object sender, EventArgs e)
        {
            // When a proposed curve exists and apply is not currently valid, the 100 ms timer
            // clears it. The flag keeps the timer from being started again until the tick releases
            // it.
            if (!isTuningChangeEventRunning && IsSeriesRenderedAtIndex((int)ChartSeries.Proposed) && !tuningManager.ApplyValid && !isApplyingChanges)
            {
                isTuningChangeEventRunning = true;
                tuningChangeTimer.Start();
            }

            // Any tuning state change cancels a drag in progress and detaches its mouse handlers.
            if (isDragOperation)
            {
                CancelChartMouseDrag();
            }

            // During an apply, isApplyingChanges makes OnVoltageUpdate ignore the control updates
            // the apply raises.
            if (_operationNotifier.ActiveOperation.IsApply())
            {
                isApplyingChanges = true;
                OnTuningChangeApply(sender, e);
                isApplyingChanges = false;
            }
            else if (_operationNotifier.ActiveOperation == TuningOperation.USER_DISCARD)
            {
                OnTuningChangeDiscard(sender, e);
            }
        }

        private void OnIsoActivate(object sender, EventArgs e)
        {
            VFCurveStartUpdatedScanIsEnabled = true;
        }

        private void OnTuningChangeApply(object sender, EventArgs e)
        {
            // Ignored while scanning, so the profile loads a scan performs do not rewrite the
            // curves.
            if (vfCurveManager.IsScanning)
            {
                return;
            }
            try
            {
                isTuningChangeEventRunning = true;
                // The updated-scan button is enabled unless the default profile is active with no
                // default curve.
                bool isDefaultProfileActive = tuningManager.IsDefaultProfileActive();
                bool hasDefaultSeries = IsSeriesRenderedAtIndex((int)ChartSeries.Default);
                bool hasProposedSeries = IsSeriesRenderedAtIndex((int)ChartSeries.Proposed);
                VFCurveStartUpdatedScanIsEnabled = !isDefaultProfileActive || hasDefaultSeries;
                // Back on the default profile, only the default curve still holds. Proposed,
                // characterized and applied are cleared, and the default points are recorded in
                // scans when the last recorded scan was not a default one.
                if (isDefaultProfileActive && hasDefaultSeries)
                {
                    ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Proposed]);
                    if (IsSeriesRenderedAtIndex((int)ChartSeries.Characterized))
                    {
                        ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Characterized]);
                    }
                    if (IsSeriesRenderedAtIndex((int)ChartSeries.Applied))
                    {
                        ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Applied]);
                    }
                    if (scans.Last()[0].Type != "Default")
                    {
                        scans.Add(VfCurveSeries[(int)ChartSeries.Default].Values.Cast<ObservableVFPoint>().ToList());
                    }
                }
                else if (hasProposedSeries)
                {
                    // An applied proposal becomes the applied curve: CopySeries moves the proposed
                    // points into Applied and empties Proposed. The old characterized scan is
                    // cleared, and the scan button is highlighted.
                    LineSeries proposedSeries = (LineSeries)VfCurveSeries?[(int)ChartSeries.Proposed];
                    LineSeries updatedSeries = (LineSeries)VfCurveSeries?[(int)ChartSeries.Applied];
                    CopySeries(proposedSeries, updatedSeries, true);
                    if (IsSeriesRenderedAtIndex((int)ChartSeries.Characterized))
                    {
                        ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Characterized]);
                    }
                    HighlightScanButton = true;
                }
                // Static mode clears the per-point curves that depend on offsets.
                if (isStaticModeProposed)
                {
                    if (IsSeriesRenderedAtIndex((int)ChartSeries.Characterized))
                    {
                        ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Characterized]);
                    }
                    if (IsSeriesRenderedAtIndex((int)ChartSeries.Applied))
                    {
                        ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Applied]);
                    }
                }
                isTuningChangeEventRunning = false;
            }
            catch (System.Exception exception)
            {
                Log.LogError("Exception occured while handling tuning change apply: " + exception);
            }
        }

        /// <summary>
        /// Keeps IsScanning in step with the executor: once the executor reports no execution,
        /// scanning is marked over.
        /// </summary>
        private void _vfCurveExecutor_ExecutionStatusChanged()
        {
            if (!vfCurveManager.VfCurveExecutor.IsExecuting())
            {
                vfCurveManager.IsScanning = false;
            }
        }

        /// <summary>
        /// The scan start runs through the exclusive executor. Each exit path below must call
        /// EndExecute exactly once, and the finally block in StartVFCurveScan does so when no scan
        /// thread is started.
        /// </summary>
        public void ExecuteVFCurveScan(bool isDefault)
        {
            // The executor calls StartVFCurveScan with itself and isDefault.
            vfCurveManager.VfCurveExecutor.Execute<bool>(StartVFCurveScan, isDefault);
        }

        /// <summary>
        /// Checks preconditions in order: no pending proposals, no stress test, the default profile
        /// for a default scan or a default baseline for an updated scan, and no benchmark. Any
        /// refusal returns before the thread starts, so the finally block ends the executor. If an
        /// updated scan lacks a baseline and the user agrees, it runs as a default scan with
        /// restoreSettingsOnScanComplete set. The completion timer and the restart prompt also call
        /// this method.
        /// </summary>
        public void StartVFCurveScan(ExclusiveExecutor executor, bool isDefault)
        {
            bool scanThreadStarted = false;
            try
            {
                if (vfCurveManager.IsScanning == false)
                {
                    // Pending proposals block the scan. The user is told to apply or discard them
                    // first.
                    int proposedChangesCount = tuningManager.GetProposedChangesCount();
                    if (proposedChangesCount > 0)
                    {
                        IInputManager input = IoC.Resolve<IInputManager>();
                        IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                        input.MessageBoxOk(messageBox, "VF Curve Scan", "Please Apply or Discard proposed changes before starting scan.", "OK");
                    }
                    else
                    {
                        if (IoC.Resolve<IStressTest>().IsTestRunning)
                        {
                            IInputManager input = IoC.Resolve<IInputManager>();
                            IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                            bool? result = input.MessageBoxYesNo(messageBox, "Stress Test is Running", "Your system is currently under stress test. Click Stop Stress Test to continue with VF Curve Scan or Cancel.", "Stop Stress Test", "Cancel");
                            if (result == true)
                            {
                                IoC.Resolve<IStressTest>().CancelTest();
                                Thread.Sleep(500);
                            }
                            else
                            {
                                return;
                            }
                        }
                        if (isDefault && !tuningManager.IsDefaultProfileActive() && !restoreSettingsOnScanComplete) //if this is true, our settings got backed up already. We don't need to load it again.
                        {
                            IInputManager input = IoC.Resolve<IInputManager>();
                            IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                            bool? result = input.MessageBoxYesNo(messageBox, "VF Curve Scan", "The Default profile is not currently applied. Applying the profile now will replace current setting. Select Cancel to save the current settings.", "Apply and Scan", "Cancel");
                            if (result == true)
                            {
                                if (!tuningManager.LoadDefaultProfile())
                                {
                                    return;
                                }
                                Thread.Sleep(500);
                            }
                            else
                            {
                                return;
                            }
                        }
                        else if (!isDefault && !IsSeriesRenderedAtIndex((int)ChartSeries.Default))
                        {
                            IInputManager input = IoC.Resolve<IInputManager>();
                            IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                            bool? result = input.MessageBoxYesNo(messageBox, "VF Curve Scan", "The Default profile needs to be scanned first to establish a baseline. Select Apply and Scan to backup your current setting, switch to the default profile, scan the default profile, restore your settings, and then scan your applied settings. Select Cancel to stop the scan.", "Apply and Scan", "Cancel");
                            if (result == true)
                            {
                                // IsScanning is set before the profile switch, so
                                // OnTuningChangeApply and OnVoltageUpdate ignore the events raised
                                // by loading the default profile.
                                vfCurveManager.IsScanning = true;
                                bool success = vfCurveManager.SaveActiveProfile();
                                if (success == false)
                                {
                                    input.MessageBoxOk(messageBox, "Failed Settings Backup", "Failed to back up your current settings.", "OK", "VFCurveSettingsBackupFailureWarning");
                                    return;
                                }

                                if (!tuningManager.LoadDefaultProfile())
                                {
                                    input.MessageBoxOk(messageBox, "Failed Loading Default Profile", "Failed to load the Default profile.", "OK", "VFCurveLoadDefaultFailedWarning");
                                    // If the default profile fails to load, the saved backup is
                                    // discarded and no scan starts.
                                    vfCurveManager.ClearVFCurveProfile();
                                    return;
                                }
                                // From here the request runs as a default scan. The updated scan
                                // follows from scanCompleteTimer_Tick after the restore.
                                restoreSettingsOnScanComplete = true;
                                isDefault = true;
                            }
                            else
                            {
                                return;
                            }
                        }
                        // The benchmark check runs last, after any profile switch, so refusing
                        // here leaves a loaded default profile in place.
                        if (BenchmarkLibrary.Instance.IsBenchmarkRunning())
                        {
                            IInputManager input = IoC.Resolve<IInputManager>();
                            IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                            bool? result = input.MessageBoxYesNo(messageBox, "Benchmark is Running", "Your system is currently running a Benchmark. Click Stop Benchmark to continue with VF Curve Scan or Cancel.", "Stop Benchmark", "Cancel");
                            if (result == true)
                            {
                                BenchmarkLibrary.Instance.StopBenchmarkRun(true);
                                Thread.Sleep(500);
                            }
                            else
                            {
                                return;
                            }
                        }

                        vfCurveManager.IsScanning = true;
                        // A default scan resets every series to NaN. An updated scan clears only
                        // the old characterized curve and skips the axis refit.
                        if (isDefault)
                        {
                            ClearSeries();
                        }
                        else
                        {
                            if (IsSeriesRenderedAtIndex((int)ChartSeries.Characterized))
                            {
                                ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Characterized], false);
                            }
                            HighlightScanButton = false;
                        }

                        // A non-proposed selection is shrunk back and forgotten, because the scan
                        // rewrites the points it refers to.
                        if (SelectedSeries != null && SelectedSeries != (LineSeries)VfCurveSeries?[(int)ChartSeries.Proposed])
                        {
                            Application.Current.Dispatcher.Invoke(() => {
                                SelectedSeries.PointGeometrySize = defaultPointDiameter;
                            });
                            SelectedSeries = null;
                        }

                        SelectedVFOffsetVM = null;
                        VFOffsetSelectedVisibility = Visibility.Hidden;

                        // Navigation and the VF controls stay locked until HandleScanResults or
                        // CancelVFCurveScan unlocks them.
                        navigationViewModel.SetNavigationMode(NavigationMode.VFCurveScan);
                        tuningManager.DisableVFCurveControls();
                        isDefaultScan = isDefault;
                        VFScanHelpText = "";
                        VFScanHelpTextVisibility = Visibility.Collapsed;
                        VFCurveClearIsEnabled = false;
                        if (isDefaultScan)
                        {
                            VFCurveStartDefaultScanEnabled = Visibility.Collapsed;
                            VFCurveCancelDefaultScanEnabled = Visibility.Visible;
                            VFCurveDefaultScanPercentBarVisibility = Visibility.Visible;
                            VFCurveStartUpdatedScanIsEnabled = false;
                        }
                        else
                        {
                            VFCurveStartUpdatedScanEnabled = Visibility.Collapsed;
                            VFCurveCancelUpdatedScanEnabled = Visibility.Visible;
                            VFCurveUpdatedScanPercentBarVisibility = Visibility.Visible;
                            VFCurveStartDefaultScanIsEnabled = false;
                        }

                        // The thread runs in a single-threaded apartment. Once it starts, the
                        // executor is ended by the completion, invalid-scan, cancel or error paths
                        // instead of the finally block.
                        runVFCurveScanThread = new Thread(new ThreadStart(StartVFCurveScanThread));
                        if (runVFCurveScanThread != null)
                        {
                            runVFCurveScanThread.SetApartmentState(ApartmentState.STA);
                            runVFCurveScanThread.Start();
                            scanThreadStarted = true;
                        }
                    }
                }
            }
            catch (Exception e)
            { 
                Logging.LogError("Exception thrown while starting VF Curve Scan: " + e);
            }
            finally
            {
                // Each early return or exception before the thread starts ends the executor here.
                if (!scanThreadStarted)
                {
                    vfCurveManager.VfCurveExecutor.EndExecute();
                }
            }
        }

        /// <summary>
        /// Computes a voltage from a dynamic series of voltage points using a sliding window.
        /// </summary>
        /// <param name="samples"> The series of samples ordered from newest (front) to oldest (back). </param>
        /// <param name="vfPointVoltage"> The outputted voltage representative of samples at the time of computation. </param>
        /// <returns> True if a voltage can be computed from samples, false if samples is not dense enough for a computation. </returns>
        private bool SlidingWindowStandardDeviation(IEnumerable<double> samples, out double vfPointVoltage)
        {
            // Averages up to voltageSampleSize newest samples and accepts them when their sample
            // standard deviation is under 2% of the mean. vfPointVoltage holds the average even
            // when false is returned, and the scan uses it as a fallback. Example: 1.00, 1.02 and
            // 0.98 average 1.00 with a deviation of 0.02, which is exactly 2%, so the result is
            // false.
            vfPointVoltage = 0.0;
            //The voltage change should not increase in percent deviation more than this many percent
            double diffStdPersentDelta = 0.0; 
            double maxStdPercent = 2.0;

            if (samples == null || samples.Count() == 0)
            {
                return false;
            }
            else if (samples.Count() == 1)
            {
                vfPointVoltage = samples.First();
                return true;
            }
            // Samples are ordered newest first, so Take keeps the most recent readings.
            if (samples.Count() > voltageSampleSize)
            {
                samples = samples.Take(voltageSampleSize);
            }

            double average = samples.Average();
            vfPointVoltage = average;
            double sumOfSquaresOfDifferences = samples.Sum(x => (((x - average) * (x - average))));
            // Dividing by count minus one gives the sample deviation. Count is at least 2 here,
            // because the cases of zero and one sample returned earlier.
            diffStdPersentDelta = Math.Sqrt(sumOfSquaresOfDifferences / (samples.Count() - 1));
            diffStdPersentDelta = (diffStdPersentDelta / average) * 100;
            if (diffStdPersentDelta >= 0.0 && diffStdPersentDelta < maxStdPercent)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scan thread body. For each ratio in the window, it sets the cores to that ratio, runs a
        /// 5 s stress test and samples core voltage every 50 ms until the readings settle. It
        /// writes the voltage into point i of the scanned series. Afterwards it refits the axis,
        /// restores the ratios, finishes the operation, checks that voltages never decrease, and
        /// sends completion to the dispatcher.
        /// </summary>
        private void StartVFCurveScanThread()
        {
            bool scanCompleted = true;
            try
            {
                Log.LogImportant("VF Curve Scan Started");
                // Opens a tuning operation for the scan. It is finished below, or by
                // CancelVFCurveScan after an abort.
                _operationNotifier.StartOperation(TuningOperation.VF_CURVE_APPLY);
                bool firstPoint = true;

                double progressBarIndicator = 20.0;
                int pointsUpdated = 0;
                decimal newVoltage;
                decimal previousVoltage = 0m;
                if (!isDefaultScan)
                {
                    LastScannedSeries = (LineSeries)this.VfCurveSeries?[(int)ChartSeries.Characterized];
                }
                else
                {
                    LastScannedSeries = (LineSeries)this.VfCurveSeries?[(int)ChartSeries.Default];
                }

                // The proposed core offset at scan start is stamped on every scanned point.
                double coreVoltageOffSet = (double)coreVoltageOffsetTuningControl.ProposedValue.Value;
                if (coreVoltageOffSet >= Constants.TuningControlDisabledValue)
                {
                    coreVoltageOffSet = 0;
                }

                if (vfPointRatios.Count() != 0)
                {
                    // Each in-window point advances the bar by 100 divided by the number of ratios
                    // at or below MaxRatio. Example: 20 such ratios give 5 per point. With no
                    // ratios the step stays 20.
                    int ratiosInRange = vfPointRatios.Where(x => x.ActiveValue.Value <= MaxRatio).Count();
                    progressBarIndicator = 100.0 / ratiosInRange; // points that are to be scanned
                }
                foreach (TuningControl ratioControl in vfPointRatios)
                {
                    // Out-of-window ratios keep their slot. The point is flagged as non-scan and
                    // the index still advances, so later points stay aligned with their controls.
                    if (ratioControl.ActiveValue.Value > maxRatio || ratioControl.ActiveValue.Value < minRatio)
                    {
                        Log.LogImportant("VF Curve Scan: ratio {0} is out of range", ratioControl.ActiveValue.Value);
                        ((ObservableVFPoint)LastScannedSeries.Values[pointsUpdated]).IsScanPoint = false;

                        pointsUpdated++;
                        continue;
                    }
                    lock (_vfCurveAbortLock)
                    {
                        // firstPoint tells the tuning manager this is the scan's first ratio
                        // change. If setting the ratio fails, the point is skipped and keeps the
                        // NaN set when the series was cleared.
                        TuningResult setRatioResult = tuningManager.SetRatiosBeforeCharacterization(ratioControl.ActiveValue.Value, firstPoint);
                        if (!setRatioResult)
                        {
                            Log.LogImportant("VF Curve Scan: Could not set Core Ratios to {0}, skipping Voltage scan at this VF Point", ratioControl.ActiveValue.Value);
                            pointsUpdated++;
                            continue;
                        }
                    }

                    //Somehow wait for the voltage to reach a steady state by exectuing stress test for given time duration
                    stressTestManager.StartTest("TurboBoostMax", new TimeSpan(0, 0, 5));
                    bool running = true;
                    decimal currentVoltage = 0m;
                    List<double> vfPointVoltages = new List<double>();

                    double vfPointVoltage = 0.0;
                    // Each reading is inserted at the front. Once 15 exist and the newest 15 are
                    // within 2%, their average is taken. Any status other than Running ends
                    // polling with no voltage.
                    while (running)
                    {
                        Thread.Sleep(50);
                        StressTestProgress status = stressTestManager.GetStatus();
                        switch (status.Status)
                        {
                            case StressTestStatus.Running:
                                lock (_vfCurveAbortLock)
                                {
                                    currentVoltage = perfTuneModel.GetCoreVoltageValue();
                                }
                                vfPointVoltages.Insert(0, (double)currentVoltage);
                                if (vfPointVoltages.Count() >= voltageSampleSize &&
                                    SlidingWindowStandardDeviation(vfPointVoltages, out vfPointVoltage))
                                {
                                    running = false;
                                    continue;
                                }
                                vfPointVoltage = 0.0;
                                continue;
                            default:
                                running = false;
                                vfPointVoltage = 0.0;
                                continue;
                        }
                    }

                    // The test is stopped whether the readings settled or the test ended by
                    // itself.
                    stressTestManager.StopTest();

                    // If the test ended before the readings settled, the average of the newest
                    // readings is used even though it failed the deviation test. With no readings
                    // it stays 0.
                    if (vfPointVoltage.Equals(0.0))
                    {
                        SlidingWindowStandardDeviation(vfPointVoltages, out vfPointVoltage);
                    }

                    newVoltage = (decimal)vfPointVoltage;

                    // Zero means nothing was sampled, so a single direct reading is used instead.
                    if (newVoltage.Equals(0.0m))
                    {
                        Log.LogImportant("VF Curve Scan: Could not run Stress Test for VF Point Ratio {0}, using current Voltage", ratioControl.ActiveValue.Value);
                        lock (_vfCurveAbortLock)
                        {
                            newVoltage = perfTuneModel.GetCoreVoltageValue();
                        }
                    }

                    ((ObservableVFPoint)(LastScannedSeries.Values[pointsUpdated])).FrequencyMultiplier = (double)ratioControl.ActiveValue.Value;
                    ((ObservableVFPoint)(LastScannedSeries.Values[pointsUpdated])).Voltage = (double)newVoltage;
                    ((ObservableVFPoint)(LastScannedSeries.Values[pointsUpdated])).VoltageOffset = (double)vfVoltageOffsets[pointsUpdated].ActiveValue.Value;
                    ((ObservableVFPoint)(LastScannedSeries.Values[pointsUpdated])).CoreVoltageOffset = coreVoltageOffSet;

                    ((ObservableVFPoint)(LastScannedSeries.Values[pointsUpdated])).Type = (isDefaultScan) ? "Default" : "Characterized";
                    // Update UI
                    ProgressBarValue += progressBarIndicator;

                    // Throttling detection
                    if (VFScanHelpTextVisibility == Visibility.Collapsed && !firstPoint)
                    {
                        // A voltage below the previous point's is reported once per scan as
                        // throttling, and the point is still kept. Example: 1.12 V followed by
                        // 1.10 V shows the message.
                        if (decimal.Compare(previousVoltage, newVoltage) > 0)
                        {
                            VFScanHelpTextVisibility = Visibility.Visible;
                            VFScanHelpText = "VF Curve skewed because of system throttling. Please refer to the help document for throttling reasons.";
                            Log.LogCritical("VF Curve Scan: VF Curve skewed because of system throttling");
                        }
                    }
                    // Only points that reached this line update previousVoltage. Skipped ratios
                    // leave the comparison against the last scanned point.
                    previousVoltage = newVoltage;

                    firstPoint = false;
                    pointsUpdated++;
                    Log.LogImportant("VF Curve Scan: Added [{0}|{1}] to VF Curve data points", ratioControl.ActiveValue.Value, newVoltage);
                }
                // The axis refit and the final 100% happen once after the loop, whatever the
                // per-point step added up to.
                UpdateYAxisMinMax();
                ProgressBarValue = 100;

                lock (_vfCurveAbortLock)
                {
                    // Runs under the abort lock, so a cancel cannot break in while the ratios are
                    // being restored.
                    TuningResult restoreResult = tuningManager.RestoreRatiosAfterCharacterization();
                    if (!restoreResult)
                    {
                        VFScanHelpTextVisibility = Visibility.Visible;
                        VFScanHelpText = "Could not set Processor Core Ratios back to the state before VF Curve Scan. Use Manual Tuning to set them back to desired values.";
                        Log.LogCritical("VF Curve Scan: Could not restore Core Ratios to pre-scan state");
                    }
                }

                Log.LogImportant("VF Curve Scan: Restored Core Ratios");

                _operationNotifier.FinishOperation(scanCompleted);

                // The curve must not decrease from point to point. An invalid result sends
                // completion to the restart prompt.
                isScanValid = ValidateScanSeries(LastScannedSeries);

                // Completion runs on the UI thread through StartScanCompleted, which is
                // HandleScanResults.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() => OnVfScanCompletion()));
            }
            catch (ThreadAbortException)
            {
                // Abort comes from CancelVFCurveScan, which does the cleanup, including
                // FinishOperation and EndExecute.
                Logging.LogInfo("VF Scan thread aborted.");
                scanCompleted = false;
            }
            catch (Exception e)
            {
                Logging.LogError("Exception thrown while running VF Curve Scan: " + e);
                // An error ends the executor here, because no completion path runs after it.
                vfCurveManager.VfCurveExecutor.EndExecute();
                scanCompleted = false;
            }
        }

        /// <summary>
        /// Wired to HandleScanResults in the constructor.
        /// </summary>
        private Action StartScanCompleted;

        public void OnVfScanCompletion()
        {
            StartScanCompleted?.Invoke();
        }

        /// <summary>
        /// Runs on the UI thread after a scan. It resets the progress bar and the scan row, records
        /// the scanned points in scans, and unlocks navigation and the VF controls in the finally
        /// block. A valid scan then waits on the 1.5 s timer, and an invalid one shows the restart
        /// prompt.
        /// </summary>
        private void HandleScanResults()
        {
            try
            {
                ProgressBarValue = 0;
                if (isDefaultScan)
                {
                    VFCurveCancelDefaultScanEnabled = Visibility.Collapsed;
                    VFCurveDefaultScanPercentBarVisibility = Visibility.Collapsed;
                    VFCurveStartDefaultScanEnabled = Visibility.Visible;
                }
                else
                {
                    VFCurveCancelUpdatedScanEnabled = Visibility.Collapsed;
                    VFCurveUpdatedScanPercentBarVisibility = Visibility.Collapsed;
                    VFCurveStartUpdatedScanEnabled = Visibility.Visible;
                    VFCurveStartDefaultScanIsEnabled = true;
                }

                // Snapshots the point objects into a new list. Later edits to those same points,
                // such as clearing their Y, still show in the recorded entry.
                scans.Add(LastScannedSeries.Values.Cast<ObservableVFPoint>().ToList());
                VFCurveClearIsEnabled = true;
                Log.LogImportant("VF Curve Scan Completed");
            }
            catch (Exception e)
            {
                Logging.LogError("Exception thrown while handling VF Curve Scan results: " + e);
            }
            finally
            {
                navigationViewModel.SetNavigationMode(NavigationMode.All);
                tuningManager.EnableVFCurveControls();
                if (isDefaultScan)
                {
                    // After a default scan, an updated scan is allowed only if the baseline passed
                    // validation.
                    VFCurveStartUpdatedScanIsEnabled = isScanValid;
                }
            }

            try
            {
                if (!isScanValid)
                {
                    ShowInvalidScanMsg();
                }
                else
                {
                    scanCompleteTimer.Start();
                }
            }
            catch
            {
                // If the prompt or timer start throws, the executor is ended so it is not left
                // held.
                vfCurveManager.VfCurveExecutor.EndExecute();
            }

        }

        /// <summary>
        /// One-shot timer that stops itself first. In the two-phase flow it restores the saved
        /// profile and waits for proposed changes to drain. It then draws the applied curve over
        /// the new baseline and starts the updated scan, which takes over the executor. Otherwise
        /// it just ends the executor.
        /// </summary>
        private void scanCompleteTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                scanCompleteTimer.Stop();
                if (restoreSettingsOnScanComplete)
                {
                    restoreSettingsOnScanComplete = false;
                    bool success = vfCurveManager.RestoreActiveProfile();
                    int changeCount = tuningManager.GetProposedChangesCount();
                    int iterCount = 0;
                    IInputManager input = IoC.Resolve<IInputManager>();
                    IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                    // The wait polls every 100 ms for up to 20 tries, about 2 s, sleeping on the
                    // dispatcher thread the timer runs on.
                    if (success)
                    {
                        //restore is asynchronous. Lets wait until we have proposed changes count 0 before we move on on.
                        while (changeCount > 0)
                        {
                            Thread.Sleep(100);
                            changeCount = tuningManager.GetProposedChangesCount();
                            if (++iterCount >= 20) //If after 2 seconds of waiting the changeCount is not 0, we will just go forward, so code doesn't hang.
                            {
                                Log.LogError($"HandleScanResults() changeCount is still {changeCount} after 2+ seconds");
                                break;
                            }
                        }

                        RenderApplied();

                        // IsScanning must be false, or StartVFCurveScan does nothing except end
                        // the executor.
                        vfCurveManager.IsScanning = false;
                        StartVFCurveScan(vfCurveManager.VfCurveExecutor, false);
                    }
                    else
                    {
                        vfCurveManager.VfCurveExecutor.EndExecute();
                        input.MessageBoxOk(messageBox, "Failed Restoring Settings", "Your prior settings could not be restored.", "OK", "VFCurveRestoreSettingsFailureWarning");
                    }
                }
                else
                {
                    vfCurveManager.VfCurveExecutor.EndExecute();
                }
            }
            catch
            {
                vfCurveManager.VfCurveExecutor.EndExecute();
            }
        }

        /// <summary>
        /// Checks that Y never decreases from one point to the next, starting from 0. NaN
        /// comparisons are false, so a NaN point passes and the point after it is not compared.
        /// Example: 0.80, 0.85, 0.83 fails at 0.83.
        /// </summary>
        public bool ValidateScanSeries(LineSeries series)
        {
            double prev = 0.0;
            foreach (var pnt in series.Values as IEnumerable<ObservableVFPoint>)
            {
                if (prev > pnt.Y)
                    return false;
                prev = pnt.Y;
            }
            return true;
        }
        /// <summary>
        /// The prompt text depends on the scan kind and on whether a saved profile is waiting to be
        /// restored.
        /// </summary>
        public void ShowInvalidScanMsg()
        {
            IInputManager input = IoC.Resolve<IInputManager>();
            IMessageBox messageBox = IoC.Resolve<IMessageBox>();
            string message = "";
            if (isDefaultScan)
            {
                if (restoreSettingsOnScanComplete)
                {
                    message = "Throttling has caused the chart to render invalid voltage points. Select Restart Scan to try again or OK to exit and restore your previous settings.";
                }
                else
                {
                    message = "Throttling has caused the chart to render invalid voltage points. Select Restart Scan to try again or OK to exit.";
                }
            }
            else
            {
                message = "Throttling has caused the chart to render invalid voltage points. Select Restart Scan to try again or OK to exit and edit the point voltage offsets to achieve stable voltage points.";
            }

            // The buttons are passed with OK in the yes slot and the answer negated, so true means
            // Restart Scan. A dismissed box (null) counts as OK.
            bool? debugRestartScan = !input.MessageBoxYesNo(messageBox, "VF Curve Scan is Invalid", message, "OK", "Restart Scan");
            if (debugRestartScan == true)
            {
                vfCurveManager.IsScanning = false;
                StartVFCurveScan(vfCurveManager.VfCurveExecutor, isDefaultScan);
            }
            else if (isDefaultScan)
            {
                // Exiting an invalid default scan discards the default curve. In the two-phase
                // flow the saved profile is restored instead of running the updated scan. The
                // timer then finds the flag cleared and ends the executor.
                ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Default]);
                if (restoreSettingsOnScanComplete)
                {
                    restoreSettingsOnScanComplete = false;
                    VFCurveStartUpdatedScanIsEnabled = true;
                    bool success = vfCurveManager.RestoreActiveProfile();
                    if (!success)
                    {
                        input.MessageBoxOk(messageBox, "Failed Restoring Settings", "Your prior settings could not be restored.", "OK", "VFCurveRestoreSettingsFailureWarning");
                    }
                }
                scanCompleteTimer.Start();
            }
            else
            {
                // Exiting an invalid updated scan keeps its curve for the user to adjust offsets
                // against, and ends the executor.
                vfCurveManager.VfCurveExecutor.EndExecute();
            }
        }

        /// <summary>
        /// Stops a scan from the UI or on sleep. It aborts and joins the scan thread, stops the
        /// stress test, restores the ratios and clears the series being scanned. It then ends the
        /// executor and the operation and unlocks the UI. Cancelling the default phase of the
        /// two-phase flow also restores the saved profile.
        /// </summary>
        public void CancelVFCurveScan(bool isDefault)
        {
            PerfTuneCommon.Logging.LogImportant("Attempting to abort VF Curve scan thread...");
            // Abort is requested while this thread holds the lock, so the request is not issued in
            // the middle of the scan thread's locked ratio-setting or voltage-reading calls.
            lock (_vfCurveAbortLock)
            {
                runVFCurveScanThread.Abort();
            }
            // Join waits for the abort to finish unwinding the thread. A thread that never started
            // is not joined.
            if (runVFCurveScanThread.ThreadState != ThreadState.Unstarted)
            {
                runVFCurveScanThread.Join();
            }
            PerfTuneCommon.Logging.LogImportant("VF Curve scan thread aborted");

            try
            {
                // The caller's flag, not the running scan's, decides which row and which series
                // are reset.
                isDefaultScan = isDefault;
                stressTestManager.StopTest();
                // Clear stays available if any series still has points.
                VFCurveClearIsEnabled = ChartHasPlot();
                ProgressBarValue = 0;

                if (isDefaultScan)
                {
                    VFCurveCancelDefaultScanEnabled = Visibility.Collapsed;
                    VFCurveDefaultScanPercentBarVisibility = Visibility.Collapsed;
                    VFCurveStartDefaultScanEnabled = Visibility.Visible;
                }
                else
                {
                    VFCurveCancelUpdatedScanEnabled = Visibility.Collapsed;
                    VFCurveUpdatedScanPercentBarVisibility = Visibility.Collapsed;
                    VFCurveStartUpdatedScanEnabled = Visibility.Visible;
                    VFCurveStartDefaultScanIsEnabled = true;
                }
                Log.LogImportant("VF Curve Scan Cancelled");
                // Ratios are restored here too, because an aborted thread never reaches its own
                // restore.
                TuningResult restoreResult = tuningManager.RestoreRatiosAfterCharacterization();
                if (!restoreResult)
                {
                    VFScanHelpTextVisibility = Visibility.Visible;
                    VFScanHelpText = "Could not set Processor Core Ratios back to the state before VF Curve Scan. Use Manual Tuning to set them back to desired values.";
                    Log.LogCritical("VF Curve Scan: Could not restore Core Ratios to pre-scan state");
                }

                // Only the series being scanned is emptied. Earlier curves remain.
                ClearSeries(isDefaultScan ? (LineSeries)VfCurveSeries?[(int)ChartSeries.Default] : (LineSeries)VfCurveSeries?[(int)ChartSeries.Characterized]);
                Log.LogImportant("VF Curve cancelled: Restored Core Ratios");
            }
            catch (Exception e)
            {
                Logging.LogError("Exception thrown while cancelling VF Curve Scan: " + e);
            }
            finally
            {
                vfCurveManager.VfCurveExecutor.EndExecute();
                navigationViewModel.SetNavigationMode(NavigationMode.All);
                tuningManager.EnableVFCurveControls();

                _operationNotifier.FinishOperation(false);

                // With the default curve gone, the updated-scan button is disabled, unless the
                // saved profile is restored just below.
                if (isDefaultScan)
                {
                    VFCurveStartUpdatedScanIsEnabled = false;
                }
                if (restoreSettingsOnScanComplete)
                {
                    restoreSettingsOnScanComplete = false;
                    if (isDefaultScan)
                    {
                        VFCurveStartUpdatedScanIsEnabled = true;
                        bool success = vfCurveManager.RestoreActiveProfile();
                        if (!success)
                        {
                            IInputManager input = IoC.Resolve<IInputManager>();
                            IMessageBox messageBox = IoC.Resolve<IMessageBox>();
                            input.MessageBoxOk(messageBox, "Failed Restoring Settings", "Your prior settings could not be restored.", "OK", "VFCurveRestoreSettingsFailureWarning");
                        }
                    }
                }
            }

            try
            {
                // The tick finds the restore flag cleared and takes its executor-ending branch.
                scanCompleteTimer.Start();
            }
            catch
            {
                vfCurveManager.VfCurveExecutor.EndExecute();
            }
        }

        /// <summary>
        /// Call before the view model is constructed, so the constructor sees the theme.
        /// </summary>
        public static void SetTheme(UI_THEME theme)
        {
            activeTheme = theme;
        }

        /// <summary>
        /// True when series i has at least one scan point with positive Y. Every check depends on
        /// the Proposed series being visible, and a null VfCurveSeries gives false.
        /// </summary>
        private bool IsSeriesRenderedAtIndex(int i)
        {
            bool ret = false;
            if (VfCurveSeries != null && VfCurveSeries[(int)ChartSeries.Proposed].IsSeriesVisible)
            {
                foreach (ObservableVFPoint pnt in VfCurveSeries[i].Values)
                {
                    if (pnt.IsScanPoint && pnt.Y > 0)
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// True if any point of any series is above 0. NaN never counts. VfCurveSeries must already
        /// be built.
        /// </summary>
        private bool ChartHasPlot()
        {
            bool ret = false;
            foreach (LineSeries ls in VfCurveSeries)
            {
                foreach (ObservableVFPoint pnt in ls.Values)
                {
                    if (pnt.Y > 0)
                    {
                        ret = true;
                        break;
                    }
                }
                if (ret)
                {
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same positive-Y test for a single series, without the scan-point filter.
        /// </summary>
        private bool LineSeriesHasPlot(LineSeries ls)
        {
            bool ret = false;
            foreach (ObservableVFPoint pnt in ls.Values)
            {
                if (pnt.Y > 0)
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Ends the post-state-change window: the proposed curve is cleared and the flag released,
        /// so clicks and new timers are allowed again.
        /// </summary>
        private void tuningChangeTimer_Tick(object sender, EventArgs e)
        {
            ClearSeries((LineSeries)VfCurveSeries?[(int)ChartSeries.Proposed]);
            tuningChangeTimer.Stop();
            isTuningChangeEventRunning = false;
        }

        /// <summary>
        /// Empties every series by setting Y to NaN. The points stay in place so indices still
        /// match the controls. The scan highlight is dropped, and the refit falls back to the
        /// default axis range.
        /// </summary>
        private void ClearSeries()
        {
            foreach (LineSeries ls in VfCurveSeries)
            {
                foreach (ObservableVFPoint pnt in ls.Values)
                {
                    pnt.Y = double.NaN;
                }
            }
            HighlightScanButton = false;
            UpdateYAxisMinMax();
        }

        /// <summary>
        /// Empties one series the same way and ignores null. Callers clearing several series can
        /// pass false to skip the axis refit. Clearing the Applied series drops the scan-button
        /// highlight.
        /// </summary>
        private void ClearSeries(LineSeries series, bool updateYAxis = true )
        {
            try
            {
                if (series == null) return;
                foreach (ObservableVFPoint pnt in series.Values)
                {
                    pnt.Y = double.NaN;
                }
                if (updateYAxis)
                {
                    UpdateYAxisMinMax();
                }
                if (series.Title == "Applied")
                {
                    HighlightScanButton = false;
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Exception thrown while Clearing Series: " + e);
            }
        }

        /// <summary>
        /// Pixels per volt for dragging: 200 divided by the axis span, then scaled by chart height
        /// over 250. Example: an axis of 0.6 to 1.4 gives 250, and a 500 px tall chart turns that
        /// into 500, so 50 px of travel is 0.1 V.
        /// </summary>
        private int GetYScaleFactor()
        {
            int ret = 100;
            double totalDiff = MaxYAxis - MinYAxis;
            ret = (int)Math.Round((2 / totalDiff) * ret, 0);

            ret = (int)Math.Round((vfCurveChart.ActualHeight / 250) * ret, 0);
            return ret;
        }

        /// <summary>
        /// Copies Y and both offsets point by point into the same index, so copyTo needs at least
        /// as many points. With clearCopy the source points become NaN, which moves the curve
        /// rather than duplicating it.
        /// </summary>
        private void CopySeries(LineSeries toCopy, LineSeries copyTo, bool clearCopy = false)
        {
            if (toCopy != null && copyTo != null)
            {
                int index = 0;
                foreach ( ObservableVFPoint pnt in toCopy.Values)
                {
                    ((ObservableVFPoint)copyTo.Values[index]).Y = pnt.Y;
                    ((ObservableVFPoint)copyTo.Values[index]).VoltageOffset = pnt.VoltageOffset;
                    ((ObservableVFPoint)copyTo.Values[index]).CoreVoltageOffset = pnt.CoreVoltageOffset;
                    if (clearCopy)
                    {
                        pnt.Y = double.NaN;
                    }
                    index += 1;
                }
            }
        }

        /// <summary>
        /// Snaps to the 0.005 V grid: up for a positive dir, down for a negative one, nearest
        /// otherwise. Example: 1.2337 becomes 1.235 by rounding and 1.230 by flooring.
        /// </summary>
        private double FormatStepValue(double val, int dir = 0)
        {
            if ( dir > 0)
            {
                return Math.Ceiling(val * 200) / 200;
            }
            else if (dir < 0)
            {
                return Math.Floor(val * 200) / 200;
            }
            else
            {
                return Math.Round(val * 200) / 200;
            }
        }

        /// <summary>
        /// Lets OnVoltageUpdate run again after sleep.
        /// </summary>
        private void BroadcastLibrary_XtuWakeFromSleep()
        {
            PerfTuneCommon.Logging.LogImportant("VF Curve: System resuming from sleep");
            systemSuspended = false;
        }

        /// <summary>
        /// Cancels a running scan before sleep and blocks voltage-update handling until wake.
        /// </summary>
        private void BroadcastLibrary_XtuGoingToSleep()
        {
            PerfTuneCommon.Logging.LogImportant("VF Curve: System entering sleep");
            if (vfCurveManager.IsScanning == true)
            {
                CancelVFCurveScan(isDefaultScan);
            }
            systemSuspended = true;
        }

        /// <summary>
        /// Starts a point drag unless a scan or tuning change is running. Edits target the top
        /// curve present: proposed, then applied, then default. The clicked index picks the offset
        /// control and opens its editor. Disabled controls stop there, and while a proposed curve
        /// exists, clicks on other series only open the editor.
        /// </summary>
        private void OnChartPointClick(ChartPoint p)
        {
            if (!vfCurveManager.IsScanning && !isTuningChangeEventRunning)
            {
                try
                {
                    LineSeries ls = (LineSeries)p.SeriesView;

                    if (IsSeriesRenderedAtIndex((int)ChartSeries.Proposed))
                    {
                        SelectedSeriesIndex = (int)ChartSeries.Proposed;
                    }
                    else if (IsSeriesRenderedAtIndex((int)ChartSeries.Applied))
                    {
                        SelectedSeriesIndex = (int)ChartSeries.Applied;
                    }
                    else
                    {
                        SelectedSeriesIndex = (int)ChartSeries.Default;
                    }

                    LineSeries selectedSeries = (LineSeries)VfCurveSeries?[SelectedSeriesIndex];
                    IEnumerable<ChartPoint> selectedSeriesChartPoints = selectedSeries.ChartPoints;
                    ChartPoint ChartPointInSelectedSeries = null;
                    // p.Key is the point's index within its series. The same index locates it in
                    // every series and in vfVoltageOffsets.
                    int lineSeriesIndex = p.Key;

                    selectedRatioTuningControl = null;
                    selectedVoltageTuningControl = vfVoltageOffsets[lineSeriesIndex];
                    SelectedVFOffsetVM = new RangeControlViewModel(selectedVoltageTuningControl);
                    VFOffsetSelectedVisibility = Visibility.Visible;

                    if (!selectedVoltageTuningControl.IsEnabled)
                    {
                        return;
                    }

                    if ((SelectedSeriesIndex == (int)ChartSeries.Proposed) && (selectedSeries != ls))
                    {
                        return;
                    }

                    double selectedY = ((ObservableVFPoint)selectedSeries.Values[lineSeriesIndex]).Y;
                    double voltageOffsetY = ((ObservableVFPoint)selectedSeries.Values[lineSeriesIndex]).VoltageOffset;

                    voltageOffsetY = double.IsNaN(voltageOffsetY) ? 0 : voltageOffsetY;

                    // A click on another series' point is mapped to the selected series' point
                    // with the same ratio.
                    if (selectedSeriesChartPoints.Contains(p))
                    {
                        ChartPointInSelectedSeries = p;
                        selectedRatioTuningControl = vfPointRatios.First(tc => p.X.Equals((double)tc.ActiveValue.Value));
                    }
                    else
                    {
                        ChartPointInSelectedSeries = selectedSeriesChartPoints.First(pnt => pnt.X == p.X);
                        selectedRatioTuningControl = vfPointRatios.First(tc => p.X.Equals((double)tc.ActiveValue.Value));
                    }

                    if (ChartPointInSelectedSeries != null)
                    {
                        SelectedSeries = selectedSeries;
                        //draggable applied to proposed series as well
                        LineSeries proposedSeries = (LineSeries)VfCurveSeries?[(int)ChartSeries.Proposed];
                        // Dragging always moves the proposed point, so a non-proposed selection is
                        // first copied into Proposed.
                        if (SelectedSeries != proposedSeries)
                        {
                            CopySeries(SelectedSeries, proposedSeries);
                        }

                        //Start drag operation
                        isDragOperation = true;
                        // Captures the drag baseline: the pixels-per-volt scale, the mouse start,
                        // and the proposed point's start Y snapped to the 0.005 grid.
                        ScaleFactor = GetYScaleFactor();
                        ChartDragStartPoint = Mouse.GetPosition(vfCurveChart);
                        SelectedChartPoint = ((ObservableVFPoint)proposedSeries.Values[lineSeriesIndex]);
                        SelectedChartStartY = FormatStepValue(SelectedChartPoint.Y);
                        SelectedChartStartOffset = SelectedChartPoint.VoltageOffset;

                        if (lineSeriesIndex > 0)
                        {
                            PreviousChartPoint = (ObservableVFPoint)SelectedSeries.Values[lineSeriesIndex - 1];
                        }
                        else
                        {
                            PreviousChartPoint = null;
                        }

                        if (lineSeriesIndex == (selectedSeriesChartPoints.Count() - 1))
                        {
                            NextChartPoint = null;
                        }
                        else
                        {
                            NextChartPoint = (ObservableVFPoint)SelectedSeries.Values[lineSeriesIndex + 1];
                        }

                        // The point may move at most maxOffset from its zero-offset voltage.
                        // Example: Y 1.20 with an offset of 0.05 gives 1.15 ± 0.995, a range of
                        // 0.155 to 2.145.
                        MaxVoltagePointY = FormatStepValue(selectedY - voltageOffsetY + maxOffset);
                        MinVoltagePointY = FormatStepValue(selectedY - voltageOffsetY - maxOffset);

                        // MouseLeave shares the mouse-up handler, so leaving the chart ends the
                        // drag and proposes the value reached.
                        vfCurveChart.MouseUp += OnChartMouseUp;
                        vfCurveChart.MouseMove += OnChartMouseMove;

                        //end the drag if mouse goes out of chart window
                        vfCurveChart.MouseLeave += OnChartMouseUp;
                    }
                    else
                    {
                        LineSeries proposedSeries = (LineSeries)p.SeriesView;
                        if (proposedSeries.PointGeometrySize == activePointDiameter && ((ObservableVFPoint)proposedSeries.Values[0]).Type != "Proposed")
                        {
                            proposedSeries.PointGeometrySize = defaultPointDiameter;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Log.LogError("Exception thrown while handling chart point click event: " + ex);
                }
            }
        }


        /// <summary>
        /// Converts vertical mouse travel since the click into volts through ScaleFactor, where
        /// moving up raises the voltage. It clamps the result to the allowed range and the 0.005
        /// grid, then writes Y and the matching offset to the proposed point. Example: at 500 px
        /// per volt, moving up 20 px adds 0.04 to both the start Y and the start offset.
        /// </summary>
        private void OnChartMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                Point currentPoint = Mouse.GetPosition(vfCurveChart);
                //Compute vertical offset in mouse move measured in value space
                double dy = ChartDragStartPoint.Y - currentPoint.Y;
                double Y = (dy / ScaleFactor);
                //Correct the voltage so it snaps to values that are stepable
                double newY = SelectedChartStartY + Y;

                // A negative target is raised in 0.005 steps until it is no longer below 0, before
                // the range clamp applies.
                if (newY <= 0)
                {
                    while (newY < 0)
                    {
                        newY += 0.005;
                    }
                }

                //still cut off at the min and max values that are possible
                if (!double.IsNaN(MinVoltagePointY) && newY < MinVoltagePointY)
                {
                    newY = MinVoltagePointY;
                }
                if (!double.IsNaN(MaxVoltagePointY) && newY > MaxVoltagePointY)
                {
                    newY = MaxVoltagePointY;
                }

                // The clamped value is snapped last, so Y always lands on the 0.005 grid.
                newY = FormatStepValue(newY);
                double voltageOffset = SelectedChartStartOffset + FormatStepValue(newY - SelectedChartStartY);

                if (!SelectedChartPoint.Y.Equals(newY))
                {
                    SelectedChartPoint.Y = newY;
                }
                if (!SelectedChartPoint.VoltageOffset.Equals(voltageOffset))
                {
                    SelectedChartPoint.VoltageOffset = voltageOffset;
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Exception thrown while handling chart point mouse move event: " + ex);
            }

        }

        /// <summary>
        /// Detaches the handlers added on click. Calling it with no drag active only clears the
        /// flag.
        /// </summary>
        private void CancelChartMouseDrag()
        {
            isDragOperation = false;
            vfCurveChart.MouseUp -= OnChartMouseUp;
            vfCurveChart.MouseLeave -= OnChartMouseUp;
            vfCurveChart.MouseMove -= OnChartMouseMove;


        }

        /// <summary>
        /// Ends a drag by turning the snapped Y change into a new proposed value for the selected
        /// offset control, proposed to the tuning manager as a user VF edit. With no change, the
        /// temporary proposed copy is cleared and the clicked series is enlarged to show the
        /// selection. The finally block detaches the mouse handlers.
        /// </summary>
        private void OnChartMouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                SelectedSeriesIndex = -1;
                LineSeries proposedSeries = (LineSeries)VfCurveSeries?[(int)ChartSeries.Proposed];
                Point currentPoint = Mouse.GetPosition(vfCurveChart);

                double Y = SelectedChartPoint.Y - SelectedChartStartY;
                Y = FormatStepValue(Y);

                // No movement proposes nothing. If the drag started on a non-proposed series, its
                // copy in Proposed is discarded.
                if (Y.Equals(0) || double.IsNaN(Y))
                {
                    if (SelectedSeries != proposedSeries)
                    {
                        ClearSeries(proposedSeries);
                        if (SelectedSeries?.PointGeometrySize == defaultPointDiameter)
                        {
                            SelectedSeries.PointGeometrySize = activePointDiameter;
                        }
                    }
                    return;
                }

                // The change is added to the control's current proposed value. Example: a proposed
                // offset of -0.010 with a drag of +0.025 looks up the possible value 0.015.
                decimal newValue = selectedVoltageTuningControl.ProposedValue.Value + (decimal)Y;

                TuningValue value = selectedVoltageTuningControl.PossibleValues.Find(tv => tv.Value.Equals(newValue));

                // The proposal raises control updates, and OnVoltageUpdate skips them because
                // isDragOperation is still set. The dragged Y therefore stays as drawn.
                tuningManager.ProposeChange(selectedVoltageTuningControl, value, TuningOperation.VF_CURVE_USER_EDIT);
                SelectedChartPoint.VoltageOffset = (double) value.Value;

                UpdateYAxisMinMax();

                // Once a value is proposed, the proposed curve carries the edit, so the clicked
                // series returns to the default point size.
                if (SelectedSeries != proposedSeries && SelectedSeries?.PointGeometrySize == activePointDiameter)
                {
                    SelectedSeries.PointGeometrySize = defaultPointDiameter;
                }

            }
            catch (Exception ex)
            {
                Log.LogError("Exception thrown while handling chart point mouse up event: " + ex);
            }
            finally
            {
                CancelChartMouseDrag();
            }
        }

    }
}
