using System.Windows;
using System.Windows.Controls;
using PerfTune.Managers;
using PerfTune.ViewModels;

namespace PerfTune.Views
{
    /// <summary>
    /// The voltage/frequency curve page: scans the curve and lets the points' voltage offsets be
    /// tuned on the chart.
    /// </summary>
    public partial class VFCurveView : UserControl, IVFCurve
    {
        private VFCurveTuningViewModel viewModel;

        public VFCurveView()
        {
            InitializeComponent();
            if (DesignerManager.InteractiveMode)
            {
                viewModel = new VFCurveTuningViewModel();
                // The chart's series exist once the chart is handed over; the binding then reads them.
                viewModel.InitializeChart(Chart);
                DataContext = viewModel;
            }
        }

        private void StartDefaultScan_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ExecuteVFCurveScan(true);
        }

        private void CancelDefaultScan_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CancelVFCurveScan(true);
        }

        private void StartUpdatedScan_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ExecuteVFCurveScan(false);
        }

        private void CancelUpdatedScan_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CancelVFCurveScan(false);
        }
    }
}
