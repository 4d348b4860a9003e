/*
 * Logs when the panel is created, then on the first Loaded event builds and initializes its view
 * model and makes it the data context, so bindings resolve only after loading.
 */
namespace PerfTune.Views {
    using PerfTune.ViewModels;
    using PerfTuneCommon;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ManualTuningControlsPanel.xaml
    /// </summary>
    public partial class ManualTuningControlsPanel : UserControl {
        ManualTuningControlsPanelViewModel viewModel;

        public ManualTuningControlsPanel() {
            Logging.LogInfo("Creating Controls Panel");
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            // Loaded can fire again when the panel re-enters the visual tree; the null check keeps
            // the first view model and skips a second Initialize.
            if (viewModel == null) {
                Logging.LogInfo("Controls Panel Loaded");

                viewModel = new ManualTuningControlsPanelViewModel();
                viewModel.Initialize();
                DataContext = viewModel;
            }
        }
    }
}
