/*
 * Keeps a shared ChartGrid resource sized to the rendered LineGrid, then asks the control's view
 * model to refresh whenever that grid is resized.
 */
using System.Windows;
using System.Windows.Controls;
using PerfTune.ViewModels;
using PerfTune.DataClasses;

namespace PerfTune.Views
{
    /// <summary>
    /// Interaction logic for ThermalZonesChart.xaml
    /// </summary>
    public partial class ThermalZonesChart : UserControl
    {
        public ThermalZonesChart()
        {
            InitializeComponent();
        }

        private void LineGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The as cast yields null when the resource is not a GridDimensions, and then nothing
            // is updated.
            GridDimensions chartBounds = this.FindResource("ChartGrid") as GridDimensions;
            if (chartBounds != null)
            {
                chartBounds.Width = this.LineGrid.ActualWidth;
                chartBounds.Height = this.LineGrid.ActualHeight;
                ThermalZonesChartViewModel model = this.DataContext as ThermalZonesChartViewModel;
                if (model != null)
                {
                    // Called only after both dimensions are written, so the refresh sees the new
                    // size.
                    model.Refresh();
                }
            }
        }
    }
}
