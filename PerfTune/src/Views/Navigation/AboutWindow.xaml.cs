/*
 * Code-behind that binds to an AboutWindowViewModel it creates itself. The licence link click goes
 * to the view model, and OK closes the window.
 */
using System.Windows;
using PerfTune.ViewModels;
using StandardTheme;

namespace PerfTune.Views.Navigation
{
    /// <summary>
    /// Shows the client and service versions and opens the licence agreement.
    /// </summary>
    public partial class AboutWindow : CustomWindow
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the view model already exists
        /// when DataContext is set.
        /// </summary>
        private readonly AboutWindowViewModel viewModel = new AboutWindowViewModel();

        public AboutWindow()
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void EulaLink_Click(object sender, RoutedEventArgs e)
        {
            viewModel.EULALinkClick();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
