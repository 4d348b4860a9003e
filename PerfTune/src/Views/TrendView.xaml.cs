/*
 * Code-behind for a trend chart control that builds its own trend view model and binds its monitor
 * buttons to a separately resolved monitors view model. Size changes of the line grid and of the
 * legend items are passed to the trend view model, so it can lay out the chart and decide whether
 * the legend must scroll. The remaining buttons switch to the compact view, open modal
 * configuration windows owned by the main window, or hand settings, help and bug reporting to the
 * navigation view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModels;
using PerfTune.ViewModels.Trend;
using PerfTune.Views.Trend;

namespace PerfTune.Views{
    public partial class TrendView : UserControl{
        #region Constructors and Private Variables
        private TrendViewModel viewModel;
        private IMonitorsViewModel monitorsVM;

        public TrendView(){
            // The view model is always created, so the size handlers can call it even in the
            // designer. It is initialized and bound only in interactive mode.
            viewModel = new TrendViewModel();
            if (DesignerManager.InteractiveMode)
            {
                viewModel.Initialize();
                DataContext = viewModel;
            }

            InitializeComponent();

            // If resolving the monitors view model throws, the error is logged and the control
            // still loads with monitorsVM left null.
            try{
                monitorsVM = IoC.Resolve<IMonitorsViewModel>();
                MonitorButtons.DataContext = monitorsVM;
            } catch (Exception ex){
                Log.LogError(String.Format("Failed to get MonitorsViewModel reference.\n{0}", ex));
            }
        }
        #endregion

        #region Properties
        public int LegendWidth {
            get;
            set;
        }

        public double ViewLine {
            get;
            set;
        }

        public Thickness FlyoutMargin {
            get;
            set;
        }
        #endregion

        #region Event Handlers
        private void LineGrid_SizeChanged(object sender, SizeChangedEventArgs e){
            viewModel.UpdateControlDimensions(LineGrid.ActualWidth, LineGrid.ActualHeight);
        }

        private void DurationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e){
        }

        private void ItemsControl_SizeChanged(object sender, SizeChangedEventArgs e){
            var typeFromURI = sender as FrameworkElement;
            if (typeFromURI != null) {
                double height = typeFromURI.ActualHeight;
                
                // The legend scrolls only when its items are taller than the scroller. For
                // example, items 300 high in a 250-high scroller set the flag to true, while equal
                // heights set it to false.
                if (height > LegendScroller.ActualHeight) {
                    viewModel.IsLegendScrollRequired = true;
                }
                else { 
                    viewModel.IsLegendScrollRequired = false; 
                }
            }
        }

        private void CompactViewButton_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<IPrimaryDisplayViewModel>().ChangeView(CurrentView.CompactView);
            //Close the popup menu
            TogglePopupButton.IsChecked = false;
        }

        private void ConfigureMonitorsButton_Click(object sender, RoutedEventArgs e)
        {
            MonitorConfigurationWindow msw = new MonitorConfigurationWindow();
            msw.Owner = Application.Current.MainWindow;
            msw.ShowDialog();
        }

        private void ConfigureTrendsButton_Click(object sender, RoutedEventArgs e)
        {
            TrendConfigWindow tcw = new TrendConfigWindow();
            tcw.Owner = Application.Current.MainWindow;
            tcw.ShowDialog();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The settings request carries this control's dispatcher.
            IoC.Resolve<INavigationViewModel>().ShowXtuSettings(this.Dispatcher);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e){
            IoC.Resolve<INavigationViewModel>().ShowHelp();
        }

        private void BugButton_Click(object sender, RoutedEventArgs e){
            IoC.Resolve<INavigationViewModel>().ShowBugReporting();
        }
        #endregion
    }
}
