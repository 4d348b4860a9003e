/*
 * Code-behind for a compact view that takes its CompactGuiViewModel from the DataContext and binds
 * a separately resolved IBenchmarking model to the benchmarking panels. The benchmark buttons
 * start a multi-run benchmark or stop it through that model. Loaded gauges are wired to their
 * monitor view models. Settings, help, bug-report and display-mode buttons resolve shared view
 * models from the IoC container on each click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PerfTune.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace PerfTune.Views
{
    public partial class CompactGuiView : UserControl
    {
        private CompactGuiViewModel vm;
        private IBenchmarking benchmarkVM;

        public CompactGuiView()
        {
            InitializeComponent();
            // This is read after InitializeComponent so that any DataContext set in the XAML is
            // already present. A DataContext of another type makes this explicit cast throw.
            this.vm = (CompactGuiViewModel)this.DataContext;
            this.benchmarkVM = BravaRex.Common.IoC.Resolve<IBenchmarking>();
            // Both containers get the benchmarking model explicitly, so their bindings do not
            // inherit the compact view model.
            this.BenchmarkingContainer.DataContext = this.benchmarkVM;
            this.BenchmarkGrid.DataContext = this.benchmarkVM;
        }

        /// <summary>
        /// Hands each gauge to its monitor's view model, which colours it, and labels it with the
        /// view model's reading.
        /// </summary>
        private void Gauge_Loaded(object sender, RoutedEventArgs e)
        {
            var gauge = (LiveCharts.Wpf.Gauge)sender;
            var monitor = gauge.DataContext as GaugeMonitorViewModel;
            // Gauges whose DataContext is not a GaugeMonitorViewModel are left untouched.
            if (monitor != null)
            {
                monitor.UiLoaded(gauge);
                gauge.LabelFormatter = monitor.FormatGaugeLabel;
            }
        }

        public void RunBenchmark_Click(object sender, RoutedEventArgs e)
        {
            benchmarkVM.MultipleRun(global::PerfTune.ViewModels.BenchmarkMode.NoviceStep3, "CompactView");
        }

        public void StopBenchmark_Click(object sender, RoutedEventArgs e)
        {
            benchmarkVM.StopBench();
        }

        private void CompareOnline(object sender, RoutedEventArgs e)
        {
            ProfilesView.CompareOnline(benchmarkVM);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            BravaRex.Common.IoC.Resolve<INavigationViewModel>().ShowXtuSettings(Dispatcher);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            BravaRex.Common.IoC.Resolve<INavigationViewModel>().ShowHelp();
        }

        private void BugButton_Click(object sender, RoutedEventArgs e)
        {
            BravaRex.Common.IoC.Resolve<INavigationViewModel>().ShowBugReporting();
        }

        private void MonitorsOnlyButton_Click(object sender, RoutedEventArgs e)
        {
            BravaRex.Common.IoC.Resolve<IPrimaryDisplayViewModel>().ChangeDisplayMode(DisplayMode.MonitorsOnly);
            this.TogglePopupButton.IsChecked = false;
        }
    }
}
