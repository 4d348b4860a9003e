/*
 * Holds one row of auto-tune progress: the latest state, message, tuning value, speed and stress
 * timing for a single step number. AddStep merges each progress report for the step,
 * UpdateStressProgress moves the stress timing, and the owner sets SessionComplete when the run
 * ends. StepPassed and StepCancelled are computed from the stress state, so AddStep raises their
 * notifications by hand. The propose button reaches ButtonClick, which forwards the row's session,
 * step and value to the IAutoTuneProfileCallback given at construction.
 */
namespace PerfTune.ViewModels.AutoTuning
{
    using System.Globalization;
    using System.Windows;
    using BravaRex.Common;
    using BravaRex.Core.Client.AutoTuning;
    using BravaRex.Core.Client.StressTesting;
    using PerfTune.ViewModelHelpers;

    public class AutoTuneProgressViewModel : ViewModelBase<AutoTuneProgressViewModel>, IButtonViewModel
    {
        /// <summary>
        /// Attached bool property whose change callback is ButtonViewModelHandler.Callback;
        /// GetButtonHandler and SetButtonHandler below are its accessors.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(AutoTuneProgressViewModel), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));
        private string message;
        private AutoTuneStep step;
        private decimal tuningValue;
        private bool sessionComplete;
        private AutoTuneState state;
        private int stressDuration;
        private int elapsedDuration;
        private StressTestState stressState;
        /// <summary>
        /// Stays empty unless the owner assigns it; the owner's AddProgress sets it only on the
        /// first row.
        /// </summary>
        private string proposeAutomationId = string.Empty;
        private IAutoTuneProfileCallback autoTuneCallback;
        private string displaySpeed = string.Empty;

        public AutoTuneProgressViewModel(IAutoTuneProfileCallback profileCallback)
        {
            // The stress duration starts at 1 rather than 0 until the first stress report supplies
            // the real total.
            this.StressDuration = 1;
            // The tag ties the button to this row under the name "Button".
            this.ProposeProfileTag = new ButtonTag() { PropertyName = "Button", ViewModel = this };
            this.autoTuneCallback = profileCallback;
        }

        public string ProposeAutomationId
        {
            get
            {
                return this.proposeAutomationId;
            }

            set
            {
                this.proposeAutomationId = value;
                this.NotifyPropertyChanged(p => p.ProposeAutomationId);
            }
        }

        public bool StepCancelled
        {
            get
            {
                if (this.stressState == StressTestState.Canceled)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Any stress state other than Canceled and the three failure states counts as passed.
        /// </summary>
        public bool StepPassed
        {
            get
            {
                switch (this.stressState)
                {
                    case StressTestState.Canceled:
                    case StressTestState.ErrorDetectedOther:
                    case StressTestState.ErrorDetectedThermal:
                    case StressTestState.FailedTurboProfiles:
                        return false;
                }

                return true;
            }
        }

        public bool SessionComplete
        {
            get
            {
                return this.sessionComplete;
            }

            set
            {
                this.sessionComplete = value;
                this.NotifyPropertyChanged(p => p.SessionComplete);
            }
        }

        public ButtonTag ProposeProfileTag { get; private set; }

        public decimal MaxCoreSpeed { get; set; }

        public StressTestState StressState
        {
            get
            {
                return this.stressState;
            }

            set
            {
                this.stressState = value;
                this.NotifyPropertyChanged(p => p.StressState);
            }
        }

        public int StressDuration
        {
            get
            {
                return this.stressDuration;
            }

            set
            {
                this.stressDuration = value;
                this.NotifyPropertyChanged(p => p.StressDuration);
            }
        }

        public int ElapsedStress
        {
            get
            {
                return this.elapsedDuration;
            }

            set
            {
                this.elapsedDuration = value;
                this.NotifyPropertyChanged(p => p.ElapsedStress);
            }
        }

        public string Message
        {
            get
            {
                return this.message;
            }

            set
            {
                this.message = value;
                this.NotifyPropertyChanged(p => p.Message);
            }
        }

        public AutoTuneStep Step
        {
            get
            {
                return this.step;
            }

            set
            {
                this.step = value;
                this.NotifyPropertyChanged(p => p.Step);
            }
        }

        public string SessionId { get; set; }

        public int StepNumber { get; set; }

        public decimal TuningValue
        {
            get
            {
                return this.tuningValue;
            }

            private set
            {
                this.tuningValue = value;
                this.NotifyPropertyChanged(p => p.TuningValue);
            }
        }

        public AutoTuneState State
        {
            get
            {
                return this.state;
            }

            private set
            {
                this.state = value;
                this.NotifyPropertyChanged(p => p.State);
            }
        }

        public string DisplaySpeed
        {
            get
            {
                return this.displaySpeed;
            }

            set
            {
                this.displaySpeed = value;
                this.NotifyPropertyChanged(p => p.DisplaySpeed);
            }
        }

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// The duration is notified only when the total changes, while the elapsed time is notified
        /// on every call.
        /// </summary>
        public void UpdateStressProgress(int elapsed, int total)
        {
            if (this.StressDuration != total)
            {
                this.StressDuration = total;
            }

            this.ElapsedStress = elapsed;
        }

        /// <summary>
        /// Merges one progress report into this row. A zero TuningValue leaves the earlier value in
        /// place, while Step, State and Message are always overwritten.
        /// </summary>
        public void AddStep(AutoTuneProgress progress)
        {
            if (progress.TuningValue != 0)
            {
                this.TuningValue = progress.TuningValue;
            }

            this.Step = progress.Step;
            this.State = progress.State;
            this.Message = progress.Message;
            if (progress.Multiplier > 0)
            {
                // Uses the row's value, kept from an earlier report when this one has none:
                // 100 × 45 / 1000 shows "4.50 GHz".
                decimal speed = (this.TuningValue * progress.Multiplier) / 1000;
                this.DisplaySpeed = string.Format(CultureInfo.CurrentUICulture, "{0:0.00} GHz", speed);
            }

            // The report's message is replaced by fixed text for a finished step while running,
            // and for the Error, Complete and Canceled states. Only Canceled also changes the
            // stress state.
            if (progress.State == AutoTuneState.Running)
            {
                switch (progress.Step)
                {
                    case AutoTuneStep.Done:
                        this.Message = "Step Passed";
                        break;
                }
            }

            if (progress.State == AutoTuneState.Error)
            {
                this.Message = "Auto Tune Error";
            }

            if (progress.State == AutoTuneState.Complete)
            {
                this.Message = "Auto Tune Complete";
            }

            if (progress.State == AutoTuneState.Canceled)
            {
                this.Message = "Auto Tune Canceled";
                this.StressState = StressTestState.Canceled;
            }

            // Only failure states are copied, so once a row has failed, later reports with other
            // stress states cannot make it pass again.
            switch (progress.StressState)
            {
                case StressTestState.ErrorDetectedOther:
                case StressTestState.ErrorDetectedThermal:
                case StressTestState.FailedTurboProfiles:
                    this.StressState = progress.StressState;
                    break;
            }

            // StepPassed and StepCancelled have no setters, so their changes must be announced
            // here after StressState may have changed.
            this.NotifyPropertyChanged(p => p.StepPassed);
            this.NotifyPropertyChanged(p => p.StepCancelled);
        }

        /// <summary>
        /// Does nothing while the row has no tuning value; otherwise it asks the callback to
        /// propose the profile saved for this session and step.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            Contract.Assert(this.autoTuneCallback != null, "Auto Tune Callback was null");
            if (this.TuningValue != 0)
            {
                this.autoTuneCallback.ShowAutoTuneProfile(this.SessionId, this.StepNumber, this.TuningValue);
            }
        }
    }
}
