/*
 * Manages the primary window's layout, geometry and navigation. Width, height and location are
 * tracked separately for three display modes (full, monitors-only and compact), saved through the
 * state manager and restored on start. Initialize must run first with the window. It loads saved
 * geometry only when the attached-monitor fingerprint matches the stored one, then picks the
 * window state and display mode from stored strings and navigates to the last stored view.
 * ChangeDisplayMode raises isDisplayModeChanging while it rearranges rows and resizes the window,
 * so the size and location callbacks the window raises in between are ignored. ChangeView puts the
 * tuning views behind a legal prompt and a profile-format prompt, and the suppression flags for
 * both are cached from storage.
 */
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Profile;
using LiveCharts;
using PerfTuneCommon;
using PerfTune.Interfaces;
using PerfTune.Managers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// Provides bindable layout values through INotifyPropertyChanged and raises dimension, view
    /// and mode events for the window's code-behind. Every setter except MinimizeOnStartup raises a
    /// notification even when the value is unchanged.
    /// </summary>
    public class PrimaryDisplayViewModel : INotifyPropertyChanged, IPrimaryDisplayViewModel
    {
        #region Property Keys

        /// <summary>
        /// These are keys into the state manager. The string values are what get stored, so
        /// changing a value means earlier saved settings are no longer found.
        /// </summary>
        public const string GutterVisibleKey = "PrimaryGutterVisible";
        public const string CompactGuiVisibleKey = "PrimaryCompactGuiVisible";
        public const string DapVisibleKey = "PrimaryDapVisible";
        public const string PrimaryWindowStateKey = "PrimaryWindowState";
        public const string DisplayModeKey = "DisplayMode";
        public const string PrimaryWindowGutterHeightKey = "PrimaryWindowGutterHeight";
        public const string PrimaryWindowDapWidthKey = "PrimaryWindowDapWidth";

        /// <summary>
        /// Each mode keeps its own width, height and X/Y, so switching modes brings back that
        /// mode's last geometry. Locations are written on every move, but widths and heights are
        /// written only by PersistWindowState.
        /// </summary>
        public const string PrimaryWindowLastMonitorWidthKey = "PrimaryWindowLastMonitorWidth";
        public const string PrimaryWindowLastMonitorHeightKey = "PrimaryWindowLastMonitorHeight";
        public const string PrimaryWindowLastMonitorLocationXKey = "PrimaryWindowLastMonitorLocationX";
        public const string PrimaryWindowLastMonitorLocationYKey = "PrimaryWindowLastMonitorLocationY";
        public const string PrimaryWindowLastCompactGuiWidthKey = "PrimaryWindowLastCompactGuiWidth";
        public const string PrimaryWindowLastCompactGuiHeightKey = "PrimaryWindowLastCompactGuiHeight";
        public const string PrimaryWindowLastCompactGuiLocationXKey = "PrimaryWindowLastCompactGuiLocationX";
        public const string PrimaryWindowLastCompactGuiLocationYKey = "PrimaryWindowLastCompactGuiLocationY";
        public const string PrimaryWindowLastFullWidthKey = "PrimaryWindowLastFullWidth";
        public const string PrimaryWindowLastFullHeightKey = "PrimaryWindowLastFullHeight";
        public const string PrimaryWindowLastFullLocationXKey = "PrimaryWindowLastFullLocationX";
        public const string PrimaryWindowLastFullLocationYKey = "PrimaryWindowLastFullLocationY";
        /// <summary>
        /// Initialize compares this with GetMonitorFingerprint. On a mismatch it ignores all saved
        /// geometry and uses defaults.
        /// </summary>
        public const string MonitorFingerprintKey = "MonitorFingerprint";
        /// <summary>
        /// Holds the last recorded under-volt protection flag, so CollectTelemetry reports only the
        /// first value and any later change.
        /// </summary>
        public const string UVPStateKey = "UndervoltProtectionState";

        /// <summary>
        /// Read in the constructor and written whenever MinimizeOnStartup changes.
        /// </summary>
        public const string MinimizeOnStartupKey = "MinimizeOnStartup";

        /// <summary>
        /// Monitors-only defaults. They apply when the fingerprint differs, and
        /// LoadSavedWindowPositions uses them when a saved value is missing or negative.
        /// </summary>
        private const double defaultMonitorModeWidth = 1080.0d;
        private const double defaultMonitorModeHeight = 300.0d;

        /// <summary>
        /// Compact defaults. ChangeDisplayMode also uses the width as the minimum window width in
        /// compact mode.
        /// </summary>
        private const double defaultCompactModeWidth = 800.0d;
        private const double defaultCompactModeHeight = 600.0d;

        /// <summary>
        /// Pushed to ApplicationMinWidth when full or monitors-only mode is entered.
        /// </summary>
        private const double fullModeMinWidth = 1150.0d;
        private const double monitorModeMinWidth = 720.0d;

        /// <summary>
        /// Height kept back for the display area when UpdateRowSizes computes the largest gutter.
        /// For example, a 1000 grid with a 100 header gives 1000 - 100 - 400 = 500.
        /// </summary>
        private const int displayAreaHeight = 400;

        /// <summary>
        /// Exposed as MaxDapWidth and MinDapWidth so the view can bound that column.
        /// </summary>
        private const double maxDapWidth = 700d;
        private const double minDapWidth = 230d;

        /// <summary>
        /// Marks a location that was never loaded. It is matched exactly with Equals, and
        /// WindowLocation reports it as (0,0).
        /// </summary>
        private const double UnSetDouble = -500000.0;

        /// <summary>
        /// IsDynamicTuningInstalled compares these against lower-cased names of running services,
        /// so the entries must stay lower case to match.
        /// </summary>
        private static readonly List<string> intelDynamicTuningServiceNames = new List<string>() { "esifsvc", "dptftcs" };
        /// <summary>
        /// Process-wide instance used for the service version, the brand string and processor
        /// capability checks.
        /// </summary>
        private static IServiceInfoLibrary serviceInfoLibrary = ServiceInfoLibrary.Instance;
        private double applicationMinWidth;
        private IStateManager stateManager;
        private IProfileLibrary profileLibrary;
        /// <summary>
        /// These start at 1920x1080 and are shrunk to fit the screen only by
        /// GetOptimumFullWindowSize. LoadSavedWindowPositions falls back to them for a zero or
        /// unset full size, and on that path they are still unfitted.
        /// </summary>
        private double defaultApplicationWidth = 1920.0d;
        private double defaultApplicationHeight = 1080.0d;
        private IDisplayWindow displayWindow = null;
        /// <summary>
        /// True only while ChangeDisplayMode runs. While it is set, UpdateWindowSize and
        /// UpdateWindowLocation do nothing, and PersistWindowState skips writing the window state.
        /// </summary>
        private bool isDisplayModeChanging = false;
        /// <summary>
        /// Stops a second legal dialog from opening while one is already showing.
        /// </summary>
        private bool legalDisclaimerVisible = false;
        private GridLength compactGuiRowHeight;
        private double lastMonitorHeight = 0;
        private double lastMonitorWidth = 0;
        private GridLength displayRowHeight;
        private double lastCompactGuiHeight = 0;
        private double lastCompactGuiWidth = 0;
        private double lastFullHeight = 0;
        private double lastFullWidth = 0;
        private double lastGutterHeight = 0;
        private double lastDapWidth = 0;
        /// <summary>
        /// Locations start at the unset marker. They are filled from storage in
        /// LoadSavedWindowPositions or by UpdateWindowLocation.
        /// </summary>
        private Point lastMonitorLocation = new Point(UnSetDouble, UnSetDouble);
        private Point lastCompactGuiLocation = new Point(UnSetDouble, UnSetDouble);
        private Point lastFullLocation = new Point(UnSetDouble, UnSetDouble);
        private GutterViewModel gutter;
        /// <summary>
        /// Recomputed by UpdateRowSizes. ChangeDisplayMode uses it as the gutter cap for full and
        /// compact modes, while monitors-only uses 5000.
        /// </summary>
        private double maxPossibleGutterHeight = 0.0d;
        private IOperationNotifier _operationNotifier;
        /// <summary>
        /// Last window state written to storage. ChangeDisplayMode restores it when returning to
        /// full mode, and UpdateWindowSize compares against it to avoid repeated writes.
        /// </summary>
        private WindowState lastWindowState = WindowState.Normal;
        private DisplayMode primaryDisplayMode;
        private Visibility compactGuiVisibility = Visibility.Collapsed;
        private Visibility showBrandAreaIcons;
        private double minNavigationWidth = 0.0d;
        private double gutterColumnWidth = 0.0d;
        private int minGutterHeight = 0;
        private int maxGutterHeight = 0;
        private int minDisplayHeight = 0;
        private bool splitterDisplayed = false;
        private bool isDapExpanded = false;
        private bool isGutterExpanded = false;
        /// <summary>
        /// Null means the value has not been read or computed yet. The Is... helpers fill these on
        /// first query, and the Suppress... methods set them to true directly.
        /// </summary>
        private bool? isLegalSupressed = null;
        private bool? isProfileWarningSuppressed = null;
        private bool? isSqliteOnlyProfileStoreFormat = null;
        // persisted settings
        private bool minimizeOnStartup = false;
        /// <summary>
        /// Agreement flags for this instance, so an accepted prompt is not shown again in the same
        /// session.
        /// </summary>
        private bool sessionLegalAgree = false;
        private bool sessionProfileAgree = false;
        #endregion Property Keys

        /// <summary>
        /// Resolves dependencies from the container. displayWindow stays null until Initialize, so
        /// window-dependent members must not be called before it.
        /// </summary>
        public PrimaryDisplayViewModel()
        {
            gutter = BravaRex.Common.IoC.Resolve<GutterViewModel>();
            stateManager = BravaRex.Common.IoC.Resolve<IStateManager>();
            _operationNotifier = BravaRex.Common.IoC.Resolve<IOperationNotifier>();
            profileLibrary = BravaRex.Common.IoC.Resolve<IProfileLibrary>();
            // Load persisted minimize on startup setting
            minimizeOnStartup = LoadMinimizeOnStartupSetting();
        }

        /// <summary>
        /// The setter saves the value and notifies only when the value actually changes.
        /// </summary>
        public bool MinimizeOnStartup
        {
            get
            {
                return minimizeOnStartup;
            }
            set
            {
                if (minimizeOnStartup != value)
                {
                    minimizeOnStartup = value;
                    // Persist the new setting
                    SaveMinimizeOnStartupSetting(value);
                    NotifyPropertyChanged(MinimizeOnStartupKey);
                }
            }
        }

        public double DefaultCompactModeHeight
        {
            get
            {
                return defaultCompactModeHeight;
            }
        }

        public double DefaultCompactModeWidth
        {
            get
            {
                return defaultCompactModeWidth;
            }
        }

        /// <summary>
        /// Asked of the service on every read; nothing is cached here.
        /// </summary>
        public string ServiceVersion
        {
            get
            {
                return serviceInfoLibrary.ServiceInfo.GetOverclockingServiceVersion();
            }
        }

        public string BrandString
        {
            get
            {
                return serviceInfoLibrary.Processor.GetBrandString();
            }
        }

        /// <summary>
        /// Returns 0 when nothing is stored. PersistWindowState writes this value only while the
        /// window reports positive display and panel widths.
        /// </summary>
        public double InitialDapWidthPct
        {
            get
            {
                return stateManager.GetDoubleState(PrimaryWindowDapWidthKey).GetValueOrDefault();
            }
        }

        /// <summary>
        /// Returns false when nothing is stored.
        /// </summary>
        public bool InitialDapVisible
        {
            get
            {
                return stateManager.GetBoolState(DapVisibleKey).GetValueOrDefault();
            }
        }

        /// <summary>
        /// Gets the Min Width property. This value is bound to the view (PrimaryDisplayView) and passed to the application to set the application minwidth (window on screen)
        /// Hard-coded for 2 different view modes. Monitors (landing page) and Advanced/Novice views.
        /// Min Width as calculated for required controls across the application 
        /// </summary>
        /// <value>The min width.</value>
        public double ApplicationMinWidth
        {
            get
            {
                return applicationMinWidth;
            }
            // Set only by ChangeDisplayMode: 1150 in full mode, 720 in monitors-only and 800 in
            // compact.
            private set
            {
                applicationMinWidth = value;
                NotifyPropertyChanged("ApplicationMinWidth");
            }
        }

        /// <summary>
        /// Returns the saved location for the active mode. Only X is checked against the unset
        /// marker; when it matches, (0,0) is returned instead.
        /// </summary>
        public Point WindowLocation
        {
            get
            {
                if (PrimaryDisplayMode == DisplayMode.MonitorsOnly)
                {
                    if (lastMonitorLocation.X.Equals(UnSetDouble))
                    {
                        return new Point(0d, 0d);
                    }
                    return lastMonitorLocation;
                }
                else if (PrimaryDisplayMode == DisplayMode.CompactGui)
                {
                    if (lastCompactGuiLocation.X.Equals(UnSetDouble))
                    {
                        return new Point(0d, 0d);
                    }
                    return lastCompactGuiLocation;
                }
                else
                {
                    if (lastFullLocation.X.Equals(UnSetDouble))
                    {
                        return new Point(0d, 0d);
                    }
                    return lastFullLocation;
                }
            }
        }

        /// <summary>
        /// Returns the last width recorded for the active mode. Full mode is the fallback for any
        /// mode other than monitors-only and compact, and WindowHeight follows the same rule.
        /// </summary>
        public double WindowWidth
        {
            get
            {
                if (PrimaryDisplayMode == DisplayMode.MonitorsOnly)
                {
                    return lastMonitorWidth;
                }
                else if (PrimaryDisplayMode == DisplayMode.CompactGui)
                {
                    return lastCompactGuiWidth;
                }
                else
                {
                    return lastFullWidth;
                }
            }
        }

        public double WindowHeight
        {
            get
            {
                if (PrimaryDisplayMode == DisplayMode.MonitorsOnly)
                {
                   return lastMonitorHeight;
                }
                else if (PrimaryDisplayMode == DisplayMode.CompactGui)
                {
                   return lastCompactGuiHeight;
                }
                else
                {
                    return lastFullHeight;
                }
            }
        }

        public DisplayMode PrimaryDisplayMode
        {
            get
            {
                return primaryDisplayMode;
            }
            // ChangeDisplayMode assigns the backing field directly, so a mode switch does not
            // raise this notification; listeners learn of the switch through OnViewModeChanged.
            private set
            {
                primaryDisplayMode = value;
                NotifyPropertyChanged("PrimaryDisplayMode");
            }
        }

        /// <summary>
        /// ChangeDisplayMode enables this only in full mode. Its value is also passed to
        /// OnDisplayDimensionsChanged.
        /// </summary>
        public bool IsSplitterEnabled
        {
            get
            {
                return splitterDisplayed;
            }
            set
            {
                splitterDisplayed = value;
                NotifyPropertyChanged("IsSplitterEnabled");
            }
        }

        /// <summary>
        /// Set from storage in Initialize. In full mode UpdateDapWidth sets it to true for any
        /// non-zero width.
        /// </summary>
        public bool IsDapExpanded
        {
            get
            {
                return isDapExpanded;
            }
            set
            {
                isDapExpanded = value;
                NotifyPropertyChanged("IsDapExpanded");
            }
        }

        /// <summary>
        /// Decides whether ChangeDisplayMode opens the full-mode gutter row at its last height (at
        /// least 100) or at zero.
        /// </summary>
        public bool IsGutterExpanded
        {
            get
            {
                return isGutterExpanded;
            }
            set
            {
                isGutterExpanded = value;
                NotifyPropertyChanged("IsGutterExpanded");
            }
        }

        /// <summary>
        /// Visible only in monitors-only mode.
        /// </summary>
        public Visibility ShowBrandAreaIcons
        {
            get
            {
                return showBrandAreaIcons;
            }
            set
            {
                showBrandAreaIcons = value;
                NotifyPropertyChanged("ShowBrandAreaIcons");
            }
        }

        /// <summary>
        /// An int, so ChangeDisplayMode and UpdateRowSizes drop the fractional part of the computed
        /// cap.
        /// </summary>
        public int MaxGutterHeight
        {
            get
            {
                return maxGutterHeight;
            }
            set
            {
                maxGutterHeight = value;
                NotifyPropertyChanged("MaxGutterHeight");
            }
        }

        /// <summary>
        /// 350 in full mode and 0 in the other modes.
        /// </summary>
        public int MinDisplayHeight
        {
            get
            {
                return minDisplayHeight;
            }
            private set
            {
                minDisplayHeight = value;
                NotifyPropertyChanged("MinDisplayHeight");
            }
        }

        /// <summary>
        /// 210 in full mode and 0 otherwise.
        /// </summary>
        public double MinNavigationWidth
        {
            get
            {
                return minNavigationWidth;
            }
            set
            {
                minNavigationWidth = value;
                NotifyPropertyChanged("MinNavigationWidth");
            }
        }

        /// <summary>
        /// Window width minus navigation width. In compact mode UpdateWindowSize keeps it equal to
        /// the window width on each resize.
        /// </summary>
        public double GutterColumnWidth
        {
            get
            {
                return gutterColumnWidth;
            }
            set
            {
                gutterColumnWidth = value;
                NotifyPropertyChanged("GutterColumnWidth");
            }
        }

        /// <summary>
        /// ChangeDisplayMode always sets this to 0. The per-mode gutter minimum is used only to
        /// floor the full-mode gutter row height.
        /// </summary>
        public int MinGutterHeight
        {
            get
            {
                return minGutterHeight;
            }
            set
            {
                minGutterHeight = value;
                NotifyPropertyChanged("MinGutterHeight");
            }
        }

        public double MaxDapWidth
        {
            get
            {
                return maxDapWidth;
            }
        }

        public double MinDapWidth
        {
            get 
            { 
                return minDapWidth; 
            }
        }

        /// <summary>
        /// A star row in full mode and zero height in the other modes.
        /// </summary>
        public GridLength DisplayRowHeight
        {
            get { return displayRowHeight; }
            set
            {
                displayRowHeight = value;
                NotifyPropertyChanged("DisplayRowHeight");
            }
        }

        /// <summary>
        /// A star row only in compact mode.
        /// </summary>
        public GridLength CompactGuiRowHeight
        {
            get { return compactGuiRowHeight; }
            set
            {
                compactGuiRowHeight = value;
                NotifyPropertyChanged("CompactGuiRowHeight");
            }
        }

        /// <summary>
        /// Starts as Collapsed. ChangeDisplayMode uses Hidden outside compact mode.
        /// </summary>
        public Visibility CompactGuiVisibility
        {
            get { return compactGuiVisibility; }
            set
            {
                compactGuiVisibility = value;
                NotifyPropertyChanged("CompactGuiVisibility");
            }
        }

        /// <summary>
        /// An auto-property; ChangeView raises its notification by hand. It keeps its value through
        /// compact and monitors-only modes, so returning to full mode shows the same view again.
        /// </summary>
        public CurrentView TuningView { get; set; }

        /// <summary>
        /// Compact and monitors-only report their mode names, while full mode reports the tuning
        /// view. The resulting string therefore comes from two different enums.
        /// </summary>
        public string ActiveView
        {
            get
            {
                if (primaryDisplayMode == DisplayMode.CompactGui)
                {
                    return CurrentView.CompactView.ToString();
                }
                else if (primaryDisplayMode == DisplayMode.MonitorsOnly)
                {
                    return DisplayMode.MonitorsOnly.ToString();
                }
                else
                {
                    return TuningView.ToString();
                }
            }
        }
        
        /// <summary>
        /// A missing stored value gives false.
        /// </summary>
        private bool LoadMinimizeOnStartupSetting()
        {
            return stateManager.GetBoolState(MinimizeOnStartupKey).GetValueOrDefault();
        }

        private void SaveMinimizeOnStartupSetting(bool minimize)
        {
            // Stored as the text of the bool.
            stateManager.UpdateState(MinimizeOnStartupKey, minimize.ToString());
        }

        #region Events

        /// <summary>
        /// OnDisplayDimensionsChanged and OnViewModeChanged fire from ChangeDisplayMode;
        /// OnViewChanged fires from ChangeView.
        /// </summary>
        public event DisplayDimensionsChanged OnDisplayDimensionsChanged;
        public event ViewChangedHandler OnViewChanged;
        public event DisplayModeChangedHandler OnViewModeChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Methods
        /// <summary>
        /// Exposes the flag that is set for the whole of ChangeDisplayMode.
        /// </summary>
        public bool IsDisplayModeChanging()
        {
            return isDisplayModeChanging;
        }

        /// <summary>
        /// Records the height only in full mode, so resizes in other layouts do not overwrite the
        /// full-mode value. A height of exactly 0 marks the gutter as collapsed.
        /// </summary>
        public void UpdateGutterHeight(double height)
        {
            if (primaryDisplayMode == DisplayMode.All)
            {
                lastGutterHeight = height;
                IsGutterExpanded = !height.Equals(0.0d);
            }
        }

        /// <summary>
        /// Same rule as UpdateGutterHeight: only full mode records the width, and exactly 0 means
        /// collapsed.
        /// </summary>
        public void UpdateDapWidth(double width)
        {
            if (primaryDisplayMode == DisplayMode.All)
            {
                lastDapWidth = width;
                IsDapExpanded = !width.Equals(0.0d);
            }
        }

        // This method is not thread safe.
        public void UpdateWindowSize(double actualHeight, double actualWidth) 
        {
            // Requires Initialize, because displayWindow is null until then. Sizes are recorded
            // only while the window is Normal, so maximized or minimized sizes never become a
            // mode's restore size. Only the window state is written to storage here.
            if (!displayWindow.Initializing && !isDisplayModeChanging)
            { 
                WindowState windowState = displayWindow.GetWindowState();
                if (windowState == WindowState.Normal)
                {
                    if (PrimaryDisplayMode == DisplayMode.MonitorsOnly)
                    {
                        lastMonitorHeight = actualHeight;
                        lastMonitorWidth = actualWidth;
                    }
                    else if (PrimaryDisplayMode == DisplayMode.CompactGui)
                    {
                        lastCompactGuiHeight = actualHeight;
                        lastCompactGuiWidth = actualWidth;
                        // Compact mode has no navigation column, so the gutter column spans the
                        // whole width.
                        GutterColumnWidth = actualWidth;
                    }
                    else
                    {
                        lastFullHeight = actualHeight;
                        lastFullWidth = actualWidth;
                    }
                }

                // Only store the window state if it has changed and the app is not in compact mode
                if (lastWindowState != windowState && PrimaryDisplayMode != DisplayMode.CompactGui)
                {
                    // This can write Normal, Maximized or Minimized. The state stored here is the
                    // one full mode restores through lastWindowState.
                    stateManager.UpdateState(PrimaryWindowStateKey, windowState.ToString());
                    lastWindowState = windowState;
                }
            }
        }

        // This method is not thread safe.
        public void UpdateWindowLocation(Point location)
        {
            // Requires Initialize. Unlike sizes, locations are saved immediately on each move made
            // while the window is Normal.
            if (!displayWindow.Initializing && !isDisplayModeChanging)
            {
                if (displayWindow.GetWindowState() == WindowState.Normal)
                {
                    if (PrimaryDisplayMode == DisplayMode.MonitorsOnly)
                    {
                        lastMonitorLocation = location;
                        stateManager.UpdateState(PrimaryWindowLastMonitorLocationXKey, location.X);
                        stateManager.UpdateState(PrimaryWindowLastMonitorLocationYKey, location.Y);
                    }
                    else if (PrimaryDisplayMode == DisplayMode.CompactGui)
                    {
                        lastCompactGuiLocation = location;
                        stateManager.UpdateState(PrimaryWindowLastCompactGuiLocationXKey, location.X);
                        stateManager.UpdateState(PrimaryWindowLastCompactGuiLocationYKey, location.Y);
                    }
                    else
                    {
                        lastFullLocation = location;
                        stateManager.UpdateState(PrimaryWindowLastFullLocationXKey, location.X);
                        stateManager.UpdateState(PrimaryWindowLastFullLocationYKey, location.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Store the dimensions of the window right before we exit. This method is not thread safe.
        /// </summary>
        public void PersistWindowState()
        {
            // Do not update window state if we are switching the display mode currently
            // Compact GUI or Monitors only mode should not store window state because we want primary mode to open
            // as normal (or maximized) as the last full mode used.
            if (!isDisplayModeChanging && displayWindow != null && PrimaryDisplayMode == DisplayMode.All)
            {
                // Minimized is never saved here, so the next start opens Normal or Maximized.
                WindowState currentState = displayWindow.GetWindowState();
                if (currentState != WindowState.Minimized)
                {
                    stateManager.UpdateState(PrimaryWindowStateKey, currentState.ToString());
                    lastWindowState = currentState;
                }
            }

            // Saved only while the window reports positive display and panel widths, so a closed
            // panel leaves the stored width unchanged.
            if(displayWindow != null && displayWindow.DisplayWidth > 0 && displayWindow.DapWidth > 0)
            {
                stateManager.UpdateState(PrimaryWindowDapWidthKey, lastDapWidth);
            }

            // All three per-mode sizes are written whatever the current mode is. The fingerprint
            // is stored alongside them so the next Initialize can tell whether they still fit the
            // screen layout.
            stateManager.UpdateState(PrimaryWindowGutterHeightKey, lastGutterHeight);
            stateManager.UpdateState(DisplayModeKey, primaryDisplayMode.ToString());
            stateManager.UpdateState(PrimaryWindowLastMonitorWidthKey, lastMonitorWidth);
            stateManager.UpdateState(PrimaryWindowLastMonitorHeightKey, lastMonitorHeight);
            stateManager.UpdateState(PrimaryWindowLastCompactGuiWidthKey, lastCompactGuiWidth);
            stateManager.UpdateState(PrimaryWindowLastCompactGuiHeightKey, lastCompactGuiHeight);
            stateManager.UpdateState(PrimaryWindowLastFullWidthKey, lastFullWidth);
            stateManager.UpdateState(PrimaryWindowLastFullHeightKey, lastFullHeight);
            stateManager.UpdateState(MonitorFingerprintKey, GetMonitorFingerprint());
        }

        /// <summary>
        /// Only gridHeight and headerHeight are used. For example, grid 900 and header 80 give 900
        /// - 80 - 400 = 420. The cap is applied at once only in full mode; other modes pick it up
        /// on the next ChangeDisplayMode.
        /// </summary>
        public void UpdateRowSizes(double gridHeight, double headerHeight, double displayHeight, double gutterHeight)
        {
            maxPossibleGutterHeight = gridHeight - headerHeight - displayAreaHeight;
            if (primaryDisplayMode == DisplayMode.All)
            {
                MaxGutterHeight = (int)maxPossibleGutterHeight;
            }
        }

        /// <summary>
        /// Requires Initialize. The order matters. The live gutter height is captured before the
        /// mode changes. The flag is raised before any window property is touched. Width is set
        /// before the grid metrics, the row-resize event fires before the height is applied, and
        /// the flag is cleared last.
        /// </summary>
        public void ChangeDisplayMode(DisplayMode mode)
        {
            // Setup new area sizes.
            GridLength newDisplayRowHeight = new GridLength(0);
            GridLength newGutterRowHeight = new GridLength(0);
            GridLength newCompactGuiRowHeight = new GridLength(0);

            int newDisplayAreaHeight = 0;
            int newGutterMinHeight = 0;
            int newLeftWidth = 0;
            Visibility  newCompactGuiVisibility = Visibility.Hidden;

            double newWindowWidth = 0;
            double newWindowHeight = 0;
            double newMaxGutterHeight = maxPossibleGutterHeight;

            WindowState newWindowState = WindowState.Normal; 
            
            // Captures the live gutter height while still in full mode. A collapsed gutter (0) is
            // ignored, so the earlier non-zero height is kept for re-expanding.
            if (primaryDisplayMode == DisplayMode.All &&
                !displayWindow.ActualGutterHeight.Equals(0.0d))
            {
                // store the currently available gutter height 
                lastGutterHeight = displayWindow.ActualGutterHeight;
            }

            isDisplayModeChanging = true;
            // The field is set directly, so no PrimaryDisplayMode notification fires. The gutter
            // view model is given the new mode too.
            primaryDisplayMode = mode;
            gutter.DisplayMode = mode;

            switch (mode)
            {
                case DisplayMode.All:
                    // Full mode restores the last stored window state, such as Maximized, while
                    // the other modes always open Normal.
                    newWindowState = lastWindowState;

                    newGutterMinHeight = 100;
                    newDisplayAreaHeight = 350;
                    newLeftWidth = 210;
                    IsSplitterEnabled = true;

                    // An expanded gutter gets at least 100. A stored height of 60 becomes 100, and
                    // 220 stays 220.
                    newGutterRowHeight = (IsGutterExpanded ? new GridLength(Math.Max(lastGutterHeight, newGutterMinHeight)) : new GridLength(0.0d));
                    newDisplayRowHeight = new GridLength(1.0, GridUnitType.Star);

                    newWindowWidth = lastFullWidth;
                    newWindowHeight = lastFullHeight;
                    ApplicationMinWidth = fullModeMinWidth;
                    ShowBrandAreaIcons = Visibility.Collapsed;
                    break;
                case DisplayMode.MonitorsOnly:
                    // Saves the gutter as visible, and Initialize reads this into IsGutterExpanded
                    // on the next start.
                    stateManager.UpdateState(GutterVisibleKey, true.ToString());
                    newDisplayAreaHeight = 0;
                    newGutterMinHeight = 50;
                    newLeftWidth = 0;
                    IsSplitterEnabled = false;

                    newGutterRowHeight = new GridLength(1.0, GridUnitType.Star);
                    newDisplayRowHeight = new GridLength(0.0);
                    // Lifts the cap so the gutter can fill the window in this mode.
                    newMaxGutterHeight = 5000;
                    newWindowWidth = lastMonitorWidth;
                    newWindowHeight = lastMonitorHeight;
                    ApplicationMinWidth = monitorModeMinWidth;
                    ShowBrandAreaIcons = Visibility.Visible;

                    break;
                case DisplayMode.CompactGui:
                    // This branch sets no gutter row, so the gutter row height passed to the event
                    // stays 0.
                    stateManager.UpdateState(CompactGuiVisibleKey, true.ToString());

                    newDisplayAreaHeight = 0;
                    newLeftWidth = 0;
                    newDisplayRowHeight = new GridLength(0.0);
                    newCompactGuiRowHeight = new GridLength(1.0, GridUnitType.Star);
                    IsSplitterEnabled = false;
                    newCompactGuiVisibility = Visibility.Visible;

                    newWindowWidth = lastCompactGuiWidth;
                    newWindowHeight = lastCompactGuiHeight;
                    ApplicationMinWidth = defaultCompactModeWidth;// Once we go into Compact mode, set new window min width to that of compact mode 
                    ShowBrandAreaIcons = Visibility.Collapsed;
                    break;
            }

            // Set window width before setting left column width which references window width for calculations
            displayWindow.WindowWidth = newWindowWidth;

            // Adjust area sizes for grid
            MaxGutterHeight = (int)newMaxGutterHeight;
            // With a 1920 window in full mode the gutter column becomes 1920 - 210 = 1710. In the
            // other modes it takes the whole window width.
            MinDisplayHeight = newDisplayAreaHeight;
            GutterColumnWidth = newWindowWidth - newLeftWidth;
            MinNavigationWidth = newLeftWidth;
            MinGutterHeight = 0;
            DisplayRowHeight = newDisplayRowHeight;
            CompactGuiRowHeight = newCompactGuiRowHeight;
            CompactGuiVisibility = newCompactGuiVisibility;

            displayWindow.UpdateWindowState(newWindowState);

            // In code behind resize the grid, set split rows and hide/show the Splitter
            OnDisplayDimensionsChanged?.Invoke(newGutterRowHeight, newDisplayRowHeight, IsSplitterEnabled);
            // The row-resize event is raised before the mode event, so handlers of the mode event
            // see the new rows already requested.
            OnViewModeChanged?.Invoke(mode);

            // Set window height
            displayWindow.WindowHeight = newWindowHeight;

            // Update window location
            if (!(WindowLocation.X.Equals(UnSetDouble) || WindowLocation.Y.Equals(UnSetDouble)))
            {
                // A saved location is applied when neither coordinate is 0. A location with a zero
                // coordinate, which is what unset and off-screen positions are turned into on
                // load, is applied only in full mode; the other modes leave the window where it
                // is.
                if (!(WindowLocation.X.Equals(0) || WindowLocation.Y.Equals(0)))
                    displayWindow.WindowLocation = WindowLocation;
                else if (mode == DisplayMode.All)
                    displayWindow.WindowLocation = WindowLocation;
            }

            // Reached only when nothing above throws. If something does throw, the flag stays true
            // and later size and location callbacks are ignored.
            isDisplayModeChanging = false;
        }

        /// <summary>
        /// Runs once with the window before other window-dependent members. In order, it loads the
        /// expansion flags, restores or defaults the geometry, loads the gutter height, sets the
        /// initial window state, switches to the stored mode, navigates to the stored view without
        /// prompts and records telemetry.
        /// </summary>
        public void Initialize(IDisplayWindow window)
        {
            displayWindow = window;
            if (stateManager == null)
            {
                stateManager = BravaRex.Common.IoC.Resolve<IStateManager>();
            }
            IsDapExpanded = stateManager.GetBoolState(DapVisibleKey) ?? false;
            // When nothing is stored, the panel starts collapsed and the gutter starts expanded.
            IsGutterExpanded = stateManager.GetBoolState(GutterVisibleKey) ?? true;

            // Load last saved X Y W H from DB
            string fingerpringOnSystem = GetMonitorFingerprint();

            // Any change in the attached screens' names, positions or resolutions gives a
            // different string, so saved geometry is used only for an identical layout. A first
            // run, with no stored fingerprint, also takes the default path.
            if (fingerpringOnSystem == stateManager.GetState(MonitorFingerprintKey))
            {
                LoadSavedWindowPositions();
            }
            else
            {
                // Defaults are the full size fitted to the screen, 1080x300 for monitors-only and
                // 800x600 for compact. Locations stay at the unset marker.
                GetOptimumFullWindowSize(window);

                lastMonitorHeight = defaultMonitorModeHeight;
                lastMonitorWidth = defaultMonitorModeWidth;
                lastCompactGuiHeight = defaultCompactModeHeight;
                lastCompactGuiWidth = defaultCompactModeWidth;

                // Maximized is written as the default only when the stored state reads empty. A
                // state already stored is kept even on a new screen layout.
                if (stateManager.GetState(PrimaryWindowStateKey) == string.Empty)
                {
                    stateManager.UpdateState(PrimaryWindowStateKey, System.Windows.WindowState.Maximized.ToString());
                    lastWindowState = System.Windows.WindowState.Maximized;
                }
            }
            LoadGutterHeight();

            string mode = stateManager.GetState(DisplayModeKey);
            // Only full mode honours a stored Maximized state. Every other mode, including an
            // unknown or missing mode string, starts Normal.
            if (!string.IsNullOrEmpty(mode) &&
                mode == DisplayMode.All.ToString())
            {
                switch (stateManager.GetState(PrimaryWindowStateKey))
                {
                    case "Maximized":
                        window.SetInitialWindowState(WindowState.Maximized);
                        break;
                    default:
                        window.SetInitialWindowState(WindowState.Normal);
                        break;
                }
            }
            else
            {
                window.SetInitialWindowState(WindowState.Normal);
            }

            // Anything other than the exact monitors-only or full name opens compact mode, and
            // that includes nothing stored.
            if (mode == DisplayMode.MonitorsOnly.ToString())
            {
                ChangeDisplayMode(DisplayMode.MonitorsOnly);
            }
            else if (mode == DisplayMode.All.ToString())
            {
                ChangeDisplayMode(DisplayMode.All);
            }
            else
            {
                ChangeDisplayMode(DisplayMode.CompactGui);
            }

            // Navigate to correct view
            string currentView = GetCurrentView();

            // Turns the stored name back into the enum. Unknown or missing names, and views not
            // listed such as CompactView or PowerEvents, fall back to SystemInfo.
            var current = CurrentView.SystemInfo;
            switch (currentView)
            {
                case "SystemInfo":
                    current = CurrentView.SystemInfo;
                    break;
                case "MidnightCanyon":
                    current = CurrentView.MidnightCanyon;
                    break;
                case "ManualTuning":
                    current = CurrentView.ManualTuning;
                    break;
                case "StressTesting":
                    current = CurrentView.StressTesting;
                    break;
                case "Profiles":
                    current = CurrentView.Profiles;
                    break;
                case "Benchmarking":
                    current = CurrentView.Benchmarking;
                    break;
                case "SpeedOptimizer":
                    current = CurrentView.SpeedOptimizer;
                    break;
                case "VFCurve":
                    current = CurrentView.VFCurve;
                    break;
                case "AIOC":
                    current = CurrentView.AIOC;
                    break;
            }

            // Passing true skips the prompts, and views whose start-up conditions are not met open
            // as SystemInfo instead.
            ChangeView(current, true);

            CollectTelemetry();
        }

        /// <summary>
        /// Rounds the working area of the screen holding point (800,600) down to a multiple of 120
        /// and caps it at the defaults. A 1366x728 area gives 11*120 = 1320 by 6*120 = 720, so the
        /// window becomes 1320x720; a 2560x1400 area stays at 1920x1080. The fitted size also
        /// replaces the default fields.
        /// </summary>
        private void GetOptimumFullWindowSize(IDisplayWindow window)
        {
            // Query current screen resolution.
            System.Drawing.Rectangle screen = System.Windows.Forms.Screen.GetWorkingArea(new System.Drawing.Point(800,600));

            // Normalize the width to a valid increment.
            int appWidth = (int)defaultApplicationWidth;
            int appHeight = (int)defaultApplicationHeight;

            int normalizeIncrement = 120;

            int xIncrement = screen.Width / normalizeIncrement;
            int yIncrement = screen.Height / normalizeIncrement;

            defaultApplicationWidth = Math.Min(appWidth, (double)(xIncrement * normalizeIncrement));
            defaultApplicationHeight = Math.Min(appHeight, (double)(yIncrement * normalizeIncrement));

            // Window width and height here are taken to be the default full window width and height as the 
            // design ensures that all the controls, atleast the necessary ones fit within these Dims
            lastFullWidth = defaultApplicationWidth;
            lastFullHeight = defaultApplicationHeight;
        }

        /// <summary>
        /// Entry point for user navigation. SpeedOptimizer chosen in compact mode is treated as
        /// initial navigation, so it skips the prompts and may fall back to SystemInfo; every other
        /// request prompts as needed.
        /// </summary>
        public void ChangeView(CurrentView view)
        {
            if (view == CurrentView.SpeedOptimizer && primaryDisplayMode == DisplayMode.CompactGui)
            {
                ChangeView(view, true);
            }
            else
            {
                ChangeView(view, false);
            }
        }
        #endregion Public Methods

        #region Private Methods
        // Get a list of fingerprints for all attached monitors
        private static string GetMonitorFingerprint()
        {
            // Joins each screen's device name, left, top, width and height with invariant
            // formatting, so the text does not vary with culture. Screens are joined with no
            // separator, in AllScreens order; for example, one screen gives name-0-0-1920-1080.
            StringBuilder sb = new StringBuilder();

            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}-{1}-{2}-{3}-{4}", s.DeviceName, s.Bounds.Left, s.Bounds.Top, s.Bounds.Width, s.Bounds.Height);

            return sb.ToString();
        }

        /// <summary>
        /// Load the window size/location from this and the last run
        /// </summary>
        private void LoadSavedWindowPositions()
        {
            // FULL
            lastFullHeight = stateManager.GetDoubleState(PrimaryWindowLastFullHeightKey) ?? maxDapWidth;
            lastFullWidth = stateManager.GetDoubleState(PrimaryWindowLastFullWidthKey) ?? 1000d;

            // A zero or unset full size falls back to the default application size. On this path
            // that size is still 1920x1080, because GetOptimumFullWindowSize runs only when the
            // fingerprint differs.
            if (lastFullHeight.Equals(UnSetDouble) || lastFullHeight.Equals(0.0d))
            {
                lastFullHeight = defaultApplicationHeight;
            }
            if (lastFullWidth.Equals(UnSetDouble) || lastFullWidth.Equals(0.0d))
            {
                lastFullWidth = defaultApplicationWidth;
            }

            // A missing coordinate takes the unset marker, which is negative. The check below then
            // resets the whole location to (0,0) whenever either coordinate is at or below 0, so a
            // window at X = -8 also moves.
            lastFullLocation.X = stateManager.GetDoubleState(PrimaryWindowLastFullLocationXKey) ?? UnSetDouble;
            lastFullLocation.Y = stateManager.GetDoubleState(PrimaryWindowLastFullLocationYKey) ?? UnSetDouble;

            // if the window location is out of the current monitor space, move window to primary monitor
            if( lastFullLocation.X <= 0 || lastFullLocation.Y <= 0 )
            {
                lastFullLocation = new Point(0d, 0d);
            }
            // Load Monitors only
            lastMonitorHeight = stateManager.GetDoubleState(PrimaryWindowLastMonitorHeightKey) ?? defaultMonitorModeHeight;
            lastMonitorWidth = stateManager.GetDoubleState(PrimaryWindowLastMonitorWidthKey) ?? defaultMonitorModeWidth;
            // Negative sizes, including the unset marker, fall back to the defaults. Unlike full
            // mode, a size of 0 is kept.
            if (lastMonitorHeight < 0)
            {
                lastMonitorHeight = defaultMonitorModeHeight;
            }
            if (lastMonitorWidth < 0)
            {
                lastMonitorWidth = defaultMonitorModeWidth;
            }
            lastMonitorLocation.X = stateManager.GetDoubleState(PrimaryWindowLastMonitorLocationXKey) ?? UnSetDouble;
            lastMonitorLocation.Y = stateManager.GetDoubleState(PrimaryWindowLastMonitorLocationYKey) ?? UnSetDouble;

            // Act same as full screen for the location
            if( lastMonitorLocation.X <= 0 || lastMonitorLocation.Y <= 0 )
            {
                lastMonitorLocation = new Point(0d, 0d);
            }

            // Load CompactGui
            lastCompactGuiHeight = stateManager.GetDoubleState(PrimaryWindowLastCompactGuiHeightKey) ?? 500d;
            // Compact values are used as stored, with no range check. A missing height becomes
            // 500, and a missing X stays at the marker, which WindowLocation reports as (0,0).
            lastCompactGuiWidth = stateManager.GetDoubleState(PrimaryWindowLastCompactGuiWidthKey) ?? defaultCompactModeWidth;
            lastCompactGuiLocation.X = stateManager.GetDoubleState(PrimaryWindowLastCompactGuiLocationXKey) ?? UnSetDouble;
            lastCompactGuiLocation.Y = stateManager.GetDoubleState(PrimaryWindowLastCompactGuiLocationYKey) ?? UnSetDouble;
        }

        /// <summary>
        /// Pending manual tuning changes must be discarded before switching. Cancel, or a dialog
        /// closed with no answer, stops the switch. Discarding runs between StartOperation and
        /// FinishOperation, with the finish in finally so it runs even if the discard throws.
        /// </summary>
        private void LaunchCompactGui()
        {
            IManualTuningManager manualTuningManager = BravaRex.Common.IoC.Resolve<IManualTuningManager>();
            if (manualTuningManager != null && manualTuningManager.GetProposedChangesCount() > 0)
            {
                IInputManager inputManager = BravaRex.Common.IoC.Resolve<IInputManager>();
                IMessageBox messageBox = BravaRex.Common.IoC.Resolve<IMessageBox>();
                var result = inputManager.MessageBoxYesNo(messageBox, "Proposed Changes", 
                    "You have proposed tuning changes. Click Discard Changes to continue to Compact View or Cancel.", "Discard Changes", "Cancel");
                if (result != null && result.GetValueOrDefault())
                {
                    _operationNotifier.StartOperation(BravaRex.Common.TuningOperation.DiscardManualChanges);
                    try
                    {
                        manualTuningManager.DiscardChanges();
                    }
                    finally
                    {
                        _operationNotifier.FinishOperation();
                    }
                }
                else
                {
                    return; 
                }
            }
            // go to the compactGUI without changing the TuningView
            ChangeDisplayMode(DisplayMode.CompactGui);
        }

        /// <summary>
        /// Changes view except Monitor View.
        /// </summary>
        /// <param name="view">The view to change to.</param>
        /// <param name="initialNavigation">Indicator if this is the initial app load.  If so, don't track telemetry.</param>
        private void ChangeView(CurrentView view, bool initialNavigation)
        {
            // Compact view returns early through LaunchCompactGui, so TuningView and the stored
            // current view are not updated for it.
            switch (view)
            {
                case CurrentView.CompactView:
                    LaunchCompactGui();
                    return;
                case CurrentView.ManualTuning:
                case CurrentView.MidnightCanyon:
                case CurrentView.Profiles:
                case CurrentView.PowerEvents:
                case CurrentView.AIOC:
                    // At start-up no dialogs appear. The view falls back to SystemInfo unless the
                    // legal prompt is suppressed and, when only the SQLite profile store exists,
                    // the profile warning is suppressed too.
                    if (initialNavigation)
                    {
                        bool isLegalSupressed = IsLegalSuppressed();
                        bool isProfileWarningSuppressed = IsSqliteOnlyProfileStoreFormat() && !IsProfileWarningSuppressed();
                        if (!isLegalSupressed || isProfileWarningSuppressed)
                        {
                            view = CurrentView.SystemInfo;
                        }
                    }
                    else
                    {
                        // Both prompts must be accepted, legal first. Because of short-circuiting,
                        // declining the legal prompt skips the profile prompt, and declining
                        // either leaves the current view unchanged.
                        if (!PromptLegalDisclaimer() || !ShowProfileWarningDisclaimer())
                        {
                            return;
                        }
                    }
                    break;
                case CurrentView.SpeedOptimizer:
                    if (initialNavigation)
                    {
                        // At start-up this falls back only when the processor supports the feature
                        // and IsIsoApproved is false. Legal and profile suppression are not
                        // checked for this view.
                        if (serviceInfoLibrary.Processor.IsIntelSpeedOptimizerSupported() &&
                            !BravaRex.Common.IoC.Resolve<INoviceTuningManager>().IsIsoApproved
                            )
                        {
                            view = CurrentView.SystemInfo;
                        }
                    }
                    else
                    {
                        if (!PromptLegalDisclaimer() || !ShowProfileWarningDisclaimer())
                        {
                            return;
                        }
                    }
                    break;
                case CurrentView.VFCurve:
                    if (initialNavigation)
                    {
                        // Falls back unless the platform detector resolves and supports per-point
                        // voltage offsets, both the legal and profile prompts are suppressed
                        // (whatever the profile store format), and under-volt protection is off.
                        bool bothSupressed = IsLegalSuppressed() && IsProfileWarningSuppressed();
                        XtuCoreClient.IUiPlatformDetect detect = BravaRex.Common.IoC.Resolve<XtuCoreClient.IUiPlatformDetect>();
                        if (detect == null || !detect.IsPerPointVoltageOffsetSupported 
                            || !bothSupressed || Intel.Overclocking.SDK.ServiceInfo.ServiceInfoLibrary.Instance.Processor.IsUnderVoltProtectionEnabled())
                        {
                            view = CurrentView.SystemInfo;
                        }
                    }
                    else
                    {
                        if (!PromptLegalDisclaimer() || !ShowProfileWarningDisclaimer())
                        {
                            return;
                        }
                    }
                    break;
                case CurrentView.SystemInfo:
                    break;
                default:
                    // Views not listed, such as Benchmarking or StressTesting, are logged here but
                    // are still navigated to.
                    Logging.LogWarning($"Unhandled view in ChangeView: {view}");
                    break;
            }

            // The name is stored so Initialize can restore this view on the next start, and then
            // OnViewChanged is raised.
            TuningView = view;
            NotifyPropertyChanged("TuningView");
            UpdateCurrentView(view.ToString());
            OnViewChanged?.Invoke(view);
        }

        public bool ShowLegalDisclaimer()
        {
            bool userAgreed = false;
            // Dispatcher.Invoke runs the prompt on the UI thread and waits for it, so callers on
            // other threads get the user's answer through the captured variable.
            Application.Current.Dispatcher.Invoke(new Action(() => { userAgreed = PromptLegalDisclaimer(); }));
            return userAgreed;
        }

        public bool ShowProfileWarningDisclaimer()
        {
            // Returns true without a dialog when the store is not SQLite-only, the user already
            // agreed this session, or the warning is suppressed. Otherwise the dialog's Continue
            // value becomes both the result and the session flag.
            bool userAgreed = true;
            bool isProfileWarningSuppressed = IsProfileWarningSuppressed();
            // Only show the warning for SQLite only Profiles and user has not already agreed to it
            // if the user has previously agreed to the profile DB warning, we will set suppressed bool
            if (IsSqliteOnlyProfileStoreFormat() &&
                !sessionProfileAgree && !isProfileWarningSuppressed)
            {
                Views.Modals.ProfileWarningWindow profileWarningWindow = new Views.Modals.ProfileWarningWindow();
                profileWarningWindow.Owner = Application.Current.MainWindow;
                profileWarningWindow.ShowDialog();
                // Suppression is saved whenever the box is ticked, whether or not the user
                // continues.
                if (profileWarningWindow.SupressFuturePrompts == true)
                {
                    SuppressProfileWarning();
                    Logging.LogImportant("User chose to not show the profile warning again.");
                }

                userAgreed = profileWarningWindow.Continue;
                sessionProfileAgree = profileWarningWindow.Continue;
                if (sessionProfileAgree)
                {
                    Logging.LogImportant("User agreed to the legal disclaimer.");
                }
            }
            // If the user has previously agreed to the profile DB warning, we will return true (this.suppress bool was updated when we checked state)
            if (isProfileWarningSuppressed)
            {
                sessionProfileAgree = true;
            }

            return userAgreed;
        }

        private bool PromptLegalDisclaimer()
        {
            // Checks in order: session agreement, then stored suppression, then the dialog. If the
            // dialog is already open, false is returned without showing a second one.
            bool showLegal = false;

            // We only want to bug user only once per Main Window in session
            if (sessionLegalAgree)
            {
                showLegal = true;
            }
            // if the user has previously agreed to the legal disclaimer, we will set the Session Agree bool and return ture
            else if (IsLegalSuppressed())
            {
                sessionLegalAgree = true;
                showLegal = true;
            }
            // If the window is not visible, show it and get user's decision
            // lastly if the user has not agreed, this.suppress bool will remain unset
            else if (legalDisclaimerVisible == false)
            {
                // Set the global IProcessorInfo so we can query if the processor is EXTREME
                legalDisclaimerVisible = true;
                BravaRex.Common.IoC.RegisterInstance(typeof(IProcessorInfo), serviceInfoLibrary.Processor);
                bool isDynamicTuning = IsDynamicTuningInstalled();
                // The dialog adds a notice when the processor is not turbo-overclockable or any
                // listed service is running.
                bool dynamicNotificationNeeded = !serviceInfoLibrary.Processor.TurboOverclockable() || isDynamicTuning;

                Views.Modals.LegalWindow legal = new Views.Modals.LegalWindow(dynamicNotificationNeeded);
                legal.Owner = Application.Current.MainWindow;
                legal.ShowDialog();
                // Cleared once the modal closes, so a later prompt can open again.
                legalDisclaimerVisible = false;

                string msg = string.Empty;

                // Suppression is saved whenever the box is ticked, whatever the user chooses next.
                // Later calls then pass through IsLegalSuppressed without a dialog.
                if (legal.SupressFuturePrompts == true)
                {
                    SuppressLegal();
                    msg = "User chose to not show the legal disclaimer again.";

                    Logging.LogImportant(msg);
                    // Each decision is also written to the Windows application event log, besides
                    // the program log.
                    EventLog.WriteEntry("XTU", msg, EventLogEntryType.Information);

                    ITelemetryManager telemetryManager = BravaRex.Common.IoC.Resolve<ITelemetryManager>();
                    telemetryManager.RecordEvent("LegalDisclaimer", 1u);
                }

                sessionLegalAgree = legal.Continue;
                if (sessionLegalAgree)
                {
                    msg = "User agreed to the legal disclaimer.";
                    Logging.LogImportant(msg);
                    EventLog.WriteEntry("XTU", msg, EventLogEntryType.Information);

                    if (dynamicNotificationNeeded)
                    {
                        msg = "User agreed to the following notification: This platform does not permit overclocking and/or has software installed that may interfere with overclocking settings. Thermal, power and performance may be limited by pre-programmed settings. Tuning via XTU is not guaranteed.";
                        Logging.LogImportant(msg);
                        if (isDynamicTuning)
                        {
                            Logging.LogWarning("DTT installed on system");
                        }
                        EventLog.WriteEntry("XTU", msg, EventLogEntryType.Information);
                    }
                }

                showLegal = legal.Continue;
            }

            return showLegal;
        }

        /// <summary>
        /// Records an event only when the under-volt protection flag is seen for the first time or
        /// differs from the stored text, compared as invariant True/False. For example, stored
        /// False with a current true sends the update event with UVPState True. Any exception is
        /// logged and swallowed, so Initialize carries on.
        /// </summary>
        private void CollectTelemetry()
        {
            try
            {
                ITelemetryManager telMgr = BravaRex.Common.IoC.Resolve<ITelemetryManager>();

                List<KeyValuePair<string, string>> telemetryCustomData = new List<KeyValuePair<string, string>>();
                string uvpStateString = stateManager.GetState(UVPStateKey);
                bool uvpState = serviceInfoLibrary.Processor.IsUnderVoltProtectionEnabled();

                if (string.IsNullOrEmpty(uvpStateString) ||
                    uvpStateString != uvpState.ToString(CultureInfo.InvariantCulture))
                {
                    stateManager.UpdateState(UVPStateKey, uvpState);
                    // No stored value means the first report; otherwise the event marks a change.
                    string updateEvent = string.IsNullOrEmpty(uvpStateString) ? "UndervoltProtection" : "UndervoltProtectionUpdate";

                    telemetryCustomData.Add(new KeyValuePair<string, string>("UVPState", uvpState.ToString(CultureInfo.InvariantCulture)));
                    telMgr.RecordEvent(updateEvent, 1u, telemetryCustomData);
                }
            }
            catch (Exception e)
            {
                Logging.LogError($"Exception while collecting Telemetry in PrimaryDisplayViewModel\n{e}");
            }
        }

        private bool IsDynamicTuningInstalled()
        {
            bool found = false;
            // Checks every service on the machine and returns true at the first running one whose
            // lower-cased name is in the list. Stopped services do not count.
            ServiceController[] services = ServiceController.GetServices();
            foreach (var service in services)
            {
                if (service.Status == ServiceControllerStatus.Running &&
                    intelDynamicTuningServiceNames.Contains(service.ServiceName.ToLower()))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Retrieve the last gutter height saved in DB
        /// </summary>
        private void LoadGutterHeight()
        {
            string height = stateManager.GetState(PrimaryWindowGutterHeightKey);

            if (!string.IsNullOrEmpty(height))
            {
                try
                {
                    // Convert.ToInt32 accepts only whole numbers, so a stored value such as 220.5
                    // throws and falls through to the 220 default.
                    int h = Convert.ToInt32(height, CultureInfo.InvariantCulture);
                    lastGutterHeight = h;
                    return;
                }
                catch (Exception e)
                {
                    // Unable to convert from string to int.
                    Console.WriteLine("Exception in LoadGutterHeight : " + e.ToString());
                }
            }

            // if last height is not retrieved from memory (for first in-f(l|c) transition(s))
            // we default it to 220d which is the preliminary value in XAML
            lastGutterHeight = 220d;
        }

        private void SuppressLegal()
        {
            // Sets both the cache and the stored flag, so this session and later runs both see the
            // suppression.
            this.isLegalSupressed = true;
            stateManager.UpdateState("LegalSuppress", true.ToString());
        }

        private void SuppressProfileWarning()
        {
            // Sets both the cache and the stored flag, like SuppressLegal.
            this.isProfileWarningSuppressed = true;
            stateManager.UpdateState("ProfileWarningSuppress", true.ToString());
        }

        /// <summary>
        /// Gets the current view the user was last looking at.
        /// </summary>
        /// <returns>The current View the user saw.</returns>
        private string GetCurrentView()
        {
            // Returns the name last written by UpdateCurrentView. Initialize maps unknown values
            // to SystemInfo.
            string view = stateManager.GetState("CurrentView");
            return view;
        }

        /// <summary>
        /// Updates the current view the user is looking at.
        /// </summary>
        /// <param name="view">The current view.</param>
        private void UpdateCurrentView(string view)
        {
            stateManager.UpdateState("CurrentView", view);
        }

        private bool IsLegalSuppressed()
        {
            // A stored value is read once and then cached. If nothing is stored, the cache stays
            // null and storage is asked again on the next call.
            if (this.isLegalSupressed == null)
            {
                this.isLegalSupressed = stateManager.GetBoolState("LegalSuppress");
            }
            return this.isLegalSupressed.GetValueOrDefault();
        }

        private bool IsProfileWarningSuppressed()
        {
            // Same caching as IsLegalSuppressed: a missing value leaves the cache null, so the
            // next call reads storage again.
            if (this.isProfileWarningSuppressed == null)
            {
                this.isProfileWarningSuppressed = stateManager.GetBoolState("ProfileWarningSuppress");
            }
            return this.isProfileWarningSuppressed.GetValueOrDefault();
        }

        private bool IsSqliteOnlyProfileStoreFormat()
        {
            if (isSqliteOnlyProfileStoreFormat == null)
            {
                // True when the SQLite profile database exists and the XML one does not. The
                // result is computed once and never re-checked, so later changes to the profile
                // files are not seen.
                isSqliteOnlyProfileStoreFormat = profileLibrary.IsSqliteProfileDbPresent() && !profileLibrary.IsXmlProfileDbPresent();
            }
            return isSqliteOnlyProfileStoreFormat.GetValueOrDefault();
        }


        #endregion Private Methods
    }
}
