using System;
using System.Diagnostics;
using System.IO;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.ViewModels;
using PerfTuneCommon;
using StandardTheme;

namespace PerfTune.Views
{
    /// <summary>
    /// The application's settings. Step sizes are committed and a changed colour theme is stored
    /// when the window closes; the theme takes effect at the next start, and the application
    /// records the change when it exits.
    /// </summary>
    public partial class SettingsView : CustomWindow
    {
        private SettingsViewModel viewModel;

        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>Callers hand the dispatcher in; the settings view model needs none.</summary>
        public void Initialize(IViewModelDispatcher viewModelDispatcher)
        {
            viewModel = IoC.Resolve<SettingsViewModel>();
            DataContext = viewModel;
        }

        private void ViewLog_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Directory.Exists(FileSystemCommon.XtuLogDataDirectory))
            {
                Process.Start(FileSystemCommon.XtuLogDataDirectory);
            }
        }

        private void SettingsView_Closed(object sender, EventArgs e)
        {
            viewModel.UserChangedStep = true;
            var theme = viewModel.DarkThemeSelected ? UI_THEME.INTEL_THEME_DARK : UI_THEME.INTEL_THEME_LIGHT;
            if (viewModel.ThemeSwitchButtonsEnabled && theme != SettingsViewModel.activeTheme)
            {
                SettingsViewModel.activeTheme = theme;
                SettingsViewModel.SetColorThemeRegistry(theme);
            }
        }
    }
}
