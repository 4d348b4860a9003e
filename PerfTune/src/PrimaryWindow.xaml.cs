/*
 * Hosts the main window of the tuning UI: it lays out a header, a main display column, a side DAP
 * column and a bottom gutter row, and keeps their sizes, visibility and the window's own geometry
 * in step with the view model and the state manager. The constructor builds the tray icon and, in
 * interactive mode, restores saved gutter and DAP layout, wires app-wide events and shows any
 * startup error or watchdog dialogs. Size, splitter and button handlers then collapse, expand and
 * clamp the DAP and gutter as the user resizes. Closing the window only hides it to the tray until
 * an exit path sets canClose. Most size handlers do nothing until CustomWindow_Loaded sets
 * layoutCompleted.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BravaRex.Common;
using PerfTune.Views.Modals;
using StandardTheme;
using PerfTune.ViewModels;
using PerfTune.Managers;
using PerfTune.Managers.Interfaces;
using PerfTuneCommon;
using WinForms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace PerfTune
{
    /// <summary>
    /// Interaction logic for PrimaryWindow.xaml
    /// </summary>
    public partial class PrimaryWindow : CustomWindow, IDisplayWindow
    {
        /// <summary>
        /// Tray icon that stays in the notification area while the window is hidden; every exit and
        /// connection-lost path sets it invisible.
        /// </summary>
        public WinForms.NotifyIcon MyNotifyIcon = new WinForms.NotifyIcon();
        public EventArgs MArgs;
        public object MSender;
        /// <summary>
        /// Keys into the state manager; visibility values are stored as bool.ToString() text and
        /// compared the same way when read back.
        /// </summary>
        const string GutterVisibleKey = "PrimaryGutterVisible";
        const string GutterHeightKey = "PrimaryWindowGutterHeight";
        const string DapVisibleKey = "PrimaryDapVisible";
        const string PrimaryWindowDapWidthKey = "PrimaryWindowDapWidth";
        const string CompactGuiLocationXKey = "PrimaryWindowLastCompactGuiLocationX";
        private IPrimaryDisplayViewModel viewModel;
        private IDapConfigurationManager dapConfigManager;
        private INavigationViewModel navigationViewModel;
        /// <summary>
        /// Set through SetInitialWindowState before the window loads, and applied in
        /// CustomWindow_Loaded unless the window starts minimized to the tray.
        /// </summary>
        private WindowState initialWindowState;
        private WinForms.ContextMenu trayMenu;
        private IStateManager stateManager;
        /// <summary>
        /// Cleared at the end of CustomWindow_Loaded and exposed through Initializing.
        /// </summary>
        private bool initializing = true;
        /// <summary>
        /// True while the window is hidden to the tray; Show_Click uses it to re-show the window,
        /// and location changes skip screen clamping while it is set.
        /// </summary>
        private bool isHide = false;
        /// <summary>
        /// Window_Closing cancels any close until this is set, so only the exit, shutdown and tray
        /// Exit paths really close the window.
        /// </summary>
        private bool canClose = false;
        /// <summary>
        /// Limits the tray balloon tip from Window_Closing to the first time the window is hidden
        /// that way.
        /// </summary>
        private bool isToolTipShown = false;
        /// <summary>
        /// Guards the size and splitter handlers so layout events raised while the window is still
        /// being built do not collapse panels or persist sizes; set near the end of
        /// CustomWindow_Loaded.
        /// </summary>
        private bool layoutCompleted = false;
        /// <summary>
        /// Debounces window-size persistence: every size change restarts this one-second timer, so
        /// the state is saved only after resizing has paused.
        /// </summary>
        private readonly DispatcherTimer _resizeTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 1) };
        /// <summary>
        /// Delays hiding the DAP expand button by one second after the pointer leaves the splitter;
        /// re-entering stops it first.
        /// </summary>
        private readonly DispatcherTimer _dapButtonTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 1000) };
        private readonly DispatcherTimer _gutterButtonTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 1000) };
        /// <summary>
        /// True while AIOC navigation mode has removed the gutter; it blocks gutter resizing and
        /// stops the expand button from reappearing.
        /// </summary>
        private bool gutterDisabled = false;
        /// <summary>
        /// A gutter shorter than this collapses in All mode; MonitorsOnly mode also uses it to set
        /// MinHeight to 60 + 95 = 155.
        /// </summary>
        private readonly double minGutterHeight = 95;

        /// <summary>
        /// Resolves the view model and sets up the tray icon in every case; restoring layout,
        /// wiring events and startup dialogs happen only in interactive mode.
        /// </summary>
        public PrimaryWindow()
        {
            InitializeComponent();
            viewModel = IoC.Resolve<IPrimaryDisplayViewModel>();

            if (viewModel == null)
            {
                throw new InvalidOperationException("ViewModel cannot be null");
            }

            // The tray icon is built before the interactive-mode check, so it exists even when the
            // rest of the setup is skipped.
            TrayInitialize();

            if (DesignerManager.InteractiveMode)
            {
                DisplayTitle = false;
                // Overrides the tooltip show duration for all dependency objects to
                // Int32.MaxValue, so tooltips stay open while the pointer stays on them.
                ToolTipService.ShowDurationProperty.OverrideMetadata(
                typeof(DependencyObject), new FrameworkPropertyMetadata(Int32.MaxValue));
                MinHeight = 650;
                viewModel = IoC.Resolve<IPrimaryDisplayViewModel>();
                dapConfigManager = IoC.Resolve<IDapConfigurationManager>();
                navigationViewModel = IoC.Resolve<INavigationViewModel>();

                _resizeTimer.Tick += ResizeDelay_Tick;
                _dapButtonTimer.Tick += DelayedDapSplitter_MouseLeave;
                _gutterButtonTimer.Tick += DelayedGutterSplitter_MouseLeave;
                navigationViewModel.OnNavigationModeChanged += OnNavigationModeChanged;
                viewModel.OnDisplayDimensionsChanged += OnDisplayDimensionsChanged;
                viewModel.Initialize(this);
                viewModel.PropertyChanged += OnPropertyChanged;
                DataContext = viewModel;

                stateManager = IoC.Resolve<IStateManager>();
                string savedGutterVisibility = stateManager.GetState(GutterVisibleKey);

                // Only a stored value equal to false.ToString() hides the gutter and its splitter;
                // any other value keeps the gutter and tries to restore its saved height.
                if (savedGutterVisibility == false.ToString())
                {
                    SplitterRow.Height = new GridLength(0);
                    GutterRow.Height = new GridLength(0);
                    VerticalSplitter.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ExpandButton.Visibility = Visibility.Collapsed;

                    string savedGutterSize = stateManager.GetState(GutterHeightKey);
                    // Parsed with the invariant culture because it is stored that way; if parsing
                    // fails, the row keeps the height the XAML gave it. MonitorsOnly mode ignores
                    // the saved height and lets the gutter fill the remaining space.
                    if (double.TryParse(savedGutterSize, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedGutterSize))
                    {
                        if (viewModel.PrimaryDisplayMode == DisplayMode.MonitorsOnly)
                        {
                            GutterRow.Height = new GridLength(1, GridUnitType.Star);
                        }
                        else
                        {
                            GutterRow.Height = new GridLength(parsedGutterSize);
                        }
                    }
                }

                double dapWidth = viewModel.InitialDapWidthPct;
                bool visible = viewModel.InitialDapVisible;

                // Picks one of three DAP states: hidden with a zero-width column; the saved width
                // when it is at least MinDapWidth; or the configuration manager's recommended
                // size. For example, with MinDapWidth 300 a saved width of 250 falls through to
                // the recommended size.
                if (!visible)
                {
                    DapColumn.Width = new System.Windows.GridLength(0);
                    DapSplitter.Visibility = Visibility.Hidden;
                }

                else if (dapWidth >= viewModel.MinDapWidth)
                {
                    DapColumn.Width = new GridLength(dapWidth);
                    DapExpandButton.Visibility = Visibility.Hidden;
                }
                else
                {
                    DapColumn.Width = new GridLength(dapConfigManager.GetRecommendedSize());
                    DapExpandButton.Visibility = Visibility.Hidden;
                }

                // The main display column takes whatever width the DAP column leaves.
                MainDisplayColumn.Width = new GridLength(1, GridUnitType.Star);
                AppManager.OnShutdown += AppManager_OnShutdown;
                AppManager.OnAppExit += OnApp_Exit;
                AppManager.OnReLaunching += On_Relaunching;
                // A lost connection both hides the tray icon and closes any running stress test,
                // through two separate handlers.
                AppManager.OnConnectionLost += DisableNotifyIcon;
                AppManager.OnConnectionLost += CancelStressTest;

                var midnightCanyonManager = IoC.Resolve<IMidnightCanyonManager>();
                var systemInfo = IoC.Resolve<PerfTuneCommon.Interfaces.ISystemInfoModel>();
                // The watchdog flag is read from system components and compared upper-cased
                // against true.ToString(), so any casing of the true text counts.
                var watchdogFailed = systemInfo.GetSystemComponents().FirstOrDefault(p => p.Id == "WatchdogFailed");

                if (watchdogFailed != null && watchdogFailed.Value.ToUpper(CultureInfo.InvariantCulture) == true.ToString().ToUpper(CultureInfo.InvariantCulture))
                {
                    var sessionIdInfo = systemInfo.GetSystemComponents().FirstOrDefault(p => p.Id == "XtuServiceSessionId");
                    if (sessionIdInfo != null)
                    {
                        var lastSessionId = stateManager.GetState("LastServerSession");
                        // The watchdog dialog shows once per server session: the session id is
                        // stored before the dialog opens, so a later launch with the same id skips
                        // it.
                        if (sessionIdInfo.Value != lastSessionId)
                        {
                            stateManager.UpdateState("LastServerSession", sessionIdInfo.Value);
                            Logging.LogImportant("UI Launched with a watchdog failure. Showing WatchdogErrorWindow if sessionId != lastSessionId. SessionID = " + sessionIdInfo.Value + ", Last Session ID = " + lastSessionId);
                            var dlg = new WatchdogErrorWindow();
                            // Attaching the owner may fail; the failure is logged and the dialog
                            // is still shown, without an owner.
                            try
                            {
                                dlg.Owner = Application.Current.MainWindow;
                            }
                            catch (Exception e)
                            {
                                Logging.LogImportant("Failed to attach main window reference to dialog: " + e);
                            }
                            // A running MidnightCanyon session or hotkey pairing is stopped before
                            // the dialog opens, and the dialog gets the extra pairing message.
                            if (midnightCanyonManager.MidnightCanyonRunning || midnightCanyonManager.IsHotkeyPairingRunning)
                            {
                                if (midnightCanyonManager.MidnightCanyonRunning) midnightCanyonManager.Stop(true);
                                if (midnightCanyonManager.IsHotkeyPairingRunning) midnightCanyonManager.StopHotkeyPairing();
                                dlg.ShowProfilePairingMessage();
                            }
                            dlg.ShowDialog();

                        }
                    }
                }

                else
                {
                    // Runs only when no watchdog failure was found; it lists the names of controls
                    // whose settings failed to apply.
                    var tuningModel = IoC.Resolve<PerfTuneCommon.Interfaces.IPerfTuneModel>();

                    if (tuningModel.InvalidApplyIds != null && tuningModel.InvalidApplyIds.Count > 0)
                    {
                        var msg = new System.Text.StringBuilder();
                        msg.Append("The following settings could not be applied successfully: ");

                        var components = tuningModel.GetAllControls();
                        // Ids with no matching control add nothing. A comma goes after a name
                        // unless its index is the last one, so ids [3, 7] matching controls A and
                        // B give "A, B".
                        for (int i = 0; i < tuningModel.InvalidApplyIds.Count; i++)
                        {
                            var matchingComponent = components.FirstOrDefault(p => p.Id == tuningModel.InvalidApplyIds[i].ToString(CultureInfo.InvariantCulture));
                            if (matchingComponent != null)
                            {
                                msg.Append(matchingComponent.Name);
                                if (i < (tuningModel.InvalidApplyIds.Count - 1))
                                {
                                    msg.Append(", ");
                                }
                            }
                        }

                        var dlg = new StartupErrorWindow();
                        dlg.SetErrorTitle("An error occurred");
                        dlg.SetErrorMessage(msg.ToString());
                        dlg.Owner = Application.Current.MainWindow;
                        dlg.ShowDialog();
                    }
                }

                if (IoC.Resolve<XtuCoreClient.IUiPlatformDetect>().IsHWBOTSupported)
                {
                    // Deferred to Loaded so the window exists before a profile is proposed; only
                    // the first command-line argument ending in .xtu, in any case, is imported.
                    Loaded += (sender, e) =>
                    {
                        var profileManager = IoC.Resolve<IProfileManager>();
                        var arguments = Environment.GetCommandLineArgs();
                        var xtuProfileFile = arguments.FirstOrDefault(p => p != null && p.EndsWith(".xtu", StringComparison.OrdinalIgnoreCase));

                        if (xtuProfileFile != null)
                        {
                            profileManager.ImportAndProposeProfile(xtuProfileFile);
                        }
                    };
                }

                // Tells the user once, at startup, when stored app-profile pairs were dropped
                // because of a bad file format.
                if (midnightCanyonManager.HavePairsBeenRemoved())
                {
                    var inputManager = IoC.Resolve<IInputManager>();
                    var messageBox = IoC.Resolve<IMessageBox>();
                    inputManager.MessageBoxOk(messageBox, string.Empty, "Invalid File Format. All existing App-Profile Pairs have been removed.", "OK");
                }

                MyNotifyIcon.DoubleClick += Show_Click;
            }
        }

        public double ActualGutterHeight
        {
            get { return GutterRow.ActualHeight; }
        }

        public bool Initializing
        {
            get { return initializing; }
        }

        /// <summary>
        /// The setter clamps to MinHeight, so with MinHeight 650 setting 500 gives a height of 650.
        /// The getter returns ActualHeight, so a value read back can differ from the one just set
        /// until layout runs.
        /// </summary>
        public double WindowHeight
        {
            get
            {
                return this.ActualHeight;
            }
            set
            {
                if (MinHeight > value)
                {
                    this.Height = MinHeight;
                }
                else
                {
                    this.Height = value;
                }
            }
        }

        /// <summary>
        /// Same clamping as WindowHeight, against MinWidth.
        /// </summary>
        public double WindowWidth
        {
            get
            {
                return this.ActualWidth;
            }
            set
            {
                if (MinWidth > value)
                {
                    this.Width = MinWidth;
                }
                else
                {
                    this.Width = value;
                }
            }
        }

        /// <summary>
        /// The setter moves the window and picks its startup placement: only when both coordinates
        /// are above zero is the position used as given; (0, 100) or any negative value falls back
        /// to centering on the screen.
        /// </summary>
        public Point WindowLocation
        {
            get => new Point(Left, Top);
            set
            {
                Top = value.Y;
                Left = value.X;

                if ((value.Y > 0) && (value.X > 0))
                {
                    //we have a saved location, do not use the CenterScreen option
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                }
                else
                {
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                }
            }
        }

        /// <summary>
        /// Returns 0 when the column has not been created yet, so callers can ask before
        /// InitializeComponent has built it.
        /// </summary>
        public double DapWidth
        {
            get
            {
                if (DapColumn == null)
                {
                    return 0;
                }

                return DapColumn.ActualWidth;
            }
        }

        public double DisplayWidth
        {
            get
            {
                if (MainDisplayColumn == null)
                {
                    return 0;
                }

                return MainDisplayColumn.ActualWidth;
            }
        }

        public WindowState GetWindowState()
        {
            return this.WindowState;
        }

        /// <summary>
        /// Applies the state through the base window, then persists it so the saved state follows
        /// every change made through this method.
        /// </summary>
        public void UpdateWindowState(WindowState state)
        {
            base.UpdateWindowState(state);
            viewModel.PersistWindowState();
        }

        public void SetInitialWindowState(WindowState state)
        {
            initialWindowState = state;
        }

        public void DisableNotifyIcon()
        {
            this.MyNotifyIcon.Visible = false;
        }

        public void CancelStressTest()
        {
            var stressTestModel = IoC.Resolve<PerfTuneCommon.Interfaces.IStressTestModel>();
            stressTestModel.Close();
        }

        #region IDisplayWindow

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Targeted framework is .net 3.5 SP1 which contains this API")]
        public void On_Relaunching()
        {
            this.Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                this.Show();
                isHide = false;
                this.WindowState = WindowState.Normal;
                this.ShowInTaskbar = true;
            });
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Targeted framework is .net 3.5 SP1 which contains this API")]
        public void OnApp_Exit()
        {
            this.MyNotifyIcon.Visible = false;
            canClose = true;
            this.Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                this.Close();
            });
        }

        /// <summary>
        /// Sets the tray icon's image, text and a two-item Show/Exit context menu, and makes the
        /// icon visible.
        /// </summary>
        public void TrayInitialize()
        {
            // Substring(8) drops the leading URI scheme part of the assembly's code base so the
            // rest is used as a file path; if extraction fails, the icon image is left unset.
            Icon appIcon = IconFromFilePath(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase.Substring(8));

            if (appIcon != null)
            {
                MyNotifyIcon.Icon = appIcon;
            }

            MyNotifyIcon.Visible = true;
            trayMenu = new WinForms.ContextMenu();
            trayMenu.MenuItems.Add(0, new WinForms.MenuItem("Show", Show_Click));
            trayMenu.MenuItems.Add(1, new WinForms.MenuItem("Exit", Exit_Click));
            MyNotifyIcon.Text = "Contoso(R) Extreme Tuning Utility";
            MyNotifyIcon.ContextMenu = trayMenu;
        }

        #endregion

        /// <summary>
        /// Called by the view model when the display mode changes layout. Each mode gets its own
        /// MinHeight: 155 for MonitorsOnly, the view model's compact height for CompactGui, 650
        /// otherwise. The gutter and display rows then take the heights the view model computed.
        /// </summary>
        private void OnDisplayDimensionsChanged(GridLength gutterHeight, GridLength displayHeight, bool displaySplitter)
        {
            if (viewModel.PrimaryDisplayMode == DisplayMode.MonitorsOnly)
            {
                MinHeight = 60 + minGutterHeight;
                this.ShowMaximize();
            }
            else if (viewModel.PrimaryDisplayMode == DisplayMode.CompactGui)
            {
                // CompactGui never offers the gutter expand button.
                ExpandButton.Visibility = Visibility.Collapsed;
                MinHeight = viewModel.DefaultCompactModeHeight;
            }
            else
            {
                this.ShowMaximize();
                MinHeight = 650;
            }

            if (displaySplitter)
            {
                VerticalSplitter.Visibility = Visibility.Visible;
            }
            else
            {
                VerticalSplitter.Visibility = Visibility.Collapsed;
            }

            GutterRow.Height = gutterHeight;
            DisplayRow.Height = displayHeight;
        }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        #region Window Events

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Targeted framework is .net 3.5 SP1 which contains this API")]
        void AppManager_OnShutdown()
        {
            this.MyNotifyIcon.Visible = false;
            canClose = true;
            this.Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                this.Close();
            });
        }

        /// <summary>
        /// Without canClose the close is cancelled and the window is minimized, hidden and taken
        /// out of the taskbar, leaving only the tray icon.
        /// </summary>
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (canClose)
            {
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
                // Hide the main window to give impression that we are exiting app
                UpdateWindowState(WindowState.Minimized);

                if (!isToolTipShown)
                {
                    MinimizeToTray();
                    isToolTipShown = true;
                }

                this.ShowInTaskbar = false;
                this.Hide();
                isHide = true;
            }
        }

        /// <summary>
        /// After a real close: persist the window state, shut down the application if it still
        /// exists, then stop the tuning service.
        /// </summary>
        void Window_Closed(object sender, EventArgs e)
        {
            this.MyNotifyIcon.Visible = false;
            viewModel.PersistWindowState();
            if (Application.Current != null)
            {
                Application.Current.Shutdown();
            }
            IoC.Resolve<PerfTuneCommon.Interfaces.IPerfTuneService>().Stop();
        }

        #endregion

        #region Layout

        /// <summary>
        /// Any grid resize passes the current row heights to the view model and then checks whether
        /// the DAP still fits across the width.
        /// </summary>
        private void PrimaryGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Update row sizes for display modesand DAP
            viewModel.UpdateRowSizes(PrimaryGrid.ActualHeight, HeaderRow.ActualHeight, DisplayRow.ActualHeight, GutterRow.ActualHeight);
            CalculateAvailableSpace(e.NewSize.Width);
        }

        /// <summary>
        /// Every state change, such as maximize or restore, is persisted.
        /// </summary>
        private void CustomWindow_StateChanged(object sender, EventArgs e)
        {
            viewModel.PersistWindowState();
        }

        private void OnNavigationModeChanged()
        {
            // AIOC mode removes the gutter entirely. The gutterDisabled flag is then cleared only
            // when returning to All, the mode AI Assist sets when it ends, which restores the saved
            // visibility and height.
            if (navigationViewModel.CurrentMode == NavigationMode.AIOC)
            {
                gutterDisabled = true;
                GutterRow.Height = new GridLength(0);
                SplitterRow.Height = new GridLength(0);
                // Releasing capture ends any splitter drag in progress so the removed gutter is
                // not dragged back open.
                VerticalSplitter.ReleaseMouseCapture();
                ExpandButton.Visibility = Visibility.Collapsed;
                VerticalSplitter.Visibility = Visibility.Collapsed;
            }
            else if (navigationViewModel.CurrentMode == NavigationMode.All && gutterDisabled)
            {
                gutterDisabled = false;

                string savedGutterVisibility = stateManager.GetState(GutterVisibleKey);

                if (savedGutterVisibility == false.ToString())
                {
                    ExpandButton.Visibility = Visibility.Visible;
                }
                else
                {
                    ExpandButton.Visibility = Visibility.Collapsed;

                    string savedGutterSize = stateManager.GetState(GutterHeightKey);
                    if (double.TryParse(savedGutterSize, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedGutterSize))
                    {
                        // The saved height is applied only when it parses; the splitter row is not
                        // set here and is restored by GutterArea_SizeChanged when the gutter grows
                        // again.
                        GutterRow.Height = new GridLength(parsedGutterSize);
                    }
                }
            }
        }

        /// <summary>
        /// Ignored before layout completes, while AIOC has disabled the gutter, and during a
        /// display-mode change. In All mode, dragging the gutter below 95, say to 80, collapses it
        /// and saves it as hidden. In CompactGui a short gutter is left as it is. Any height at or
        /// above the minimum restores the 5-unit splitter row. The row's actual height is always
        /// reported to the view model afterwards.
        /// </summary>
        private void GutterArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (layoutCompleted && !gutterDisabled && !viewModel.IsDisplayModeChanging())
            {
                if (GutterArea.ActualHeight < minGutterHeight && !(viewModel.PrimaryDisplayMode == DisplayMode.MonitorsOnly))
                {
                    //1. For monitor mode, we should not have this much size when collapsing, 2. For compact mode, it doesn't make sense to let user collapse the gutter
                    if (viewModel.PrimaryDisplayMode == DisplayMode.All)
                    {
                        GutterRow.Height = new GridLength(0);
                        SplitterRow.Height = new GridLength(0);
                        VerticalSplitter.ReleaseMouseCapture();
                        ExpandButton.Visibility = Visibility.Visible;
                        VerticalSplitter.Visibility = Visibility.Collapsed;
                        stateManager.UpdateState(GutterVisibleKey, false.ToString());
                    }
                }
                else
                {
                    ExpandButton.Visibility = Visibility.Collapsed;
                    VerticalSplitter.Visibility = Visibility.Visible;
                    SplitterRow.Height = new GridLength(5);
                }

                viewModel.UpdateGutterHeight(GutterRow.ActualHeight);
            }
        }

        /// <summary>
        /// The new size goes to the view model at once, while persistence waits for the resize
        /// timer.
        /// </summary>
        private void CustomWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (layoutCompleted)
            {
                viewModel.UpdateWindowSize(ActualHeight, ActualWidth);
                // Timer for persisting window size
                _resizeTimer.Stop();
                _resizeTimer.Start();
            }
        }

        /// <summary>
        /// Width left for the DAP is the total minus the navigation area, the display grid and the
        /// DAP expand button. With total 1600, navigation 200, grid 900 and button 20 that gives
        /// 480; a DAP of 600 with MinDapWidth 300 then shrinks to 480. It only ever shrinks the
        /// DAP, and only when the space is still above MinDapWidth.
        /// </summary>
        private void CalculateAvailableSpace(double totalWidth)
        {
            var navWidth = NavigationArea.ActualWidth;
            var columnDisplayWidth = DisplayColumnGrid.ActualWidth;
            var displayOnlyWidth = totalWidth - navWidth - columnDisplayWidth - DapExpandButton.ActualWidth;
            
            if (layoutCompleted && displayOnlyWidth < DapColumn.ActualWidth && displayOnlyWidth > viewModel.MinDapWidth)
            {
                Logging.LogInfo("Adjusting DAP size to available width");
                dapConfigManager.UpdateSizeAvailable(displayOnlyWidth);
                DapColumn.Width = new GridLength(displayOnlyWidth);
            }
        }

        /// <summary>
        /// Below MinDapWidth the DAP collapses and is saved as hidden; the inner check skips this
        /// when the column is already zero wide with its splitter hidden, so repeat events do
        /// nothing.
        /// </summary>
        private void DapBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DapBorder.ActualWidth < viewModel.MinDapWidth)
            {
                if (DapColumn.ActualWidth > 0 || DapSplitter.Visibility == Visibility.Visible)
                {
                    DapColumn.Width = new GridLength(0);
                    // Releasing capture stops the user's drag from reopening the column just
                    // collapsed.
                    DapSplitter.ReleaseMouseCapture();
                    DapExpandButton.Visibility = Visibility.Visible;
                    DapSplitter.Visibility = Visibility.Hidden;
                    stateManager.UpdateState(DapVisibleKey, false.ToString());
                    viewModel.UpdateDapWidth(0);
                }
            }
            else
            {
                //Dap gets bigger again
                DapSplitter.Visibility = Visibility.Visible;
                viewModel.UpdateDapWidth(DapColumn.ActualWidth);
            }

            // Runs after either branch so the DAP width is checked against the width now
            // available.
            CalculateAvailableSpace(PrimaryGrid.ActualWidth);
        }

        private void DapSplitter_MouseEnter(object sender, MouseEventArgs e)
        {
            _dapButtonTimer.Stop(); // Cancel any pending collapse
            DapExpandButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fires once after resizing pauses; stopping first keeps it from firing again every
        /// second.
        /// </summary>
        private void ResizeDelay_Tick(object sender, EventArgs e)
        {
            _resizeTimer.Stop();
            viewModel.PersistWindowState();
        }

        private void DapSplitter_MouseLeave(object sender, MouseEventArgs e)
        {
            _dapButtonTimer.Stop(); // Reset for future use
            _dapButtonTimer.Start(); // Start timer to delay collapse
        }

        /// <summary>
        /// Runs once per leave because it stops its own timer; the expand button stays only while
        /// the DAP is collapsed, so it can be reopened.
        /// </summary>
        private void DelayedDapSplitter_MouseLeave(object sender, EventArgs e)
        {
            _dapButtonTimer.Stop(); // Stop the timer after it ticks
            if (viewModel.IsDapExpanded)
            {
                DapExpandButton.Visibility = Visibility.Hidden;
            }
            else
            {
                DapExpandButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Toggles the DAP. Collapsing zeroes the column and saves it hidden. Expanding uses the
        /// larger of InitialDapWidthPct and the recommended size, so 250 against 320 opens at 320,
        /// and saves it visible.
        /// </summary>
        private void DapExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.IsDapExpanded)
            {
                DapColumn.Width = new GridLength(0);
                DapExpandButton.Visibility = Visibility.Visible;
                DapSplitter.Visibility = Visibility.Hidden;
                DapSplitter.ReleaseMouseCapture();
                viewModel.UpdateDapWidth(0);
                stateManager.UpdateState(DapVisibleKey, false.ToString());
            }
            else
            {
                double recommendedWidth = dapConfigManager.GetRecommendedSize();
                double initialWidth = Math.Max(viewModel.InitialDapWidthPct, recommendedWidth);

                DapColumn.Width = new GridLength(initialWidth);
                DapExpandButton.Visibility = Visibility.Hidden;
                DapSplitter.Visibility = Visibility.Visible;
                viewModel.UpdateDapWidth(initialWidth);
                stateManager.UpdateState(DapVisibleKey, true.ToString());
            }
        }

        /// <summary>
        /// The gutter expand button is not shown on hover while AIOC has disabled the gutter.
        /// </summary>
        private void GutterSplitter_MouseEnter(object sender, EventArgs e)
        {
            _gutterButtonTimer.Stop(); // Cancel any pending collapse

            if (!gutterDisabled)
                ExpandButton.Visibility = Visibility.Visible;
        }

        private void GutterSplitter_MouseLeave(object sender, EventArgs e)
        {
            _gutterButtonTimer.Stop(); // Reset for future use
            _gutterButtonTimer.Start(); // Start timer to delay collapse
        }

        /// <summary>
        /// A collapsed gutter keeps its expand button visible unless the gutter is disabled, in
        /// which case the button's visibility is left unchanged.
        /// </summary>
        private void DelayedGutterSplitter_MouseLeave(object sender, EventArgs e)
        {
            _gutterButtonTimer.Stop(); // Stop the timer after it ticks

            if (viewModel.IsGutterExpanded)
            {
                ExpandButton.Visibility = Visibility.Collapsed;
            }
            else if (!gutterDisabled)
            {
                ExpandButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Toggles the gutter and saves its visibility. Expanding always uses a fixed 220-unit
        /// height rather than the saved height, and the window state is persisted in both cases.
        /// </summary>
        private void ExpandGutterButton_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.IsGutterExpanded)
            {
                GutterRow.Height = new GridLength(0);
                ExpandButton.Visibility = Visibility.Collapsed;
                viewModel.UpdateGutterHeight(0);
                VerticalSplitter.Visibility = Visibility.Collapsed;
                stateManager.UpdateState(GutterVisibleKey, false.ToString());
            }
            else
            {
                double initialGutterSize = 220;
                GutterRow.Height = new GridLength(220);
                ExpandButton.Visibility = Visibility.Collapsed;
                VerticalSplitter.Visibility = Visibility.Visible;
                viewModel.UpdateGutterHeight(initialGutterSize);
                stateManager.UpdateState(GutterVisibleKey, true.ToString());
            }
            
            viewModel.PersistWindowState();
        }

        /// <summary>
        /// Finishes startup once the window is shown: closes the splash, applies the initial or
        /// tray-minimized state, shows startup error dialogs, enables drag-moving from the header,
        /// then sets layoutCompleted so the size handlers start working.
        /// </summary>
        private void CustomWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var service = IoC.Resolve<PerfTuneCommon.Interfaces.IPerfTuneService>();
            AppManager.CloseSplash();

            if (viewModel.MinimizeOnStartup)
            {
                Logging.LogInfo("Minimizing window on startup as per user preference");
                UpdateWindowState(WindowState.Minimized);
                ShowInTaskbar = false;
                Hide();
                MinimizeToTray();
                isHide = true;
            }
            else
            {
                UpdateWindowState(initialWindowState);

                // Saved position and size are restored only for a non-maximized window in All
                // mode; WindowWidth and WindowHeight clamp to the minimums.
                if (initialWindowState != WindowState.Maximized && viewModel.PrimaryDisplayMode == DisplayMode.All)
                {
                    Top = viewModel.WindowLocation.Y;
                    Left = viewModel.WindowLocation.X;
                    WindowWidth = viewModel.WindowWidth;
                    WindowHeight = viewModel.WindowHeight;
                }
            }

            initializing = false;


            // Error dialogs are skipped on a direct connection and after the first launch of a
            // session. The apply-error dialog is suppressed when a watchdog error exists, so the
            // watchdog dialog below is shown instead.
            if (!AppManager.DirectConnect)
            {
                if (!service.IsWatchdogSupported)
                {
                    Logging.LogInfo("Watchdog timer is not supported");
                }

                if (service.ApplyErrorsExist() && AppManager.IsFreshSession() && !service.WatchdogError)
                {
                    // spec: warn the user if there were errors during undo/initializing/profile switch(ignore default application during initial loading)
                    // but do not display the warning if there were watchdog errors (show that instead)
                    var dlg = new StartupErrorWindow();
                    dlg.SetErrorTitle("An error occurred");
                    dlg.SetErrorMessage("Some of the settings could not be applied successfully");
                    dlg.Owner = Application.Current.MainWindow;
                    dlg.ShowDialog();
                }

                if (service.WatchdogError && AppManager.IsFreshSession())
                {
                    Logging.LogImportant("Showing WatchdogErrorWindow if service.WatchdogError and AppManager.IsFreshSession() is true. WatchDogError = " + service.WatchdogError.ToString());
                    var dlg = new WatchdogErrorWindow();
                    dlg.Owner = Application.Current.MainWindow;
                    dlg.ShowDialog();
                }
            }

            AppHeader.MouseLeftButtonDown += (mSender, mArgs) => DragMove();

            // From here on the size and splitter handlers respond; the width check runs at once
            // because earlier size events were ignored.
            layoutCompleted = true;
            CalculateAvailableSpace(PrimaryGrid.ActualWidth);

            // In CompactGui mode with no stored X location, the current position is recorded so
            // there is a location to restore.
            if (viewModel.PrimaryDisplayMode == DisplayMode.CompactGui && stateManager.GetState(CompactGuiLocationXKey) == string.Empty)
            {
                Point currentPos = new Point(Left, Top);
                viewModel.UpdateWindowLocation(currentPos);
            }

            TrayInitialize();
        }

        /// <summary>
        /// Keeps the window on screen while it is visible, then stores the resulting location, also
        /// while hidden or minimized.
        /// </summary>
        private void CustomWindow_LocationChanged(object sender, EventArgs e)
        {
            // Ensure the window is within the visible screen bounds
            if (WindowState != WindowState.Minimized && !isHide)
            {
                EnsureWindowIsVisible();
            }

            viewModel.UpdateWindowLocation(WindowLocation);
        }

        /// <summary>
        /// Left and top are fixed first, then right and bottom, so a window wider than the working
        /// area ends up aligned to the right edge. With a working area from 0 to 1920, Left 1800
        /// and Width 400, Left becomes 1520.
        /// </summary>
        private void EnsureWindowIsVisible()
        {
            var screen = WinForms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            var workingArea = screen.WorkingArea;

            if (Left < workingArea.Left)
            {
                Left = workingArea.Left;
            }
            if (Top < workingArea.Top)
            {
                Top = workingArea.Top;
            }
            if (Left + Width > workingArea.Right)
            {
                Left = workingArea.Right - Width;
            }
            if (Top + Height > workingArea.Bottom)
            {
                Top = workingArea.Bottom - Height;
            }
        }

        #endregion

        /// <summary>
        /// Shows a short balloon tip telling the user the app is still running in the tray; any
        /// failure is logged rather than thrown.
        /// </summary>
        void MinimizeToTray()
        {
            try
            {
                MyNotifyIcon.BalloonTipIcon = WinForms.ToolTipIcon.Info;
                MyNotifyIcon.BalloonTipText = "Double click on XTU icon to open. Right click on icon to exit";
                MyNotifyIcon.BalloonTipTitle = "XTU still running";
                MyNotifyIcon.ShowBalloonTip(100);
                PerfTuneCommon.Logging.LogInfo("Window is Minimized");
            }
            catch (Exception e)
            {
                PerfTuneCommon.Logging.LogError("Failed to notify user" + e);
            }
        }

        /// <summary>
        /// Returns null when the icon cannot be extracted, and logs the error.
        /// </summary>
        Icon IconFromFilePath(string p)
        {
            Icon result = null;
            try
            {
                result = System.Drawing.Icon.ExtractAssociatedIcon(p);
            }
            catch (Exception e)
            {
                Logging.LogError(e.ToString());
            }
            return result;
        }

        /// <summary>
        /// The tray Exit item: allows closing and queues the close through the shutdown path, which
        /// also hides the icon.
        /// </summary>
        private void Exit_Click(object sender, EventArgs e)
        {
            canClose = true;
            AppManager_OnShutdown();
            MyNotifyIcon.Visible = false;
        }

        /// <summary>
        /// Invoke runs the body synchronously on the UI thread. Setting Topmost and then clearing
        /// it brings the window to the front without keeping it above other windows; a window
        /// hidden to the tray is shown again and put back in the taskbar.
        /// </summary>
        private void Show_Click(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke((ThreadStart)delegate
            {
                this.Topmost = true;
                this.Focus();
                if (isHide == true)
                {
                    Show();
                    isHide = false;
                    ShowInTaskbar = true;
                    WindowState = WindowState.Normal;
                }
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }

                this.Topmost = false;
                PerfTuneCommon.Logging.LogInfo("XTU back as to Normal WindowState");
            });
        }

        /// <summary>
        /// The IDisplayWindow position members map straight to the base window's Left and Top.
        /// </summary>
        double IDisplayWindow.Left
        {
            get => base.Left;
            set => base.Left = value;
        }

        double IDisplayWindow.Top
        {
            get => base.Top;
            set => base.Top = value;
        }

        private void DisplayArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Caps the DAP width by the display area and the view model's maximum, but never below
        /// MinDapWidth. With DisplayArea 1200 wide and MaxDapWidth 900 the cap is min(735, 900) =
        /// 735; with DisplayArea 700 it would be 235, raised to a MinDapWidth of 300.
        /// </summary>
        private void DisplayColumnGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (layoutCompleted)
            {
                double maxDapWidth = Math.Min(DisplayArea.ActualWidth - 465, viewModel.MaxDapWidth);

                if (maxDapWidth < viewModel.MinDapWidth)
                {
                    maxDapWidth = viewModel.MinDapWidth;
                }

                DapColumn.MaxWidth = maxDapWidth;
                CalculateAvailableSpace(PrimaryGrid.ActualWidth);
            }
        }

        /// <summary>
        /// Opens the About window without an owner and without blocking this window.
        /// </summary>
        private void LogoButton_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new Views.Navigation.AboutWindow();
            aboutWindow.Show();
        }

        /// <summary>
        /// Ending a gutter splitter drag persists the new layout, but only after startup has
        /// finished.
        /// </summary>
        private void VerticalSplitter_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (layoutCompleted)
                viewModel.PersistWindowState();
        }

        private void DapSplitter_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (layoutCompleted)
                viewModel.PersistWindowState();
        }
    }
}
