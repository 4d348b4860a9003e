/*
 * Drives an AI-assisted overclocking run. It asks a manager to start characterization, shows a
 * timed two-step progress countdown, reacts to stage updates from the optimizer library, and then
 * applies or discards the recommended tuning values. The view moves Start → Characterizing (on
 * ReadyToGo) → Complete → Applied, and returns to Start on failure, cancel, discard, or a later
 * tuning apply. _countdownStep indexes _characterizationSteps while a one-second DispatcherTimer
 * counts CountdownTime down. Both the timer and library events advance the step. Navigation is
 * locked to AIOC mode during a run and set back to All when it ends.
 */
using Intel.Overclocking.SDK.Tuning;
using BravaRex.Common;
using BravaRex.Core.Client;
using BravaRex.Core.Client.NamedPipes;
using PerfTune.Helpers;
using PerfTune.Managers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using System.Windows.Threading;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// View model for the AI Assist screen; its command handlers and event handlers share the step
    /// index, timer, countdown and the two run flags below.
    /// </summary>
    internal class AiocViewModel : ViewModelBase<AiocViewModel>
    {
        #region Variables
        private AiocManager _aiocManager;
        private INavigationViewModel _navigationVM;
        private IAiOptimizerLibrary _aiAssistLibrary;
        private INoviceTuningManager _noviceTuningManager;
        private DispatcherTimer _timer;
        /// <summary>
        /// Index of the current entry in _characterizationSteps; a value equal to the list count
        /// means every step has finished.
        /// </summary>
        private int _countdownStep = 0;
        /// <summary>
        /// Ordered steps shown to the user; the total progress range is the count times 100, so 200
        /// for these two steps.
        /// </summary>
        private List<AiOcStep> _characterizationSteps = new List<AiOcStep>()
        {
            new AiOcStep()
            {
                // Seconds the countdown runs for this step; CountdownTime is reset to this value
                // when the step becomes active.
                Duration = 35,
                Name = "System Characterization",
                Abbreviation = "SyC",
                Description = "System Characterization",
                FYI = $"System characterization runs stress tests on the system to better understand workloads."
            },
            new AiOcStep()
            {
                Duration = 5,
                Name = "AI Inferencing",
                Abbreviation = "Inf",
                Description = "AI Inferencing",
                FYI = $"AI Inferencing determines what values are best for your system to overclock. Final step!"
            }
        };
        /// <summary>
        /// Blocks StartAIOC from starting a second run while one is active; cleared on failure to
        /// start and whenever ActiveStage returns to Start.
        /// </summary>
        private bool _aiAssistStarted = false;
        /// <summary>
        /// Set after a successful (or NoSettings) apply so that a later tuning apply sends the view
        /// back to Start.
        /// </summary>
        private bool _aiAssistApplied = false;

        #region Commands
        public ICommand StartAiocCommand { get; set; }
        public ICommand ContinueAiocCommand { get; set; }
        public ICommand ApplyAiocCommand { get; set; }
        public ICommand CancelAiocCommand { get; set; }
        public ICommand CancelAiocApplyCommand {  get; set; }

        #endregion
        #endregion

        #region Constructor

        public AiocViewModel()
        {
            _aiocManager = new AiocManager();
            _navigationVM = IoC.Resolve<INavigationViewModel>();
            _aiAssistLibrary = IoC.Resolve<IAiOptimizerLibrary>();
            _noviceTuningManager = IoC.Resolve<INoviceTuningManager>();

            _aiAssistLibrary.OnAICharacterizationUpdate += OnAiCharacterizeUpdate;
            _aiAssistLibrary.OnAiCharacterizeDone += OnAiCharacterizeDone;
            TuningLibrary.Instance.OnApplyChanges += OnApplyTuningChanges;

            // The async handlers are started without awaiting the returned task, so each command
            // returns once the method reaches its first await.
            this.StartAiocCommand = new ParameterlessCommand(() => this.StartAIOC().ConfigureAwait(false), () => true);
            this.CancelAiocCommand = new ParameterlessCommand(() => this.CancelAIOC().ConfigureAwait(false), () => true);
            this.CancelAiocApplyCommand = new ParameterlessCommand(() => this.CancelAiocApply(), () => true);
            this.ContinueAiocCommand = new ParameterlessCommand(() => this.ContinueAIOC(), () => true);
            this.ApplyAiocCommand = new ParameterlessCommand(() => this.ApplyAIOC().ConfigureAwait(false), () => true);

            // A DispatcherTimer raises Tick on the dispatcher thread, so the countdown and
            // progress notifications in timer_Tick are raised there.
            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(0,0,0,1);
            _timer.Tick += timer_Tick;

            ActiveStage = AiocStageView.Start;

            // Each step gets 100 progress units; UpdateProgress adds the current step's percentage
            // to its base offset.
            this.AiOcStepProgressMax = _characterizationSteps.Count() * 100;
            NotifyPropertyChanged(nameof(AiOcStepProgressMax));

            // Read once at construction; later changes to the unlock state are not picked up by
            // this instance.
            this.IsOcEnabled = IoC.Resolve<IClientLibrary>().ServiceInfo.Processor.IsSystemUnlocked();
            NotifyPropertyChanged(nameof(IsOcEnabled));
        }

        #endregion

        #region Properties
        #region View Types

        private AiocStageView _activeStage;
        public AiocStageView ActiveStage
        {
            get => _activeStage;
            set
            {
                // Setting the same stage again raises no notification and does not reset the
                // flags.
                if (_activeStage != value)
                {
                    _activeStage = value;

                    // Returning to Start clears both run flags so that a new StartAIOC call is
                    // accepted.
                    if (_activeStage == AiocStageView.Start)
                    {
                        _aiAssistStarted = false;
                        _aiAssistApplied = false;
                    }

                    NotifyPropertyChanged(nameof(ActiveStage));
                }
            }
        }
        #endregion

        #region UI Properties

        // Current Step
        public TimeSpan CountdownTime { get; set; }
        private AiOcStep _activeStep;
        public AiOcStep ActiveStep
        { 
            get => _activeStep;
            set
            {
                // Value must be non-null, because its fields are copied into the display
                // properties right away.
                _activeStep = value;
                this.AiOcStepName = value.Name;
                this.AiOcStepAbbreviation = value.Abbreviation;
                this.AiOcStepDescription = value.Description;
                this.AiOcStepFYI = value.FYI;

                NotifyPropertyChanged(nameof(ActiveStep));
                NotifyPropertyChanged(nameof(AiOcStepName));
                NotifyPropertyChanged(nameof(AiOcStepAbbreviation));
                NotifyPropertyChanged(nameof(AiOcStepDescription));
                NotifyPropertyChanged(nameof(AiOcStepFYI));
            }
        }
        public bool IsOcEnabled { get; private set; }

        // Progress
        public string AiOcStepName { get; private set; }
        public string AiOcStepAbbreviation { get; private set; }
        public string AiOcStepDescription { get; private set; }
        public string AiOcStepFYI { get; private set; }
        public double AiOcStepProgressMax { get; private set; }
        public double AiOcStepProgress { get; private set; }
        public ObservableCollection<TuningItemDataDisplay> PreAiocTuningValues { get; private set; }
        public ObservableCollection<TuningItemDataDisplay> AiocTuningValues { get; private set; }
        #endregion

        #endregion

        #region Events
        /// <summary>
        /// The status argument is ignored; any apply after AI Assist was applied resets the view
        /// unless it is already at Start.
        /// </summary>
        private void OnApplyTuningChanges(ApplyChangeStatus status)
        {
            if (_aiAssistApplied && this.ActiveStage != AiocStageView.Start)
            {
                this.ActiveStage = AiocStageView.Start;
            }
        }

        /// <summary>
        /// Ends a run: restores full navigation through the application dispatcher, rewinds the
        /// step index, stops the countdown and returns to Start, which also clears the run flags.
        /// </summary>
        private void ShutdownCharacterization()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _navigationVM.SetNavigationMode(NavigationMode.All);
            });
            _countdownStep = 0;
            _timer.Stop();
            this.ActiveStage = AiocStageView.Start;
        }

        private async Task StartAIOC()
        {
            if (!_aiAssistStarted)
            {
                // A running stress test must be stopped before characterization can begin. The
                // dialog's false result is the Continue button, which cancels the test and blocks
                // the calling thread for 500 ms. Cancel returns without starting.
                if (IoC.Resolve<IStressTest>().IsTestRunning)
                {
                    var inputManager = IoC.Resolve<IInputManager>();
                    var messageBox = IoC.Resolve<IMessageBox>();
                    var cancel = inputManager.MessageBoxYesNo(messageBox, "Stress Test is Running", $"Your system is currently running a stress test. Running AI Assist and a stress test at the same time is not possible. Click Cancel to wait for the stress test to complete or Continue to stop the stress test and start AI Assist.", "Cancel", "Continue");

                    if (cancel == false)
                    {
                        IoC.Resolve<IStressTest>().CancelTest();
                        System.Threading.Thread.Sleep(500);
                    }
                    else
                    {
                        return;
                    }
                }

                _aiAssistStarted = true;
                // The current values are captured for display next to the recommendation.
                // AiocTuningValues is cleared so the timer cannot advance past a step until new
                // inference results arrive.
                this.PreAiocTuningValues = new ObservableCollection<TuningItemDataDisplay>(_noviceTuningManager.GetActiveValuesFromIsoControls());
                this.AiocTuningValues = null;
                this.NotifyPropertyChanged(nameof(this.PreAiocTuningValues));
                _countdownStep = 0;
                AiOcStepProgress = 0;
                DisplayWaitCursor(true);
                _navigationVM.SetNavigationMode(NavigationMode.AIOC);

                // A zero result means characterization started; any other value undoes the started
                // flag and the navigation lock.
                var success = await _aiocManager.StartCharacterization();
                DisplayWaitCursor(false);

                if (success == 0)
                {
                    // The countdown begins at the first step's 35 seconds; progress starts at 0 of
                    // 200.
                    this.ActiveStep = _characterizationSteps.First();
                    this.CountdownTime = TimeSpan.FromSeconds(ActiveStep.Duration);
                    NotifyPropertyChanged(nameof(AiOcStepProgress));
                    _timer.Start();
                }
                else
                {
                    _aiAssistStarted = false;
                    _navigationVM.SetNavigationMode(NavigationMode.All);
                }
            }
        }

        /// <summary>
        /// Counts down one second per tick and refreshes progress. At zero the timer stops. It
        /// moves to the next step only if inference values already exist; otherwise the AIInference
        /// update advances the step when it arrives.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (CountdownTime.TotalSeconds > 0)
            {
                this.CountdownTime = CountdownTime.Add(TimeSpan.FromSeconds(-1));
                UpdateProgress();
                NotifyPropertyChanged(nameof(CountdownTime));
            }
            else
            {
                _timer.Stop();

                if (this.AiocTuningValues != null)
                {
                    _countdownStep++;
                    ContinueAIOC();

                }
            }
        }

        /// <summary>
        /// Handles stage reports from the optimizer library. Error stages restore the pre-run
        /// profile and end the run, while progress stages move the step index forward.
        /// </summary>
        private void OnAiCharacterizeUpdate(AiAssistStage stage)
        {
            var messageBox = IoC.Resolve<IMessageBox>();

            switch (stage)
            {
                case AiAssistStage.Invalid:
                    messageBox.PromptOk("Problem Characterizing", "AI Assist has encountered an error starting characterization.", "OK");
                    this.UpdateTelemetry(AiocTelemetryEvent.Failure, "Invalid");
                    _aiAssistLibrary.RestorePreAiAssistProfile();

                    // Shutdown runs only if the view has not already gone back to Start; the
                    // Cancel case below shuts down unconditionally.
                    if (this.ActiveStage != AiocStageView.Start)
                        ShutdownCharacterization();
                    break;

                case AiAssistStage.Failure:
                    messageBox.PromptOk("Problem Characterizing", "AI Assist has encountered an error during characterization.", "OK");
                    this.UpdateTelemetry(AiocTelemetryEvent.Failure, "Failure");
                    _aiAssistLibrary.RestorePreAiAssistProfile();

                    if (this.ActiveStage != AiocStageView.Start)
                        ShutdownCharacterization();
                    break;

                case AiAssistStage.Cancel:
                    this.UpdateTelemetry(AiocTelemetryEvent.Failure, "Cancel");
                    ShutdownCharacterization();
                    break;

                case AiAssistStage.ReadyToGo:
                    this.ActiveStage = AiocStageView.Characterizing;
                    break;

                // Advances immediately, whatever countdown is left; for example, moving from step
                // 0 to step 1 resets CountdownTime to 5 seconds.
                case AiAssistStage.SystemCharacterization:

                    _countdownStep++;
                    ContinueAIOC();
                    break;

                case AiAssistStage.AIInference:
                    // The recommendation is built from the optimizer values and then recorded in
                    // telemetry.
                    this.AiocTuningValues = new ObservableCollection<TuningItemDataDisplay>(_noviceTuningManager.GetIsoTuningValues(_aiAssistLibrary.GetOptimizerValues()));
                    NotifyPropertyChanged(nameof(this.AiocTuningValues));
                    this.UpdateTelemetry(AiocTelemetryEvent.Characterize, _aiAssistLibrary.AiOptimizerData);

                    // If the countdown already reached zero, the timer stopped and is waiting, so
                    // the step is advanced here. Otherwise the next tick at zero advances it.
                    if (CountdownTime.TotalSeconds == 0)
                    {
                        _countdownStep++;
                        ContinueAIOC();
                    }
                    break;

                default:
                    BravaRex.Common.Log.LogWarning("OnAiCharacterizeUpdate unhandled update " + stage.ToString());
                    break;
            }
        }

        private void OnAiCharacterizeDone(bool success)
        {
            BravaRex.Common.Log.LogImportant("OnAiCharacterizeDone " + success.ToString());
        }

        private void UpdateProgress()
        {
            // Indexes beyond the list fall back to the last step's duration. Example: step 0 with
            // 28 of 35 seconds left gives 7/35 = 20%, so progress is 20. Step 1 with 2 of 5
            // seconds left gives 60%, so progress is 160.
            var duration = _countdownStep < _characterizationSteps.Count() ? _characterizationSteps[_countdownStep].Duration : _characterizationSteps.Last().Duration;
            var countdown = duration - this.CountdownTime.TotalSeconds;
            var percentComplete = Math.Round((countdown / (double)duration) * 100);

            this.AiOcStepProgress = _countdownStep * 100 + percentComplete;
            NotifyPropertyChanged(nameof(this.AiOcStepProgress));
        }

        /// <summary>
        /// A step index inside the list loads that step and restarts the countdown. An index equal
        /// to the count stops the timer, restores the pre-run profile and shows Complete. A larger
        /// index does nothing.
        /// </summary>
        private void ContinueAIOC()
        {
            if (_countdownStep < _characterizationSteps.Count())
            {
                this.ActiveStep = _characterizationSteps[_countdownStep];
                this.CountdownTime = TimeSpan.FromSeconds(ActiveStep.Duration);

                if (!_timer.IsEnabled)
                    _timer.Start();
            }
            else if (_countdownStep == _characterizationSteps.Count())
            {
                _timer.Stop();
                // Only the live profile is reverted; the recommendation is kept in
                // AiocTuningValues for ApplyAIOC.
                _aiAssistLibrary.RestorePreAiAssistProfile();
                this.ActiveStage = AiocStageView.Complete;
            }
        }

        /// <summary>
        /// Only asks the manager to cancel; this method changes neither ActiveStage nor the
        /// navigation mode.
        /// </summary>
        private async Task CancelAIOC()
        {
            DisplayWaitCursor(true);
            await _aiocManager.CancelCharacterization();
            DisplayWaitCursor(false);
        }

        /// <summary>
        /// Discards the recommendation by returning to Start, which clears both flags, and unlocks
        /// navigation.
        /// </summary>
        private void CancelAiocApply()
        {
            this.ActiveStage = AiocStageView.Start;
            _navigationVM.SetNavigationMode(NavigationMode.All);
        }

        private async Task ApplyAIOC()
        {
            DisplayWaitCursor(true);
            var success = await _aiocManager.ApplyCharacterization();
            DisplayWaitCursor(false);
            // The apply result converts to bool here and in the test below; GeneralCode gives the
            // failure reason.
            this.UpdateTelemetry(AiocTelemetryEvent.Apply, (bool)success);

            if (success)
            {
                _aiAssistApplied = true;
                this.ActiveStage = AiocStageView.Applied;
                _navigationVM.SetNavigationMode(NavigationMode.All);
            }
            else if (success.GeneralCode == TuningErrorCode.NoSettings)
            {
                _aiAssistApplied = true;
                this.ActiveStage = AiocStageView.Applied;
                _navigationVM.SetNavigationMode(NavigationMode.All);
            }
            else
            {
                // On any other failure the view stays on its current stage and navigation is not
                // changed.
                var inputManager = IoC.Resolve<IInputManager>();
                var messageBox = IoC.Resolve<IMessageBox>();
                inputManager.MessageBoxOk(messageBox, "AI Assist Error", "Failed to apply AI Assist settings.", "OK");
            }
        }

        /// <summary>
        /// The data type must match the event: a string for Failure and a CharacterizationData for
        /// Characterize, where null records nothing. Any object works for Apply, since only
        /// ToString is used. A mismatched type makes the cast throw.
        /// </summary>
        private void UpdateTelemetry(AiocTelemetryEvent evnt, object data)
        {
            var telemetryManager = IoC.Resolve<ITelemetryManager>();
            var telemParams = new List<KeyValuePair<string, string>>();

            if (evnt == AiocTelemetryEvent.Failure)
            {
                telemParams.Add(new KeyValuePair<string, string>("AiAssistFailureReason", (string)data));
                telemetryManager.RecordEvent("AiAssistFailure", 1, telemParams);
            }
            else if (evnt == AiocTelemetryEvent.Characterize)
            {
                var aiOptimizerData = (CharacterizationData)data;

                if (aiOptimizerData != null)
                {
                    // The average temperature is rounded and then bucketed by the telemetry
                    // manager; voltage is sent rounded to two decimals.
                    telemParams.Add(new KeyValuePair<string, string>("AiAssistCpuTemp", telemetryManager.GetTemperatureRange(Math.Round(aiOptimizerData.AverageCpuTemp))));
                    telemParams.Add(new KeyValuePair<string, string>("AiAssistCpuVoltage", Math.Round(aiOptimizerData.AverageCpuVoltage, 2).ToString()));
                    telemParams.Add(new KeyValuePair<string, string>("AiAssistCpuNac", aiOptimizerData.RecommendedNac.ToString()));
                    telemParams.Add(new KeyValuePair<string, string>("AiAssistNumSamples", GetNumberOfSamplesRange(aiOptimizerData.NumUsableSamples)));
                    telemetryManager.RecordEvent("AiAssistCharacterize", 1, telemParams);
                }
            }
            else if (evnt == AiocTelemetryEvent.Apply)
            {
                telemParams.Add(new KeyValuePair<string, string>("AiAssistSuccess", data.ToString()));
                telemetryManager.RecordEvent("AiAssistApply", 1, telemParams);
            }
            else
            {
                BravaRex.Common.Log.LogWarning($"Unhandled AI Assist telemetry event [{evnt}]");
            }
        }

        /// <summary>
        /// Buckets sample counts in groups of 25. For example, 57 gives floor(57/25) = 2, and 2 ×
        /// 25 = 50, so the result is "50 to 74 Samples". Zero has its own label, and negative
        /// counts fall into "&lt; 25 Samples".
        /// </summary>
        private string GetNumberOfSamplesRange(int samples)
        {
            if (samples == 0)
                return $"0 Samples";
            else if (samples < 25)
                return $"< 25 Samples";
            else
            {
                var x = Math.Floor((double)samples / 25);
                x *= 25;
                var range = $"{x.ToString()} to {(x + 24).ToString()} Samples";
                return range;
            }
        }
        #endregion
    }

    /// <summary>
    /// Plain data holder with two public boolean fields and no behavior.
    /// </summary>
    public class PowerPolicy
    {
        public bool PowerSource;
        public bool PowerPlan;
    }
}
