/*
 * Code-behind for a stress test control that resolves its view model, wires it up and binds to it
 * only when the designer manager reports interactive mode. A help link opens the "StressTest" help
 * topic.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.Models;
using PerfTune.Utilities;
using PerfTune.ViewModels;

namespace PerfTune.Views {
    public partial class StressTestView : UserControl {
        private IStressTest viewModel;

        public StressTestView() {
            InitializeComponent();

            if (DesignerManager.InteractiveMode) {
                viewModel = IoC.Resolve<IStressTest>();
                // The dispatcher is handed over before Initialize runs.
                viewModel.SetDispatcher(Dispatcher);
                viewModel.Initialize();

                DataContext = viewModel;
            }
        }

        private void HelpLink_Click(object sender, RoutedEventArgs e) {
            IHelpManager helpMgr = IoC.Resolve<IHelpManager>();
            helpMgr.ShowHelp("StressTest");
        }

    }
}
