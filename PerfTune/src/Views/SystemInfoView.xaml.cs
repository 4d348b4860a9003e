/*
 * Code-behind for a system information control that creates its own view model and initializes it
 * only in interactive mode. Clicking the logo opens a modal About window. The help link opens the
 * "AboutXtu" topic. The overclocking and XTU links open an online link when the link manager
 * reports an internet connection, and otherwise fall back to the same local "AboutXtu" help topic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BravaRex.Common;
using BravaRex.Core.Client;
using PerfTune.Managers;
using PerfTune.ViewModels.SystemInfo;
using PerfTune.Views.Navigation;

namespace PerfTune.Views {
    public partial class SystemInfoView : UserControl {
        /// <summary>
        /// The view model is created directly rather than resolved from the container, so the
        /// DataContext is set even in the designer. Only Initialize is skipped there.
        /// </summary>
        private SystemInfoViewModel viewModel = new SystemInfoViewModel();
        private IClientLibrary clientLibrary = IoC.Resolve<IClientLibrary>();

        public SystemInfoView() {
            InitializeComponent();
            DataContext = viewModel;

            if (DesignerManager.InteractiveMode) viewModel.Initialize();
        }

        private void Logo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // The lock on this control is held for as long as the modal About window stays open,
            // because ShowDialog does not return until that window closes.
            lock (this) {
                AboutWindow about = new AboutWindow();
                about.Owner = Application.Current.MainWindow;
                about.ShowDialog();
            }
        }

        private void HelpLink_Click(object sender, RoutedEventArgs e)
        {
            IHelpManager helpMgr = IoC.Resolve<IHelpManager>();
            helpMgr.ShowHelp("AboutXtu");
        }

        private void OverclockingLink_Click(object sender, RoutedEventArgs e)
        {
            ILinkManager linkMgr = IoC.Resolve< ILinkManager>();
            // A missing link manager counts as having no connection, so the click falls back to
            // local help. The help manager is null-checked as well.
            var hasConnection = linkMgr != null && linkMgr.CheckInternetConnection();
            if (hasConnection)
            {
                linkMgr.ShowLink("Overclocking");
            }
            else
            {
                var helpMgr = IoC.Resolve<IHelpManager>();
                if(helpMgr != null)
                {
                    helpMgr.ShowHelp("AboutXtu");
                }
            }
        }

        private void XTULink_Click(object sender, RoutedEventArgs e)
        {
            ILinkManager linkMgr = IoC.Resolve<ILinkManager>();
            // Unlike the overclocking link, this handler calls the link manager and the help
            // manager without checking them for null.
            var hasConnection = linkMgr.CheckInternetConnection();
            if (hasConnection)
            {
                linkMgr.ShowLink("XTU");
            }
            else
            {
                IHelpManager helpMgr = IoC.Resolve<IHelpManager>();
                helpMgr.ShowHelp("AboutXtu");
            }
        }
    }
}
