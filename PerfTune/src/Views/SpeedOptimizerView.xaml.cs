/*
 * Forwards the step 1 and step 3 benchmark clicks and the stop click to an IoC-resolved
 * IBenchmarking. Runs are tagged with this view's own source string instead of the AdvancedView
 * default.
 */
using System.Windows;
using System.Windows.Controls;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModels;

namespace PerfTune.Views
{
    /// <summary>
    /// The speed optimizer page: a benchmark before, the optimizer itself, and a benchmark after.
    /// </summary>
    public partial class SpeedOptimizerView : UserControl, ISpeedOptimizerBenchmarking
    {
        /// <summary>
        /// Passed as MultipleRun's source, so these runs carry a different source from the
        /// AdvancedView default.
        /// </summary>
        private const string Source = "SpeedOptimizer";
        /// <summary>
        /// Null unless DesignerManager.InteractiveMode held at construction; every handler calls it
        /// directly.
        /// </summary>
        private IBenchmarking viewModel;

        public SpeedOptimizerView()
        {
            InitializeComponent();
            if (DesignerManager.InteractiveMode)
            {
                viewModel = IoC.Resolve<IBenchmarking>();
                DataContext = viewModel;
            }
        }

        private void RunStep1_Click(object sender, RoutedEventArgs e)
        {
            viewModel.MultipleRun(BenchmarkMode.NoviceStep1, Source);
        }

        private void RunStep3_Click(object sender, RoutedEventArgs e)
        {
            viewModel.MultipleRun(BenchmarkMode.NoviceStep3, Source);
        }

        private void StopBenchmark_Click(object sender, RoutedEventArgs e)
        {
            viewModel.StopBench();
        }
    }
}
