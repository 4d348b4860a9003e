/*
 * Code-behind for a navigation control. Only in interactive mode does it resolve an
 * INavigationViewModel from the IoC container, initialize it and make it the DataContext. Its
 * click handlers pass settings, help and bug-report requests to that model.
 */
using PerfTune.Managers;
using System.Windows;
using System.Windows.Controls;

namespace PerfTune
{
    public partial class NavigationView : UserControl
    {
        private INavigationViewModel viewModel;

        public NavigationView()
        {
            InitializeComponent();
            if (DesignerManager.InteractiveMode)
            {
                viewModel = BravaRex.Common.IoC.Resolve<INavigationViewModel>();
                viewModel.Initialize();
                this.DataContext = viewModel;
            }
        }

        /// <summary>
        /// Resolved anew from the container on each read instead of being kept in a field.
        /// </summary>
        private static ViewModels.IPrimaryDisplayViewModel PrimaryDisplayViewModel => BravaRex.Common.IoC.Resolve<ViewModels.IPrimaryDisplayViewModel>();

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ShowXtuSettings(Dispatcher);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.ShowHelp();
        }

        private void BugButton_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.ShowBugReporting();
        }
    }
}
