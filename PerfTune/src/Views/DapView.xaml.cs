using System.Windows;
using System.Windows.Controls;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModels;

namespace PerfTune.Views {
    /// <summary>
    /// Control for displaying the dynamic auto presets
    /// </summary>
    public partial class DapView : UserControl {
        private bool initialized = false;

        public DapView() {
            InitializeComponent();
        }

        /// <summary>
        /// The configuration's choice of the active and proposed columns, which the rows show.
        /// </summary>
        public IDapConfigurationManager Columns { get; } = IoC.Resolve<IDapConfigurationManager>();

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            if (!initialized) {
                initialized = true;
                // The side panel lists the dashboard's categories once it is first shown.
                var viewModel = new DapItemListViewModel();
                viewModel.Initialize();
                DataContext = viewModel;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            DapConfigurationView dapConfigView = new DapConfigurationView();
            // Owning the dialog to the main window keeps it centred over and above the app, and
            // ShowDialog blocks until it closes, so a second click cannot open another.
            dapConfigView.Owner = Application.Current.MainWindow;
            dapConfigView.ShowDialog();
        }
    }
}
