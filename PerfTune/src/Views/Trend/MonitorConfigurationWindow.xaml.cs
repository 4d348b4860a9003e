/*
 * Creates its own MonitorConfigurationViewModel on this window's Dispatcher and forwards the
 * select-all, select-none and revert clicks to it.
 */
using System.Windows;
using PerfTune.ViewModels;
using StandardTheme;

namespace PerfTune.Views.Trend
{
    /// <summary>
    /// Chooses the monitors shown, their order, colours, font size and temperature units.
    /// </summary>
    public partial class MonitorConfigurationWindow : CustomWindow
    {
        private readonly MonitorConfigurationViewModel viewModel;

        public MonitorConfigurationWindow()
        {
            InitializeComponent();
            // Dispatcher here is the window's own WPF Dispatcher, which is available once the base
            // constructor has run.
            viewModel = new MonitorConfigurationViewModel(Dispatcher);
            // Initialize runs before DataContext is assigned, so bindings first evaluate against
            // an initialized view model.
            viewModel.Initialize();
            DataContext = viewModel;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SelectAll();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SelectNone();
        }

        private void Revert_Click(object sender, RoutedEventArgs e)
        {
            viewModel.RevertToDefaults();
        }
    }
}
