/*
 * Drives the auto-tune screen: it starts, cancels and reports on tuning runs of the client
 * library's auto-tuner, and turns the tuner's events into bindable state. StartTest checks that
 * the tuner is idle and that the duration is long enough, stores the chosen minutes and seconds,
 * clears earlier results and starts tuning. The tuner then calls back through state, progress,
 * stress-progress and failure events. Progress reports are grouped into one
 * AutoTuneProgressViewModel row per step number, and every ProgressList change is queued on the
 * dispatcher. A row's button comes back through ShowAutoTuneProfile, which finds the saved profile
 * for that step and proposes its values to the manual tuning manager.
 */
namespace PerfTune.ViewModels.AutoTuning
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using BravaRex.Common;
    using BravaRex.Core.Client;
    using BravaRex.Core.Client.AutoTuning;
    using Intel.Overclocking.SDK.Profile;
    using PerfTune.Interfaces;
    using PerfTune.Managers;
    using PerfTuneCommon.DataClasses;
    using PerfTuneCommon.Interfaces;

    /// <summary>
    /// Passes itself to every progress row as the IAutoTuneProfileCallback, so a row's button lands
    /// in ShowAutoTuneProfile.
    /// </summary>
    public class AutoTune3xViewModel : ViewModelBase<AutoTune3xViewModel>, IAutoTuneProfileCallback
    {
        /// <summary>
        /// StartTest saves the chosen duration under these keys and LoadTimes reads it back, both
        /// as invariant-culture integers.
        /// </summary>
        private const string AutoTuneSeconds = "AutoTuneSeconds";
        private const string AutoTuneMinutes = "AutoTuneMinutes";
        private IViewModelDispatcher dispatcher;
        private IClientLibrary clientLibrary;
        private IAutoTuning autoTuner;
        private int currentSecond;
        private int currentMinute;
        private bool applyValid;
        private bool autoTuneRunning;
        /// <summary>
        /// Outcome shown to the user. StartTest resets it to None, and Cancel, the terminal-state
        /// handler and Initialize set it.
        /// </summary>
        private AutoTuneResultType resultType;

        public AutoTune3xViewModel(IViewModelDispatcher dispatch, IClientLibrary client)
        {
            Contract.Assert(client != null, "Client Library must not be null");
            Contract.Assert(dispatch != null, "Dispatcher must not be null");
            this.clientLibrary = client;
            this.dispatcher = dispatch;
            this.autoTuner = this.clientLibrary.AutoTuning;
            Contract.Assert(this.autoTuner != null, "Auto Tuner cannot be null");
            // Subscribed once here; the handlers that touch ProgressList do so only through the
            // dispatcher.
            this.autoTuner.OnStateChanged += this.OnStateChanged;
            this.autoTuner.OnProgress += this.OnProgress;
            this.autoTuner.OnStressProgress += this.OnStressProgress;
            this.autoTuner.OnAutoTuneFailed += this.OnAutoTuneFail;
            this.ProgressList = new ObservableCollection<AutoTuneProgressViewModel>();
            // LoadTimes fills the picker lists and restores the last saved duration, falling back
            // to 1 minute 30 seconds.
            this.LoadTimes();
        }

        /// <summary>
        /// Starts with an empty handler, so it can be invoked without a null check. It is raised as
        /// soon as a progress report is queued, which can be before the row change runs on the
        /// dispatcher.
        /// </summary>
        public event Action OnProgressUpdate = () => { };

        public List<string> PossibleHours { get; set; }

        public List<string> PossibleMinutes { get; set; }

        public List<string> PossibleSeconds { get; set; }

        public bool IsApplyValid
        {
            get
            {
                return this.applyValid;
            }

            set
            {
                this.applyValid = value;
                this.NotifyPropertyChanged(p => p.IsApplyValid);
            }
        }

        public int CurrentMinute
        {
            get
            {
                return this.currentMinute;
            }

            set
            {
                this.currentMinute = value;
                this.NotifyPropertyChanged(p => p.CurrentMinute);
            }
        }

        public int CurrentSecond
        {
            get
            {
                return this.currentSecond;
            }

            set
            {
                this.currentSecond = value;
                this.NotifyPropertyChanged(p => p.CurrentSecond);
            }
        }

        public AutoTuneResultType ResultType
        {
            get
            {
                return this.resultType;
            }

            set
            {
                this.resultType = value;
                this.NotifyPropertyChanged(p => p.ResultType);
            }
        }

        public bool IsAutoTuneRunning
        {
            get
            {
                return this.autoTuneRunning;
            }

            set
            {
                this.autoTuneRunning = value;
                this.NotifyPropertyChanged(p => p.IsAutoTuneRunning);
            }
        }

        /// <summary>
        /// True only when the tuner reports at least one supported target; it is set in Initialize
        /// and never cleared.
        /// </summary>
        public bool AutoTuningAvailable { get; private set; }

        public bool UseCustomProfile { get; set; }

        public ObservableCollection<AutoTuneProgressViewModel> ProgressList { get; set; }

        /// <summary>
        /// Called from a progress row's button. Pending manual changes are discarded first, then
        /// the profile named by the session id plus the step number is looked up; a step of 0 or
        /// less adds nothing, so session "S" with step 3 looks for "S3" and with step 0 for "S". If
        /// no profile matches, nothing is proposed and IsApplyValid keeps its value. Any exception
        /// is logged and swallowed.
        /// </summary>
        public void ShowAutoTuneProfile(string sessionId, int step, decimal value)
        {
            try
            {
                IoC.Resolve<IManualTuningManager>().DiscardChanges();
                string profileName = sessionId;
                if (step > 0)
                {
                    profileName += step.ToString(CultureInfo.InvariantCulture);
                }

                var profile = this.clientLibrary.Profiles.GetProfiles().FirstOrDefault(p => p.Name == profileName);

                Dictionary<uint, decimal> tuningValues = new Dictionary<uint, decimal>();

                var controlList = this.clientLibrary.Tuning.GetAvailableControls();
                foreach (var control in controlList)
                {
                    tuningValues.Add(control.Id, control.ProposedValue);
                }

                if (profile != null)
                {
                    XtuTuningChangeList tProfile = new XtuTuningChangeList();
                    // Read-only settings are skipped; each other value is parsed with the
                    // invariant culture and carries its reboot flag into the change list.
                    foreach (ClientTuningProfile.ControlSetting control in profile.ControlSettings)
                    {
                        if (!control.ReadOnly)
                        {
                            Log.LogInformation("Proposing Control for AT profile: " + control.Id + " Value: " + control.Value);
                            tProfile.ProposedValues.Add(new TuningItem(control.Id.ToString(CultureInfo.CurrentCulture), new TuningValue() { Value = Convert.ToDecimal(control.Value, CultureInfo.InvariantCulture) }, true, control.RebootRequired));
                        }
                    }

                    // TuningResult is tested as a bool; only a successful proposal enables Apply.
                    TuningResult result = IoC.Resolve<IManualTuningManager>().ProposeProfile(tProfile);
                    if (!result)
                    {
                        Log.LogError("Error proposing profile");
                        Log.LogError("Contains invalid items: " + result);
                    }
                    else
                    {
                        this.IsApplyValid = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred proposing Auto Tune Profile");
            }
        }

        /// <summary>
        /// Restores the view when the screen opens during or after a run. Availability comes from
        /// the supported targets, then any progress the tuner already holds is replayed into rows
        /// as if it were reported live.
        /// </summary>
        public void Initialize()
        {
            if (this.autoTuner.SupportedTargets.Count > 0)
            {
                this.AutoTuningAvailable = true;
            }

            if (this.autoTuner.CurrentProgressList == null || this.autoTuner.CurrentProgressList.Count == 0)
            {
                return;
            }

            this.autoTuner.CurrentProgressList.ForEach(
                p =>
                    {
                        this.AddProgress(p);
                    });

            // The outcome is read from the last report only. The checks run in order, so a
            // Canceled state overrides a stress failure in the same report; if none match,
            // ResultType keeps its current value.
            var lastProgress = this.autoTuner.CurrentProgressList.Last();
            if (lastProgress.StressState == BravaRex.Core.Client.StressTesting.StressTestState.FailedTurboProfiles)
            {
                this.ResultType = AutoTuneResultType.FailedDefaultTurbo;
            }

            if (lastProgress.StressState == BravaRex.Core.Client.StressTesting.StressTestState.ErrorDetectedThermal)
            {
                this.ResultType = AutoTuneResultType.FailedDefaultThermal;
            }

            if (lastProgress.StressState == BravaRex.Core.Client.StressTesting.StressTestState.ErrorDetectedOther)
            {
                this.ResultType = AutoTuneResultType.FailedDefaultOther;
            }

            if (lastProgress.State == AutoTuneState.Canceled)
            {
                this.ResultType = AutoTuneResultType.Cancelled;
            }
        }

        /// <summary>
        /// The result becomes Cancelled at once, without waiting for the tuner's Canceled state
        /// event.
        /// </summary>
        public void Cancel()
        {
            Log.LogInformation("Cancel called on autotune from view model");
            this.autoTuner.Cancel();
            this.ResultType = AutoTuneResultType.Cancelled;
        }

        /// <summary>
        /// Refuses to start while a run is running or pending, and rejects durations under 30
        /// seconds: 0 min 20 s is refused, while 1 min 0 s is allowed.
        /// </summary>
        public void StartTest(AutoTuneTarget target)
        {
            if ((this.autoTuner.State == AutoTuneState.Running) || (this.autoTuner.State == AutoTuneState.StartPending))
            {
                Log.LogError("Attempt to start AT while it is already running occurred");
                return;
            }

            if (this.CurrentMinute == 0 && this.CurrentSecond < 30)
            {
                IoC.Resolve<IMessageBox>().PromptOk("Invalid Duration", "You must specify a duration of at least 30 seconds", "OK");
                return;
            }

            // The duration is saved only after it passes validation, so LoadTimes restores the
            // last accepted value.
            ISavedSettings savedSettings = IoC.Resolve<ISavedSettings>();
            savedSettings.UpdateSetting(AutoTuneSeconds, this.CurrentSecond.ToString(CultureInfo.InvariantCulture));
            savedSettings.UpdateSetting(AutoTuneMinutes, this.CurrentMinute.ToString(CultureInfo.InvariantCulture));

            // Pending manual edits, the Apply button, the last outcome and the old rows are all
            // cleared before StartTuning, so the new run fills an empty list.
            IManualTuningManager manMgr = IoC.Resolve<IManualTuningManager>();
            manMgr.DiscardChanges();
            this.IsApplyValid = false;
            this.ResultType = AutoTuneResultType.None;

            this.ProgressList.Clear();

            IoC.Resolve<IRestartManager>().StartOnReboot(false);

            // Minutes and seconds become a TimeSpan; for example, 2 and 15 give 135 seconds. The
            // custom-profile choice is passed inverted as the last flag.
            this.autoTuner.StartTuning(target, new TimeSpan(0, this.CurrentMinute, this.CurrentSecond), !this.UseCustomProfile);
        }

        /// <summary>
        /// Canceled, Complete and Error end a run. Any other state counts as running and keeps
        /// navigation in the auto-tuning mode.
        /// </summary>
        private void OnStateChanged(AutoTuneState state, BravaRex.Core.Client.StressTesting.StressTestState stressStatus)
        {
            if (state == AutoTuneState.Canceled || state == AutoTuneState.Complete || state == AutoTuneState.Error)
            {
                // Rows are marked complete through the dispatcher, like every other ProgressList
                // change.
                this.dispatcher.BeginInvoke(
                    new ThreadStart(() =>
                         {
                             for (int i = 0; i < this.ProgressList.Count; i++)
                             {
                                 this.ProgressList[i].SessionComplete = true;
                             }
                         }));

                // Navigation is reopened and reboot handling is cleaned up before the running flag
                // drops.
                IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.All);

                IoC.Resolve<IRestartManager>().CleanupReboot();
                this.IsAutoTuneRunning = false;

                // A run that ends without a stress failure leaves ResultType as it was; a run
                // canceled through Cancel already shows Cancelled.
                if (stressStatus == BravaRex.Core.Client.StressTesting.StressTestState.ErrorDetectedThermal)
                {
                    this.ResultType = AutoTuneResultType.FailedDefaultThermal;
                }

                if (stressStatus == BravaRex.Core.Client.StressTesting.StressTestState.FailedTurboProfiles)
                {
                    this.ResultType = AutoTuneResultType.FailedDefaultTurbo;
                }

                if (stressStatus == BravaRex.Core.Client.StressTesting.StressTestState.ErrorDetectedOther)
                {
                    this.ResultType = AutoTuneResultType.FailedDefaultOther;
                }
            }
            else
            {
                this.IsAutoTuneRunning = true;
                IoC.Resolve<INavigationViewModel>().SetNavigationMode(NavigationMode.AutoTuning);
            }
        }

        /// <summary>
        /// Reboot handling is cleaned up at once, while the tuner's controls are reset later
        /// through the dispatcher.
        /// </summary>
        private void OnAutoTuneFail()
        {
            //// Specifically handle AT fails which leave controls at invalid statuses
            IoC.Resolve<IRestartManager>().CleanupReboot();
            dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => { this.autoTuner.ResetControls(); }));
        }

        private void OnProgress(AutoTuneProgress progress)
        {
            AddProgress(progress);
        }

        /// <summary>
        /// The target row is always the last one in ProgressList. If no row exists yet, the report
        /// is dropped.
        /// </summary>
        private void OnStressProgress(string sessionId, int step, int elapsedTime, int totalTime)
        {
            this.dispatcher.BeginInvoke(
                new ThreadStart(() =>
                    {
                        if (this.ProgressList.Count > 0)
                        {
                            var progress = this.ProgressList[this.ProgressList.Count - 1];
                            progress.UpdateStressProgress(elapsedTime, totalTime);
                        }
                    }));
        }

        /// <summary>
        /// Builds the picker labels (0–59 seconds, 0–59 minutes, 0–23 hours, singular only for 1)
        /// and restores the saved duration.
        /// </summary>
        private void LoadTimes()
        {
            ISavedSettings settings = IoC.Resolve<ISavedSettings>();
            this.PossibleSeconds = new List<string>();
            for (int i = 0; i < 60; i++)
            {
                if (i == 1)
                {
                    this.PossibleSeconds.Add(i + " Second");
                }
                else
                {
                    this.PossibleSeconds.Add(i + " Seconds");
                }
            }

            this.PossibleMinutes = new List<string>();
            for (int i = 0; i < 60; i++)
            {
                if (i == 1)
                {
                    this.PossibleMinutes.Add(i + " Minute");
                }
                else
                {
                    this.PossibleMinutes.Add(i + " Minutes");
                }
            }

            this.PossibleHours = new List<string>();
            for (int i = 0; i < 24; i++)
            {
                if (i == 1)
                {
                    this.PossibleHours.Add(i + " Hour");
                }
                else
                {
                    this.PossibleHours.Add(i + " Hours");
                }
            }

            // These defaults of 1 minute 30 seconds stay unless a saved value is readable. The
            // minute is written to the field directly, so no change notification is raised for it
            // here.
            this.CurrentSecond = 30;
            this.currentMinute = 1;

            string seconds;
            string minutes;
            settings.GetSetting(AutoTuneMinutes, out minutes);
            // Saved values are accepted only in the range 0 to 60, and out-of-range values are
            // ignored. A non-numeric seconds value throws and is logged, and it also skips reading
            // the minutes because both reads share this try.
            try
            {
                if (settings.GetSetting(AutoTuneSeconds, out seconds))
                {
                    int value = Convert.ToInt32(seconds);
                    if (value >= 0 && value <= 60)
                    {
                        this.CurrentSecond = value;
                    }
                }

                if (settings.GetSetting(AutoTuneMinutes, out minutes))
                {
                    int value = Convert.ToInt32(minutes);
                    if (value >= 0 && value <= 60)
                    {
                        this.CurrentMinute = value;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }

        /// <summary>
        /// The completion flag is taken from the tuner's state now, before the dispatched work
        /// runs. On the UI side, the first report creates the first row, which alone gets a
        /// ProposeAutomationId ("AutoTunePropose:0", formatted while the list is still empty). A
        /// report whose step number differs from the last row's opens a new row, and the report is
        /// then merged into the last row. For example, reports for steps 1, 1, 2 give two rows, and
        /// the first row is fed twice.
        /// </summary>
        private void AddProgress(AutoTuneProgress progress)
        {
            bool complete = (this.autoTuner.State == AutoTuneState.Complete)
                            || (this.autoTuner.State == AutoTuneState.Canceled)
                            || (this.autoTuner.State == AutoTuneState.Error);
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    if (this.ProgressList.Count == 0)
                    {
                        this.ProgressList.Add(
                            new AutoTuneProgressViewModel(this)
                            {
                                SessionId = progress.SessionId,
                                StepNumber = progress.StepNumber,
                                SessionComplete = complete,
                                ProposeAutomationId = string.Format("AutoTunePropose:{0}", ProgressList.Count)
                            });
                    }

                    var thisProgress = this.ProgressList[this.ProgressList.Count - 1];
                    if (thisProgress.StepNumber != progress.StepNumber)
                    {
                        this.ProgressList.Add(
                            new AutoTuneProgressViewModel(this)
                            {
                                SessionId = progress.SessionId,
                                StepNumber = progress.StepNumber,
                                SessionComplete = complete
                            });
                    }

                    this.ProgressList[this.ProgressList.Count - 1].AddStep(progress);
                }));

            this.OnProgressUpdate();
        }
    }
}
