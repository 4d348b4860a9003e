namespace PerfTune.Views {
    using PerfTune.Managers;
    using PerfTune.ViewModels;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Primary control for performing overclocking and undervolting.
    /// Contains the section navigation controls and the tuning methodology definition area.
    /// </summary>
    public partial class ManualTuneView : UserControl {
        /// <summary>
        /// The view model is created with the control, even when it is never initialized or bound.
        /// </summary>
        private ManualTuneViewModel viewModel = new ManualTuneViewModel();

        /// <summary>
        /// Constructs the overclocking/undervolting supervision control
        /// </summary>
        public ManualTuneView() {
            InitializeComponent();
            // Outside interactive mode, such as the designer, the view model is neither
            // initialized nor bound, so bindings stay empty.
            if (DesignerManager.InteractiveMode) {
                viewModel.Initialize();
                DataContext = viewModel;
            }
        }

        private void CancelDCTuning_Click(object sender, RoutedEventArgs e) {
        }

        private void DoneDCTuning_Click(object sender, RoutedEventArgs e) {
        }

        private void CancelACTuning_Click(object sender, RoutedEventArgs e) {
        }

        private void DoneACTuning_Click(object sender, RoutedEventArgs e) {
        }

        private void DisableSwitching_Click(object sender, RoutedEventArgs e) {
        }

        private void RightBorder_SizeChanged(object sender, SizeChangedEventArgs e) {
        }
    }
}
