/*
 * Code-behind for the monitoring panel: it resolves the monitors view model from the IoC container
 * and passes button clicks on to it, to navigation, or to configuration dialogs. Before file
 * logging starts, it adds up the sizes of the log folder's files and, past a byte threshold, may
 * offer to delete the whole folder. Both file-system actions catch every exception and log a
 * warning, and opening the folder also shows a message box. Handlers that use the view model
 * depend on the constructor having resolved it, which it does only in interactive mode.
 */
using System;
using System.IO;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

using PerfTune.Managers;
using PerfTune.Utilities;
using BravaRex.Common;
using PerfTune.ViewModels;
using PerfTune.Views.Trend;
using System.Windows.Interop;

namespace PerfTune.Views
{
    public partial class MonitorView : UserControl
    {
        /// <summary>
        /// Stays null unless the constructor runs in interactive mode.
        /// </summary>
        private IMonitorsViewModel viewModel;
        /// <summary>
        /// Byte limit for the summed file lengths. With 2000000000, a folder of 2,100,000,000 bytes
        /// triggers the prompt, while exactly 2000000000 does not, because the test is strictly
        /// greater.
        /// </summary>
        private long directorySizeCheckThreshold = 2000000000;

        public MonitorView()
        {
            if (DesignerManager.InteractiveMode)
            {
                viewModel = IoC.Resolve<IMonitorsViewModel>();
                // The dispatcher is handed over before Initialize, and DataContext is set before
                // InitializeComponent so the view model is in place while the XAML loads.
                viewModel.SetDispatcher(Dispatcher);
                viewModel.Initialize();
                DataContext = viewModel;
            }

            InitializeComponent();
        }

        private void SelectionChanged_Handler(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Totals only the folder's top-level files, since GetFiles with a pattern does not
        /// recurse. It prompts only while promptDeleteLogOption is on. Yes deletes the folder and
        /// everything under it and disables viewing the log. Any exception, even from reading one
        /// file's length, is logged and swallowed, so the caller carries on.
        /// </summary>
        private void DeleteMonitorLog()
        {
            try
            {
                long monitorLogLocalSize = 0;

                // A missing folder leaves the total at 0, so no prompt appears.
                if (Directory.Exists(FileSystemCommon.XtuMonitorLogsDirectory))
                {
                    string[] monitoringFiles = Directory.GetFiles(FileSystemCommon.XtuMonitorLogsDirectory, "*.*");

                    foreach (string monitoringFile in monitoringFiles)
                    {
                        FileInfo finfo = new FileInfo(monitoringFile);

                        monitorLogLocalSize += finfo.Length;
                    }
                }

                if (viewModel.promptDeleteLogOption && monitorLogLocalSize > directorySizeCheckThreshold)
                {
                    IInputManager inputManager = IoC.Resolve<IInputManager>();
                    IMessageBox msgbox = IoC.Resolve<IMessageBox>();
                    bool? dialogResult = inputManager.MessageBoxYesNo(
                        msgbox,
                        "Clean Monitor Logs",
                        "Your Monitor Log folder looks full. Do you want to clean it before continuing?",
                        "Yes",
                        "No",
                        false
                        );
                    // A null result (dialog dismissed) falls to the else branch like No, so
                    // prompting is turned off as well.
                    if (dialogResult == true)
                    {
                        Directory.Delete(FileSystemCommon.XtuMonitorLogsDirectory, true);
                        viewModel.IsViewLogEnabled = false;
                    }
                    else
                    {
                        viewModel.promptDeleteLogOption = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to Delete Monitor Log Location : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// The folder is opened only when it exists and SecurityCheck does not report it as a
        /// symbolic link. Otherwise viewing is disabled and the user is told to run file logging
        /// first.
        /// </summary>
        private void LogFolderLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SecurityCheck securityCheck = new SecurityCheck();

                // Open the File Logging Directory to view the contents
                if (Directory.Exists(FileSystemCommon.XtuMonitorLogsDirectory) && !securityCheck.IsDirectorySymlink(FileSystemCommon.XtuMonitorLogsDirectory))
                {
                    Process.Start(FileSystemCommon.XtuMonitorLogsDirectory);
                }
                else
                {
                    viewModel.IsViewLogEnabled = false;
                    Log.LogWarning("Failed to open Monitor Log Directory as it does not exist.");
                    IInputManager inputManager = IoC.Resolve<IInputManager>();
                    IMessageBox msgbox = IoC.Resolve<IMessageBox>();
                    inputManager.MessageBoxOk(
                        msgbox,
                        "File Logging",
                        "Monitor Log Directory does not exist. Please ensure File Logging has been run at least once.",
                        "OK",
                        "FileLoggingDirectoryDoesntExistMessage"
                        );
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to Open Monitor Log Location : {0}", ex.ToString());
                IInputManager inputManager = IoC.Resolve<IInputManager>();
                IMessageBox msgbox = IoC.Resolve<IMessageBox>();

                inputManager.MessageBoxOk(
                    msgbox,
                    "File Logging",
                    "Failed to Open Monitor Log Location",
                    "OK",
                    "FileLoggingDirectoryFailedMessage"
                );
            }
        }
        /// <summary>
        /// The toggle is decided by comparing the button's current content with the view model's
        /// StopLogging value: a match stops logging, anything else runs the size check and then
        /// starts. The sender is cast directly, so it must be a Button.
        /// </summary>
        private void Logging_Click(Object Sender_, RoutedEventArgs e)
        {
            Button button = (Button)Sender_;

            // stop logging 
            if (button.Content.Equals(viewModel.StopLogging))
            {
                viewModel.IsMonitorLoggingActive = false;
               
            }
            else
            {
                // if directory size is too large, prompt user to delete log before proceeding with logging.
                DeleteMonitorLog();

                // start the live logging
                viewModel.IsMonitorLoggingActive = true;
            }

        }

        /// <summary>
        /// An actual width of exactly 10 counts as the collapsed sensor tab. Any other width
        /// un-collapses only if the view model currently reports collapsed. Widths 10, 300, 310
        /// give calls true, false, then none.
        /// </summary>
        private void MonitorView_SizeChange(object sender, SizeChangedEventArgs e)
        {
            Log.LogImportant(string.Format(
                                            "MonitorView width {0}",
                                            this.ActualWidth
                                            ));

            // Check if this is the minimum sensor tab width
            if (this.ActualWidth == 10)
            {
                viewModel.OnViewCollapseState(true);
            }
            else if (viewModel.IsViewCollapsed)
            {
                viewModel.OnViewCollapseState(false);
            }
        }

        private void CompactViewButton_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<IPrimaryDisplayViewModel>().ChangeView(CurrentView.CompactView);
            TogglePopupButton.IsChecked = false;
        }

        private void ConfigureMonitorsButton_Click(object sender, RoutedEventArgs e)
        {
            MonitorConfigurationWindow monitorConfigurationWindow = new MonitorConfigurationWindow();
            // Owning the dialog by the main window keeps it above that window, and ShowDialog
            // blocks this handler until the dialog closes.
            monitorConfigurationWindow.Owner = Application.Current.MainWindow;
            monitorConfigurationWindow.ShowDialog();
        }

        private void ConfigureTrendsButton_Click(object sender, RoutedEventArgs e)
        {
            TrendConfigWindow trendConfigWindow = new TrendConfigWindow();
            trendConfigWindow.Owner = Application.Current.MainWindow;
            trendConfigWindow.ShowDialog();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<INavigationViewModel>().ShowXtuSettings(this.Dispatcher);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<INavigationViewModel>().ShowHelp();
        }

        private void BugButton_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<INavigationViewModel>().ShowBugReporting();
        }
    }
}
