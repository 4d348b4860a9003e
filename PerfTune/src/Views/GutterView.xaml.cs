using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PerfTune.Managers;
using PerfTune.ViewModels;

namespace PerfTune.Views {
    /// <summary>
    /// Control for displaying a LeftView and RightView with a splitter between
    /// </summary>
    public partial class GutterView : UserControl {
        private const int MinLeftColumnWidth = 400;
        private const int MinRightColumnWidth = 375;
        private const int ExpandButtonWidth = 10;
        private bool isLoaded = false;  // Set when the window load event has fired.

        private double lastGutterWidth;

        /// <summary>
        /// State key for whether the left column should be shown
        /// </summary>
        private const string LeftGutterKey = "GutterLeftVisible";

        /// <summary>
        /// State key for whether the right column should be shown
        /// </summary>
        private const string RightGutterKey = "GutterRightVisible";

        /// <summary>
        /// State key for the ratio of the left/right column. Only saved when the splitter is dragged.
        /// </summary>
        private const string LeftGutterRatioKey = "GutterLeftRatio";
        private const string RightGutterRatioKey = "GutterRightRatio";

        private GutterViewModel viewModel = null;
        private IStateManager stateManager;
        private IPrimaryDisplayViewModel primaryDisplayVM;

        private DispatcherTimer saveRatioTimer = new DispatcherTimer();
        /// <summary>
        /// Constructs the view containing two columns with a splitter in the middle
        /// </summary>
        public GutterView() {
            InitializeComponent();

            LeftExpandButton.Visibility = Visibility.Hidden;
            RightExpandButton.Visibility = Visibility.Hidden;

            viewModel = BravaRex.Common.IoC.Resolve<GutterViewModel>();
            primaryDisplayVM = BravaRex.Common.IoC.Resolve<IPrimaryDisplayViewModel>();
            DataContext = viewModel;

            if (DesignerManager.InteractiveMode) {
                // Set up the columns based on their visibility and ratio
                LeftColumn.Width = SetupGutter(LeftGutterKey, LeftGutterRatioKey);
                RightColumn.Width = SetupGutter(RightGutterKey, RightGutterRatioKey);

                // If the left is hidden, show the Show button
                if (LeftColumn.Width == new GridLength(0)) {
                    LeftExpandButton.Visibility = System.Windows.Visibility.Visible;
                }

                // If the right is hidden, show the Show button
                if (RightColumn.Width == new GridLength(0)) {
                    RightExpandButton.Visibility = System.Windows.Visibility.Visible;
                }

                saveRatioTimer.Tick += OnSaveRatioTimer_Tick;
                saveRatioTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

                // Seeds the comparison in Gutter_SizeChanged; before layout ActualWidth is
                // normally 0, so the first real layout counts as a change.
                lastGutterWidth = GutterGrid.ActualWidth;
            }
        }

        /// <summary>
        /// Set up the left or right gutter
        /// </summary>
        /// <param name="visibleKey">The state key used to find if it's hidden or shown</param>
        /// <param name="ratioKey">The state key used to find the ratio of the width shown</param>
        /// <returns>A GridLength that defines the width of the gutter</returns>
        private GridLength SetupGutter(string visibleKey, string ratioKey) {
            // Width zero means hidden; this stays the result only when the stored visibility
            // parses as false.
            GridLength gridLength = new GridLength(0); // Hidden

            stateManager = BravaRex.Common.IoC.Resolve<IStateManager>();
            string isVisibleString = stateManager.GetState(visibleKey);
            string ratioString = stateManager.GetState(ratioKey);
            var isVisible = true;
            // A missing or unparsable visibility value counts as visible, so a column is hidden
            // only by an explicit "False".
            if (bool.TryParse(isVisibleString, out isVisible) && !isVisible) {
                // Even if the SplitterColumn is collapsed, it still seems to take 5 pixels of space,
                // so I need to set the width so that it's not taking any space at all.
                SplitterColumn.Width = new GridLength(0);
            } else {
                gridLength = new GridLength(1, GridUnitType.Star); // Star by default
                // The ratio is parsed and saved with InvariantCulture, so it reads the same under
                // any culture; an unparsable value falls back to one star.
                if (double.TryParse(ratioString, NumberStyles.Float, CultureInfo.InvariantCulture, out double starValue)) {
                    // Zero or negative ratios are ignored, because a zero star column would vanish
                    // while still counted as visible.
                    if (starValue > 0) {
                        gridLength = new GridLength(starValue, GridUnitType.Star);
                    }
                }
            }

            return gridLength;
        }

        /// <summary>
        /// An event is raised when this control's actual size changes (in units of device-independent pixels).
        /// If the size of the gutter changes, it's probably due the the expander bar being resized, so we need to update
        /// the width of the columns.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Gutter_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Not sure why, but only setting an initial size does work, the form's positions do not scale. So the abnormal way we need to force scaling only when the 
            // width is actually changed.
            if (isLoaded == false || primaryDisplayVM.IsDisplayModeChanging() || primaryDisplayVM.PrimaryDisplayMode == DisplayMode.CompactGui) {
                return;
            }
            double gutterWidth = GutterGrid.ActualWidth; // Determine if the width actually changed
            // Re-running SetupGutter on every height-only change would throw away widths set by
            // dragging, so only a width change triggers it.
            if (!gutterWidth.Equals(lastGutterWidth)) {
                LeftColumn.Width = SetupGutter(LeftGutterKey, LeftGutterRatioKey);
                RightColumn.Width = SetupGutter(RightGutterKey, RightGutterRatioKey);
                lastGutterWidth = gutterWidth;
            }
        }

        /// <summary>
        /// If we're dragging the left side and the left side gets to a certain width, take it as an intent to hide the left side.
        /// </summary>
        private void LeftBorder_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Seems to be fired once when all loaded, so check for that and ignore it.
            if (isLoaded == false ||
                primaryDisplayVM.IsDisplayModeChanging() ||
                primaryDisplayVM.PrimaryDisplayMode == DisplayMode.CompactGui) {
                return;
            }

            // Dragging the left side below 400 pixels collapses it to the 10-pixel expand strip
            // instead of letting it shrink further.
            if (LeftBorder.ActualWidth < MinLeftColumnWidth) {
                // The button check makes the collapse run once per drag, since SizeChanged keeps
                // firing while the splitter is held.
                if (LeftExpandButton.Visibility == System.Windows.Visibility.Hidden) {
                    LeftColumn.Width = new GridLength(ExpandButtonWidth);
                    RightColumn.Width = new GridLength(1, GridUnitType.Star);
                    LeftExpandButton.Visibility = Visibility.Visible;
                    // Releasing capture ends the drag; otherwise the splitter would keep resizing
                    // the column that was just collapsed.
                    GutterSplitter.ReleaseMouseCapture();
                    // The hidden flag is written before the layout settles so a Gutter_SizeChanged
                    // in between reads it as hidden and does not restore the column.
                    stateManager.UpdateState(LeftGutterKey, "False"); // Prevents flashing.
                    ShowSplitter(false);
                    // The ratio is saved on the next timer tick, after layout has applied the
                    // collapsed widths to ActualWidth.
                    saveRatioTimer.Start();
                }
            }
        }

        /// <summary>
        /// If we're dragging the right side and the right side gets to a certain width, take it as an intent to hide the right side.
        /// This is when the right side is the SummaryView when we are in Thresholding mode.
        /// </summary>
        private void RightBorder_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Seems to be fired once when all loaded, so check for that and ignore it.
            if (isLoaded == false || primaryDisplayVM.IsDisplayModeChanging() || primaryDisplayVM.PrimaryDisplayMode == DisplayMode.CompactGui) {
                return;
            }

            // Same collapse rule as the left side, with a 375-pixel minimum for the right column.
            if (RightBorder.ActualWidth < MinRightColumnWidth) {
                if (RightExpandButton.Visibility == Visibility.Hidden) {
                    RightColumn.Width = new GridLength(ExpandButtonWidth);
                    LeftColumn.Width = new GridLength(1, GridUnitType.Star);
                    RightExpandButton.Visibility = Visibility.Visible;
                    GutterSplitter.ReleaseMouseCapture();
                    stateManager.UpdateState(RightGutterKey, "False"); // Prevents flashing
                    ShowSplitter(false);
                    saveRatioTimer.Start();
                }
            }
        }

        private void OnSaveRatioTimer_Tick(object sender, EventArgs e) {
            // Stopping first makes the timer one-shot; each Start queues exactly one save about
            // 100 ms later.
            saveRatioTimer.Stop();
            SaveRatio();
        }

        private void SaveRatio() {
            // Recalculate the ratio of the left and right side based on the new values and save
            double totalWidth = RightBorder.ActualWidth + 5 + LeftBorder.ActualWidth;
            double leftRatio = 0;
            // A collapsed or zero-width side keeps ratio 0, which SetupGutter treats as no ratio
            // and replaces with one star.
            if (LeftBorder.ActualWidth > 0) {
                // Example: left 600, right 395, total 1000 gives 0.6 and 0.4 after rounding to two
                // places.
                leftRatio = Math.Round(LeftBorder.ActualWidth / totalWidth, 2);
            }
            double rightRatio = 0;
            if (RightBorder.ActualWidth > 0) {
                rightRatio = Math.Round(RightBorder.ActualWidth / totalWidth, 2);
            }

            if (stateManager != null) {
                stateManager.UpdateState(LeftGutterRatioKey, leftRatio.ToString(CultureInfo.InvariantCulture));
                stateManager.UpdateState(RightGutterRatioKey, rightRatio.ToString(CultureInfo.InvariantCulture));
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Not an issue for 3.5 SP1")]
        private void LeftExpandButton_Click(object sender, RoutedEventArgs e) {
            // Half the grid less the 5-pixel splitter; expanding to half only works when that
            // still meets the left minimum.
            double sideWidth = GutterGrid.ActualWidth / 2 - 5;
            if (sideWidth >= MinLeftColumnWidth) {
                LeftColumn.Width = new GridLength(sideWidth);
                RightColumn.Width = new GridLength(1, GridUnitType.Star);
                ShowSplitter(true);
            } else {
                // When the window is too narrow for two columns, the left takes all but the expand
                // strip and the right is marked hidden.
                LeftColumn.Width = new GridLength(GutterGrid.ActualWidth - ExpandButtonWidth);
                RightColumn.Width = new GridLength(ExpandButtonWidth);
                stateManager.UpdateState(RightGutterKey, "False");
            }

            LeftExpandButton.Visibility = Visibility.Hidden;
            stateManager.UpdateState(LeftGutterKey, "True");

            saveRatioTimer.Start();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Non issue for 3.5SP1")]
        private void RightExpandButton_Click(object sender, RoutedEventArgs e) {
            double sideWidth = GutterGrid.ActualWidth / 2 - 5;
            // The right side is never reopened narrower than its 375-pixel minimum, even if the
            // left then gets less than half.
            if (sideWidth < MinRightColumnWidth) {
                sideWidth = MinRightColumnWidth;
            }
            RightColumn.Width = new GridLength(sideWidth);
            LeftColumn.Width = new GridLength(1, GridUnitType.Star);
            RightExpandButton.Visibility = Visibility.Hidden;
            ShowSplitter(true);

            if (stateManager != null) {
                stateManager.UpdateState(RightGutterKey, "True");
                // Resets both ratios to even halves; the timer save below then overwrites them
                // with the measured widths.
                stateManager.UpdateState(LeftGutterRatioKey, 0.5.ToString(CultureInfo.InvariantCulture));
                stateManager.UpdateState(RightGutterRatioKey, 0.5.ToString(CultureInfo.InvariantCulture));
            }

            saveRatioTimer.Start();
        }

        private void ShowSplitter(bool show) {
            if (show) {
                // Five pixels matches the constant assumed in SaveRatio's total width.
                SplitterColumn.Width = new GridLength(5);
            } else {
                SplitterColumn.Width = new GridLength(0);
            }
        }

        private void UserControl_SizeChanged(object sender, EventArgs e) {
            // Runs on every size change, so the display mode is rechecked as the control is
            // resized.
            viewModel.InitializeDisplayMode();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            isLoaded = true;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
        }

        private void GutterSplitter_IsMouseCapturedChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Fires both when a drag starts and when it ends; the save on release records the
            // final column widths.
            SaveRatio();
        }
    }
}
