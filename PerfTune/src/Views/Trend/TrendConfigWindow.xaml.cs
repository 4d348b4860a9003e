/*
 * Code-behind for the trend configuration window: it builds its own view model, initializes it,
 * binds it as DataContext, and turns the two selection buttons into SelectAll(true) and
 * SelectAll(false).
 */
using System.Windows;
using PerfTune.ViewModels.Trend;
using StandardTheme;

namespace PerfTune.Views.Trend
{
    /// <summary>
    /// Chooses the graphs drawn in the trend view, their order and colours.
    /// </summary>
    public partial class TrendConfigWindow : CustomWindow
    {
        private readonly TrendConfigurationViewModel viewModel = new TrendConfigurationViewModel();

        public TrendConfigWindow()
        {
            InitializeComponent();
            // Initialize runs before DataContext is set, so the first binding pass already sees
            // the initialized model.
            viewModel.Initialize();
            DataContext = viewModel;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SelectAll(true);
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SelectAll(false);
        }
    }
}
