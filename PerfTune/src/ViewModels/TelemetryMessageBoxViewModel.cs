using System;
using BravaRex.Common.Interfaces;
using PerfTune.Managers;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// Decides whether the usage data consent prompt appears and stores the user's answer.
    /// </summary>
    public class TelemetryMessageBoxViewModel : ViewModelBase<TelemetryMessageBoxViewModel>
    {
        private ITelemetryMessageViewModel teleViewModel;
        private IProcessLaunchLibrary processLauncher;
        private SettingsViewModel setViewModal;
        private IStateManager stateManager;

        public TelemetryMessageBoxViewModel()
        {
            // All of these are resolved when the object is built, so they must be registered in
            // the container before this is constructed.
            stateManager = BravaRex.Common.IoC.Resolve<IStateManager>();
            setViewModal = BravaRex.Common.IoC.Resolve<SettingsViewModel>();
            teleViewModel = BravaRex.Common.IoC.Resolve<ITelemetryMessageViewModel>();
            processLauncher = BravaRex.Common.IoC.Resolve<IProcessLaunchLibrary>();
        }

        private string telemetryMessage;

        /// <summary>
        /// Set when the prompt is due, after the window has bound to this view model, so it notifies.
        /// </summary>
        public string TelemetryMessage
        {
            get { return telemetryMessage; }
            set
            {
                telemetryMessage = value;
                NotifyPropertyChanged(p => p.TelemetryMessage);
            }
        }

        public bool PromptTelemetryMessageBox()
        {
            TelemetryMessage = teleViewModel.TelemetryInfoMessage;

            // if the popup is enabled and the user hasn't seen it before, show it.
            // If the user has seen it before and telemetry preference has already been set, do not show it.
            if ((stateManager.GetBoolState(teleViewModel.PopupEnableKey) ?? true) && (!setViewModal.TelemetryEnabled))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void LaunchPrivacyPolicy()
        {
            processLauncher.LaunchUriProcess(new Uri("https://www.vendor.example/privacy"));
        }

        public bool TeleViewModelRadioButtonSelected()
        {
            // if no radio button has been selected the OK button should be disabled until the user makes a selection
            if (teleViewModel.RadioButtonSelected != string.Empty)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void OkButtonClick()
        {
            // Only these two names change the consent value. Any other selection leaves it
            // untouched, but the popup is still turned off below.
            if (teleViewModel.RadioButtonSelected == "Radio_Button_Yes")
            {
                teleViewModel.UpdateState(teleViewModel.TelemetryEnableKey, true);
            }
            else if (teleViewModel.RadioButtonSelected == "Radio_Button_No")
            {
                teleViewModel.UpdateState(teleViewModel.TelemetryEnableKey, false);
            }

            // Whatever the choice, the popup should be disabled for future runs.
            teleViewModel.UpdateState(teleViewModel.PopupEnableKey, false);
            teleViewModel.DontShowEnabled = true; // lets the settings button know that telemetry info has been seen in the overclocking tab UI, badge doesn't need to show on Telemetry setting
        }

        /// <summary>
        /// The names compared in OkButtonClick are "Radio_Button_Yes" and "Radio_Button_No".
        /// </summary>
        public void RadioButtonChecked(string name)
        {
            teleViewModel.RadioButtonSelected = name;
        }
    }
}
