/*
 * Code-behind for a user control that binds to a software update view model resolved from the IoC
 * container.
 */
using System.Windows;
using System.Windows.Controls;
using BravaRex.Common;
using PerfTune.ViewModels;
using PerfTune.Views;

namespace PerfTune.Views {
    public partial class SoftwareUpdateView : UserControl {
        private ISoftwareUpdateViewModel viewModel;
        public SoftwareUpdateView() {
            viewModel = IoC.Resolve<ISoftwareUpdateViewModel>();

            InitializeComponent();
            DataContext = viewModel;
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e) {
            // Opens the settings window as a modal dialog owned by the main window, giving it this
            // control's dispatcher.
            SettingsView managerWindow = new SettingsView();
            managerWindow.Initialize(new WpfDispatcher(this.Dispatcher));
            managerWindow.Owner = Application.Current.MainWindow;
            managerWindow.ShowDialog();
        }
    }
}
