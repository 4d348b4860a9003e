/*
 * Code-behind that forwards run, stop and compare-online clicks to an IBenchmarking view model
 * resolved from IoC. Runs use the Legacy mode and the AdvancedView source.
 */
using System.Windows;
using System.Windows.Controls;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModels;

namespace PerfTune.Views
{
    /// <summary>
    /// Runs the selected benchmark and shows its score, frequencies and temperature.
    /// </summary>
    public partial class BenchmarkingView : UserControl
    {
        /// <summary>
        /// Assigned only in interactive mode; the click handlers call it directly, so they rely on
        /// that.
        /// </summary>
        private IBenchmarking viewModel;

        public BenchmarkingView()
        {
            InitializeComponent();
            if (DesignerManager.InteractiveMode)
            {
                viewModel = IoC.Resolve<IBenchmarking>();
                DataContext = viewModel;
            }
        }

        private void RunBenchmark_Click(object sender, RoutedEventArgs e)
        {
            viewModel.MultipleRun(BenchmarkMode.Legacy, "AdvancedView");
        }

        private void StopBenchmark_Click(object sender, RoutedEventArgs e)
        {
            viewModel.StopBench();
        }

        private void CompareOnline_Click(object sender, RoutedEventArgs e)
        {
            // Hands this view model to ProfilesView's static CompareOnline.
            ProfilesView.CompareOnline(viewModel);
        }
    }
}
