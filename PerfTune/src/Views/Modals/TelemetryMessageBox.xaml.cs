/*
 * Telemetry consent dialog. PromptTelemetryMessageBox builds a fresh instance and shows it modally
 * only when that instance's view model says a prompt is needed. Checking a radio button passes its
 * Name to the view model and enables OK, and OK commits and closes only once the view model
 * confirms a selection.
 */
using System.Windows;
using StandardTheme;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModels;
using System.Windows.Controls;


namespace PerfTune.Views.Modals
{
    public partial class TelemetryMessageBox : CustomWindow, ITelemetryMessageBox
    {
        public TelemetryMessageBoxViewModel viewModel;

        public TelemetryMessageBox()
        {
            // The view model is resolved before InitializeComponent, so RadioButton_Checked finds
            // it set even if it is raised while the markup loads.
            viewModel = IoC.Resolve<TelemetryMessageBoxViewModel>();
            InitializeComponent();
            DataContext = viewModel;
            CloseDisable = false;
            CanEscapeClose = false;
        }

        public void PromptTelemetryMessageBox()
        {
            // The dialog is shown on a new instance, not on the one the method is called on, so
            // any instance can serve as the launcher.
            var teleMessagebox = new TelemetryMessageBox();
            if (teleMessagebox.viewModel.PromptTelemetryMessageBox()) { teleMessagebox.ShowDialog(); }
        }
        private void PrivacyPolicyLink_Click(object sender, RoutedEventArgs e)
        {
            viewModel.LaunchPrivacyPolicy();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.TeleViewModelRadioButtonSelected())
            {
                viewModel.OkButtonClick();
                Close();
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton radiobutton = sender as RadioButton;
            if (radiobutton != null)
            {
                // The button's Name is what the view model receives to record which option was
                // chosen.
                viewModel.RadioButtonChecked(radiobutton.Name);
                OkButton.IsEnabled = true;

            }
        }
    }
}
