namespace BravaRex.Core.Client.AutoTuning
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using BravaRex.Common;
    using BravaRex.Core.Client.StressTesting;
    using BravaRex.Core.Client.Tuning.Profiles;
    using BravaRex.Core.Client.Tuning.TuningApp;
    using Intel.Overclocking.SDK.StressTesting;

    [SuppressMessage(
        "Microsoft.Design",
        "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "Classs is efectively a singleton")]
    public class AutoTuning : IAutoTuning 
    {
        /// <summary>
        /// If a stress test is cancelled in the middle. This will be thrown
        /// </summary>
        [Serializable]
        public class AutoTuneStressCanceledException : Exception
        {
            public AutoTuneStressCanceledException()
                : base()
            {
            }
        }

        /// <summary>
        /// Thrown when a stress test has failed
        /// </summary>
        [Serializable]
        [SuppressMessage("Microsoft.Usage", "CA2240:ImplementISerializableCorrectly", Justification="Not using getobjectdata")]
        public class AutoTuneStressFailedException : Exception
        {
            public AutoTuneStressFailedException()
                : base()
            {
            }

            public StressTestState State
            {
                get;
                set;
            }
        }

        /// <summary>
        /// If the end of the supported value range is reached this will be thrown
        /// </summary>
        [Serializable]
        public class AutoTuneEndRangeException : Exception
        {
            public AutoTuneEndRangeException()
                : base()
            {
            }
        }

        /// <summary>
        /// The proposal step of AT has failed
        /// </summary>
        [Serializable]
        public class AutoTuneProposalException : Exception
        {
            public AutoTuneProposalException()
                : base()
            {
            }
        }
       
        /// <summary>
        /// The Apply step of AutoTuning has failed
        /// </summary>
        [Serializable]
        public class AutoTuneApplyException : Exception
        {
            public AutoTuneApplyException()
                : base()
            {
            }
        }
        /// <summary>
        /// The auto tune database
        /// </summary>
        private readonly IAutoTuneDb autoTuneDb;

        /// <summary>
        /// The tuning connection
        /// </summary>
        private readonly ITuningConnection tuning;

        /// <summary>
        /// The Stress Test object which will be used to test stability after each iteration of autotune
        /// </summary>
        private readonly IClientStressTesting stressTesting;

        /// <summary>
        /// The Client Tuning Profiles object which in used to save progreess state for autotune
        /// </summary>
        private readonly IClientTuningProfiles clientProfiles;

        /// <summary>
        /// The Auto Tuning tuning thread, which will be spawned after the initial setup phase
        /// </summary>
        private Thread tuningThread;

        /// <summary>
        /// The cancel event required to halt stress tests
        /// </summary>
        private EventWaitHandle cancelEvent;
        private bool canceled;

        /// <summary>
        /// The starting value of the tuning
        /// </summary>
        ///
        private ClientTuningControl startingValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoTuning"/> class.
        /// </summary>
        /// <param name="tuningConn">The tuning connection</param>
        /// <param name="stress">The stress testing engine</param>
        /// <param name="profiles">The profile manager</param>
        /// <param name="tuningDb">The auto tune database</param>
        public AutoTuning(ITuningConnection tuningConn, IClientStressTesting stress, IClientTuningProfiles profiles, IAutoTuneDb tuningDb)
        {
            Contract.Assert(tuningConn != null, "Tuning connection cannot be nulls");
            Contract.Assert(stress != null, "Stress cannot be null");
            Contract.Assert(tuningDb != null, "Tuning DB was null");
            Contract.Assert(profiles != null, "Profiles was null");

            this.stressTesting = stress;
            this.autoTuneDb = tuningDb;
            this.tuning = tuningConn;
            this.clientProfiles = profiles;
            this.CurrentProgressList = new List<AutoTuneProgress>();
            this.canceled = false;
        }

        /// <summary>
        /// Gets the list of supported autotune targets
        /// </summary>
        public List<AutoTuneTarget> SupportedTargets { get; private set; }

        /// <summary>
        /// Gets the current list of progres made by current AT session
        /// </summary>
        public List<AutoTuneProgress> CurrentProgressList { get; private set; }

        /// <summary>
        /// Gets the current auto tune session
        /// </summary>
        public AutoTuneSession CurrentSession { get; private set; }

        /// <summary>
        /// Gets the current state of the auto tuning sub system
        /// </summary>
        public AutoTuneState State
        {
            get
            {
                return this.autoTuneDb.GetCurrentState();
            }
        }

        /// <summary>
        /// Gets the current autotune session id
        /// </summary>
        public string CurrentSessionId
        {
            get
            {
                return this.autoTuneDb.GetCurrentSessionId();
            }

            private set
            {
                this.autoTuneDb.UpdateSessionId(value);
            }
        }

        /// <summary>
        /// Event fired when progress is made
        /// </summary>
        public event AutoTuneProgressHandler OnProgress;

        /// <summary>
        /// Event fired after stress test progres
        /// </summary>
        public event StressProgressHandler OnStressProgress;

        /// <summary>
        /// Event fired when state changed
        /// </summary>
        public event AutoTuneStateHandler OnStateChanged = (state, stressState) => 
        {
            return; 
        };

        /// <summary>
        /// Event fired when the process needs a full application reset
        /// </summary>
        public event Action OnRestart = () =>
            {
                return; 
            };

        /// <summary>
        /// Event fired when auto tune fails
        /// </summary>
        public event Action OnAutoTuneFailed;

        /// <summary>
        /// Gets the remote profile for an autotune session
        /// applys the proposed tuning value
        /// </summary>
        /// <param name="sessionId">The session id to apply the profile to</param>
        /// <param name="tuningValue">The tuning value that will be updated in the profile</param>
        /// <returns>The updated tuningProfile</returns>
        public ClientTuningProfile GetAutoTuneProfile(string sessionId, decimal tuningValue)
        {
            Contract.Assert(this.clientProfiles != null, "Client profiles cannot be null");
            Contract.Assert(sessionId != null, "SessionId must not be null");

            // The profile is found by its name, the session id, which is the starting profile
            // written by StartTuning. The returned object is changed in place.
            ClientTuningProfile retProfile = this.clientProfiles.GetProfiles().FirstOrDefault((p) => p.Name == sessionId);
            if (retProfile == null)
            {
                Log.LogError("No profile found for id: " + sessionId);
                return null;
            }

            AutoTuneSession session = this.autoTuneDb.GetSession(sessionId);
            if (session == null)
            {
                Log.LogError("No auto tune session found for id : " + sessionId);
                return null;
            }

            // 0 is the sentinel for "no control found". A Target string matching neither case
            // leaves it at 0, so the method returns null.
            uint idToModify = 0;
            switch (session.Target)
            {
                case "Turbo":
                    {
                        ClientTuningControl control = AutoTuning.GetMaxTurboCore(this.tuning);
                        if (control == null)
                        {
                            Log.LogError("Unable to find max turbo core to use");
                            return null;
                        }

                        idToModify = control.Id;
                    }

                    break;

                case "ReferenceClock": 
                    {
                        // The reference clock uses control id 1 directly.
                        idToModify = (uint)TuningControls.BclkFrequency;
                    }

                    break;
            } 

            if (idToModify == 0)
            {
                Log.LogError("Unable to determine control id to use with profile");
                return null;
            }

            ClientTuningProfile.ControlSetting s = retProfile.ControlSettings.FirstOrDefault((p) => p.Id == idToModify);
            if (s == null)
            {
                Log.LogError("No control found in profile for id: " + idToModify);
                return null;
            }

            // The value is stored as a string, using decimal.ToString with the current culture.
            retProfile.ControlSettings.FirstOrDefault((p) => p.Id == idToModify).Value = tuningValue.ToString();

            return retProfile;
        }

        /// <summary>
        /// Initializes Autotune from persisted memory if its still active
        /// Determines what tuning is available and sets the internal variable
        /// </summary>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Complex conditional")]
        public void Initialize()
        {
            this.SupportedTargets = new List<AutoTuneTarget>();

            // TurboRatio1 is checked first. The override control is checked only when TurboRatio1
            // does not qualify. Either one adds the Turbo target once.
            ClientTuningControl turboRatio1 = this.tuning.GetAvailableControls().FirstOrDefault((p) => p.Id == (uint)TuningControls.TurboRatio1);

            // A control qualifies only if it is writable, enabled, changes without a reboot, and
            // has at least one supported value above its default.
            if (turboRatio1 != null
                && turboRatio1.ReadOnly == false
                && turboRatio1.Enabled == true
                && turboRatio1.RequiresReboot == false
                && turboRatio1.SupportedValues != null
                && turboRatio1.SupportedValues.Count((p) => p > turboRatio1.DefaultValue) > 0)
            {
                Log.LogInformation("Turbo Ratio 1 is available for auto-tuning");
                this.SupportedTargets.Add(AutoTuneTarget.Turbo);
            }
            else
            {
                ClientTuningControl turboOverride = this.tuning.GetAvailableControls().FirstOrDefault((p) => p.Id == (uint)TuningControls.TurboOverrideRatio);

                if (turboOverride != null
                    && turboOverride.ReadOnly == false
                    && turboOverride.Enabled == true
                    && turboOverride.RequiresReboot == false
                    && turboOverride.SupportedValues != null
                    && turboOverride.SupportedValues.Count((p) => p > turboOverride.DefaultValue) > 0)
                {
                    Log.LogInformation("Runtime turbo override is available for auto-tuning");
                    this.SupportedTargets.Add(AutoTuneTarget.Turbo);
                }
            }

            ClientTuningControl bclk = this.tuning.GetAvailableControls().FirstOrDefault((p) => p.Id == (uint)TuningControls.BclkFrequency);

            // BCLK passing these checks is only logged. ReferenceClock is never added to
            // SupportedTargets, so StartTuning rejects it.
            if (bclk != null
                && bclk.ReadOnly == false
                && bclk.Enabled == true
                && bclk.RequiresReboot == false
                && bclk.SupportedValues != null
                && bclk.SupportedValues.Count((p) => p > bclk.DefaultValue) > 0)
            {
                Log.LogInformation("BCLK is available for auto-tuning");
            }

            Log.LogInformation("Auto tune starting state is: " + this.State);

            // Attempt to resume autotuning
            switch (this.State)
            {
                case AutoTuneState.Setup:

                    // We have not completed any steps yet, start the first step
                    Log.LogInformation("Found setup step, starting tuning phase");
                    this.UpdateProgress(new AutoTuneProgress
                    {
                        State = AutoTuneState.Setup,
                        EventTime = DateTime.Now,
                        SessionId = this.CurrentSessionId,
                        Message = "Resuming autotune after reboot"
                    });

                    this.BeginTuningStep();
                    break;

                    // we are in the stress loop, start the next step
                    // we are no longer stress testing, assume we failed stress test
                case AutoTuneState.Running:

                    List<AutoTuneProgress> allProgress = this.autoTuneDb.GetProgressBySessionId(this.CurrentSessionId);

                    int maxStep = 0;
                    decimal maxValue = 0;

                    // The highest value and the highest step are taken separately, so they may
                    // come from different progress entries.
                    foreach (AutoTuneProgress a in allProgress)
                    {
                        if (a.TuningValue > maxValue)
                        {
                            maxValue = a.TuningValue;
                        }

                        if (a.StepNumber > maxStep)
                        {
                            maxStep = a.StepNumber;
                        }
                    }

                    // add one final progress entry to ensure orderibility and clean code
                    this.autoTuneDb.AddProgress(new AutoTuneProgress
                    {
                        EventTime = DateTime.Now,
                        TuningValue = maxValue,
                        StepNumber = maxStep,
                        StressState = StressTestState.Failed,
                        State = AutoTuneState.Complete,
                        SessionId = this.CurrentSessionId
                    });

                    this.UpdateState(AutoTuneState.Complete, StressTestState.None);
                    break;
            }

            // Grab stale autotune progress list
            if (!string.IsNullOrEmpty(this.CurrentSessionId))
            {
                Log.LogInformation("Found AutoTuneSessionId: " + this.CurrentSessionId);

                this.CurrentSession = this.autoTuneDb.GetSession(this.CurrentSessionId);
                List<AutoTuneProgress> progressList = this.autoTuneDb.GetProgressBySessionId(this.CurrentSessionId);

                if (progressList != null)
                {
                    progressList.OrderBy(p => p.EventTime).ToList().ForEach(p => this.CurrentProgressList.Add(p));
                }
            }
        }
        
        /// <summary>
        /// Cancels autotuning run
        /// </summary>
        public void Cancel()
        {
            Log.LogInformation("Cancel has been called on Autotune");

            // If autotune is currently running, stop it
            if (this.State == AutoTuneState.Running)
            {
                Log.LogInformation("Auto tune was running, performing cancel");
                this.StopTuning();
                this.RevertToStartingProfile();
            }
            else
            {
                Log.LogInformation("Auto tune is not running, ignoring cancellation");
            }
        }

        /// <summary>
        /// Starts the autotuning routine
        /// </summary>
        /// <param name="target">The target to auto tune too</param>
        /// <param name="stressTime">Time to stress between proposals</param>
        /// <param name="startAtDefault">A value indicating whether to start autotune at its default value, otherwise will start at current value and increment</param>
        /// <returns>a value indicating if we could start autotuning</returns>
        public bool StartTuning(AutoTuneTarget target, TimeSpan stressTime, bool startAtDefault)
        {
            Contract.Assert(this.stressTesting != null, "Stress test cannot be null in start tuning");

            if (!this.SupportedTargets.Contains(target))
            {
                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = this.CurrentSessionId,
                    Message = "Unsupported auto tune target selected"
                });

                Log.LogError("Attempt to start unsupported auto tune target, target: " + target);
                return false;
            }

            Log.LogInformation("Start Autotuning called for target: " + target);

            // State is read from the database, so a session left in Setup or Running after a crash
            // blocks new starts until Initialize moves it on.
            if (this.State == AutoTuneState.Running || this.State == AutoTuneState.Setup)
            {
                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = this.CurrentSessionId,
                    Message = "Cannot start autotune when it is already running"
                });

                Log.LogError("Start tuning when tuning was already running, current state: " + this.State);

                return false;
            }

            this.canceled = false;
            this.startingValue = null;

            // Any stress test left over is cancelled before the new session starts.
            this.stressTesting.CancelTest();

            // A fresh GUID names both the session and its starting profile. Step profiles append
            // the step number to it.
            string sessionId = Guid.NewGuid().ToString();
            this.CurrentSessionId = sessionId;
            // The CurrentSessionId setter already writes this id, so this is a second write of the
            // same value.
            this.autoTuneDb.UpdateSessionId(sessionId);

            AutoTuneSession s = new AutoTuneSession
            {
                SessionId = sessionId,
                StartTime = DateTime.Now,
                Target = target.ToString(),
                StressDuration = (int)stressTime.TotalSeconds
            };

            this.autoTuneDb.CreateSession(s);

            this.UpdateState(AutoTuneState.Setup, StressTestState.None);

            Contract.Assert(this.State == AutoTuneState.Setup, "State must persist correctly");
            // The database is re-read to confirm that the Setup state was stored before any tuning
            // starts.
            if (this.State != AutoTuneState.Setup)
            {
                Log.LogError("Unable to persist auto tune state to database");
                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = this.CurrentSessionId,
                    Message = "An unknown error occurred starting autotune, unable to persist AT state"
                });

                return false;
            }

            // change the state
            this.UpdateProgress(new AutoTuneProgress
            {
                EventTime = DateTime.Now,
                SessionId = sessionId,
                State = AutoTuneState.Setup,
                Message = "Starting AutoTune"
            });

            // The empty step suffix makes this profile's name equal the session id.
            // RevertToStartingProfile and GetAutoTuneProfile look it up by that name. Errors are
            // only logged.
            PersistProfile(this.CurrentSessionId, string.Empty, this.tuning, this.clientProfiles);

            // No restart required
            {
                this.UpdateProgress(new AutoTuneProgress
                {
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    State = AutoTuneState.Setup,
                    Message = "No Restart Required for setup, shiting to tuning phase"
                });

                this.BeginTuningStep();
            }

            return true;
        }

        /// <summary>
        /// Stops current autotuning run
        /// </summary>
        public void StopTuning()
        {
            Log.LogInformation("Stop tuning has been called");
            // Both fields are needed. Join blocks the caller until the tuning thread has finished
            // its catch handling, so the revert that follows in Cancel runs after the thread has
            // exited.
            if (this.cancelEvent != null && this.tuningThread != null)
            {
                Log.LogInformation("Stopping tuning");
                this.canceled = true;
                this.cancelEvent.Set();
                Log.LogInformation("Waiting for tuning thread to exit");
                this.tuningThread.Join();
                Log.LogInformation("tuning thread exited");
                return;
            }

            if (this.cancelEvent == null)
            {
                Log.LogError("Cancel event was null in AT stop tuning");
            }

            if (this.tuningThread == null)
            {
                Log.LogError("There was no tuning thread to cancel");
            }
        }

        /// <summary>
        /// Resets any controls back to their initial values
        /// </summary>
        public void ResetControls()
        {
            // recalcualte the entire state list
            List<AutoTuneProgress> progress = this.autoTuneDb.GetProgressBySessionId(this.CurrentSessionId);
            if (progress != null)
            {
                // These entries are appended without clearing, so calling this again or after
                // Initialize duplicates entries in CurrentProgressList.
                progress.OrderBy(p => p.EventTime).ToList().ForEach(p => this.CurrentProgressList.Add(p));

                // get all events that had to do with controls
                IEnumerable<AutoTuneProgress> controlRelevantProgress = progress.Where((p) => p.ControlId != 0);

                List<ClientTuningControl> availableControls = this.tuning.GetAvailableControls();

                // select each event that doesnt match the current value
                var changedProgress = from a in controlRelevantProgress
                               from b in availableControls
                               where a.ControlId == b.Id && a.TuningValue != b.ActiveValue
                               select new
                               {
                                   p = a,
                                   a = b
                               };

                var progressToCommit = from a in changedProgress
                                       select a.p;

                // propose each recorded value again
                foreach (AutoTuneProgress p in progressToCommit)
                {
                    // A proposal exception leaves success true, so it is logged only once. A
                    // failure on one entry does not stop the others.
                    bool success = true;
                    bool requiresReboot = false;
                    try
                    {
                        List<ClientTuningProposal> proposal = new List<ClientTuningProposal>();
                        proposal.Add(
                            new ClientTuningProposal
                            {
                                Id = p.ControlId,
                                Value = p.TuningValue
                            });

                        Log.LogInformation("Proposing change");
                        List<ClientTuningProposalResult> proposalResults = null;
                        success = this.tuning.ProposeChange(proposal, out proposalResults, out requiresReboot);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(ex, "Exception occurred proposing change");
                    }

                    if (!success)
                    {
                        Log.LogError("Unknown error as proposal failed");
                    }
                }

                // All changes are applied at once after every entry is proposed. Apply throws
                // AutoTuneApplyException on failure.
                ApplyChange(this.tuning);
            }
        }

        /// <summary>
        /// Peresist a profile to the database that represents the current state of tuning. 
        /// This profile is used to restore the machines state to the last state before a reboot occurred.
        /// </summary>
        /// <param name="sessionId">id of the session</param>
        /// <param name="step">Current step of the core loop in autotune</param>
        /// <param name="tuning">The tuning connection</param>
        /// <param name="profiles">The profile manager</param>
        private static void PersistProfile(string sessionId, string step, ITuningConnection tuning, IClientTuningProfiles profiles)
        {
            try
            {
                Contract.Assert(tuning != null, "Tuning connection cannot be null");
                Contract.Assert(profiles != null, "Profiles cannot be null");
                var availableControls = tuning.GetAvailableControls();

                Contract.Assert(availableControls != null, "Available control list should not be null");

                var allControls = from t in availableControls
                                  where !t.ReadOnly
                                  select new ClientTuningProfile.ControlSetting
                                  {
                                      Id = t.Id,
                                      Value = t.ProposedValue.ToString(),
                                      RebootRequired = t.RequiresReboot
                                  };

                ClientTuningProfile newProfile = new ClientTuningProfile();
                newProfile.IsUserVisible = false;
                newProfile.CreationDate = DateTime.Now;
                newProfile.ModifiedDate = DateTime.Now;
                newProfile.Name = sessionId + step;

                allControls.ToList().ForEach(p => newProfile.ControlSettings.Add(p));

                profiles.CreateProfile(newProfile);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred creating starting profile");
            }
        }
        
        /// <summary>
        /// Finds the max turbo core that does not have restriction on applying the value at runtime
        /// </summary>
        /// <param name="conn">The tuning connection to use</param>
        /// <returns>The next tuning control</returns>
        private static ClientTuningControl GetMaxTurboCore(ITuningConnection conn)
        {
            try
            {
                List<ClientTuningControl> allTuningControls = conn.GetAvailableControls();

                // cannot call override if it it is supported it should be used (because it can actually be changed)
                ClientTuningControl overrideControl = allTuningControls.FirstOrDefault((p) => p.Id == (uint)TuningControls.TurboOverrideRatio);
                if (overrideControl != null)
                {
                    return overrideControl;
                }

                // The && binds tighter than ||, so this picks TurboRatio1 through TurboRatio1+3,
                // or TurboRatio24, or TurboRatio25. The one with the highest id wins.
                ClientTuningControl activeTurbo = (from p in allTuningControls
                                                   where p.Id >= (uint)TuningControls.TurboRatio1 + 0
                                                      && p.Id <= (uint)TuningControls.TurboRatio1 + 3
                                                      || p.Id == (uint)TuningControls.TurboRatio24
                                                      || p.Id == (uint)TuningControls.TurboRatio25
                                                   orderby p.Id
                                                   select p).LastOrDefault();

                return activeTurbo;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception getting turbo core to tune");
                return null;
            }
        }

        /// <summary>
        /// Applys a tuning change
        /// </summary>
        /// <param name="tuning">The tuning library to use</param>
        private static void ApplyChange(ITuningConnection tuning)
        {
            Log.LogInformation("Applying tuning change");

            bool success = false;
            try
            {
                // Passing false to ApplyChanges is the same call used everywhere in this class. A
                // thrown exception is treated like a false return.
                success = tuning.ApplyChanges(false);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred applying changes");
            }

            if (!success)
            {
                Log.LogError("Unknown error apply failed");
                // Throwing here ends the TuneGeneric loop through its general handler and sets the
                // state to Error.
                throw new AutoTuneApplyException();
            }
        }

        /// <summary>
        /// Determines whether or not we have acheived minimum tunability to use this control
        /// </summary>
        /// <param name="maxCoreTurbo">The turbo core to check</param>
        /// <returns>true if the and it can be tuned, false otherwise</returns>
        private static bool CheckTuningPreconditions(ClientTuningControl maxCoreTurbo)
        {
            if (maxCoreTurbo == null)
            {
                Log.LogError("Max turbo core was null or not found");
                return false;
            }

            // At least two supported values are needed, or no step up is possible.
            if (maxCoreTurbo.SupportedValues == null || maxCoreTurbo.SupportedValues.Count <= 1)
            {
                Log.LogError("Control lacks tunable supported values");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stresses the system for turbo
        /// Will not return until the test has completed
        /// </summary>
        /// <param name="stressTest">The stress test engine</param>
        /// <param name="testMemory">Value indicating whether to test memory or cpu</param>
        /// <param name="testDuration">The duration of time to stress the system</param>
        /// <param name="cancelEvent">The cancel event object</param>
        /// <param name="progressHandler">The progress handler to notify when progress is made in stress test</param>
        /// <param name="sessionId">The session id for notification purposes</param>
        /// <param name="step">The step for notification purposes</param>
        private static void StressTurbo(IClientStressTesting stressTest, bool testMemory, TimeSpan testDuration, EventWaitHandle cancelEvent, StressProgressHandler progressHandler, string sessionId, int step)
        {
            // Determine the type of stress test to run
            StressTestType type = StressTestType.TurboBoostMax;
            if (testMemory)
            {
                type = StressTestType.TestMemory;
            }

            // Start a stress test
            bool success = stressTest.StartTest(type, testDuration);
            // If the test cannot be started, that counts as a stress failure, so the session
            // completes and reverts.
            if (!success)
            {
                throw new AutoTuneStressFailedException();
            }

            int iteration = 0;
            // One iteration is taken per second of test duration. The loop below waits one second
            // per pass, so the iteration count can run past this total if the test overruns.
            int totalIterations = (int)testDuration.TotalSeconds;

            // Wait until the test completes
            while (stressTest.CurrentStatus.TestState == StressTestState.Running)
            {
                // Wait or cancel event
                if (cancelEvent.WaitOne(1000, true))
                {
                    // cancel event, stop the stress test
                    stressTest.CancelTest();
                    throw new AutoTuneStressCanceledException();
                }

                if (progressHandler != null)
                {
                    progressHandler.Invoke(sessionId, step, iteration, totalIterations);
                }

                iteration++;
            }

            // If model error occured, the test must stop
            if (stressTest.CurrentStatus.TestState == StressTestState.Failed
                || stressTest.CurrentStatus.TestState == StressTestState.FrequencyReqdNotMet
                || stressTest.CurrentStatus.TestState == StressTestState.ThrottleDetected)
            {
                throw new AutoTuneStressFailedException { State = stressTest.CurrentStatus.TestState };
            }
        }

        /// <summary>
        /// Proposed the value to the tuning subsystem
        /// possibily throws an exception if the end of the supported range is reached
        /// </summary>
        /// <param name="control">The control to propose changes to</param>
        /// <param name="nextValueOffset">The Offset Multiplier to propose and increment by</param>
        /// <returns>value of the control that was proposed</returns>
        private decimal ProposeNextValue(ClientTuningControl control, decimal nextValueOffset)
        {
            Log.LogInformation("Proposing next turbo value offset is : " + nextValueOffset);
            // The offset is added to ActiveValue, the value currently in effect, not the first
            // value of the run. The smallest supported value at or above that target is chosen, so
            // gaps in SupportedValues are skipped over.
            var nextValues = from p in control.SupportedValues
                                where p >= control.ActiveValue + nextValueOffset
                                orderby p ascending
                                select p;

            // if there are no supported values greater than the current active value
            decimal nextValue = 0;
            // If there is no supported value at or above the target, AutoTuneEndRangeException is
            // thrown. TuneGeneric treats this as a normal end of the session.
            if (nextValues != null && nextValues.Count() > 0)
            {
                nextValue = nextValues.First();
            }
            else
            {
                Log.LogError("Next value is not within the supported values list");
                throw new AutoTuneEndRangeException();
            }

            bool requiresReboot = false;
            bool success = false;

            try
            {
                List<ClientTuningProposal> proposal = new List<ClientTuningProposal>();
                proposal.Add(
                    new ClientTuningProposal
                    {
                        Id = control.Id,
                        Value = nextValue
                    });

                Log.LogInformation("Proposing change");
                List<ClientTuningProposalResult> proposalResults = null;
                success = this.tuning.ProposeChange(proposal, out proposalResults, out requiresReboot);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred proposing change");
            }

            if (!success)
            {
                Log.LogError("Unknown error as proposal failed");
                throw new AutoTuneProposalException();
            }

            // A change that needs a reboot is refused. The loop depends on applying and then
            // stress testing in the same session.
            if (requiresReboot == true)
            {
                Log.LogError("Auto tune turbo proposal resulted in a requires reboot change, this should not happen");
                throw new AutoTuneProposalException();
            }

            return nextValue;
        }

        /// <summary>
        /// Updates AT engine with newest progress
        /// </summary>
        /// <param name="progress">The progress to update with</param>
        private void UpdateProgress(AutoTuneProgress progress)
        {
            this.autoTuneDb.AddProgress(progress);

            if (this.OnProgress != null)
            {
                // OnProgress has no default handler, so it is checked for null. Progress is stored
                // before listeners are told.
                this.OnProgress(progress);
            }
        }

        
        /// <summary>
        /// Proposes the first value and based on the id, launches a turbo tuning thread
        /// to begin stepping up values
        /// </summary>
        private void BeginTuningStep()
        {
            Log.LogInformation("Beginning tuning step");
            string sessionId = this.CurrentSessionId;

            Log.LogInformation("Session id for tuning step is: " + sessionId);

            AutoTuneSession sessionInfo = this.autoTuneDb.GetSession(sessionId);

            // sessionInfo is read before this check and is not tested for null, so a missing
            // session row fails at the Target comparison below.
            if (sessionId == null)
            {
                Log.LogError("Unable to retrieve AT Session");
                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    Message = "Unable to retrieve AT Session Id"
                });

                this.UpdateState(AutoTuneState.Error, StressTestState.None);

                return;
            }
            else if (sessionInfo.Target == AutoTuneTarget.None.ToString())
            {
                Log.LogError("No valid auto tune target found");
                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    Message = "Unable to retrieve AT target"
                });

                this.UpdateState(AutoTuneState.Error, StressTestState.None);

                return;
            }
            else if (sessionInfo.Target == AutoTuneTarget.Turbo.ToString())
            {
                // Running is persisted before the thread starts. If the app restarts in this
                // state, Initialize treats the session as complete with a failed stress.
                this.UpdateState(AutoTuneState.Running, StressTestState.None);

                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Running,
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    Message = "Beginning tuning phase"
                });

                Log.LogInformation("Auto tuning target turbo started");
                // The thread runs TuneTurbo and reads sessionInfo by capture. cancelEvent is
                // created before Start, so StopTuning always finds it once the thread exists.
                this.tuningThread = new Thread(() =>
                {
                    this.TuneTurbo(new TimeSpan(0, 0, sessionInfo.StressDuration));
                });

                this.cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
                this.tuningThread.Start();
                return;
            }
            else if (sessionInfo.Target == AutoTuneTarget.ReferenceClock.ToString())
            {
                this.UpdateState(AutoTuneState.Running, StressTestState.None);

                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Running,
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    Message = "Beginning tuning phase"
                });

                Log.LogInformation("Auto tuning target turbo started");
                this.tuningThread = new Thread(() =>
                {
                    this.TuneBclk(new TimeSpan(0, 0, sessionInfo.StressDuration));
                });

                this.cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
                this.tuningThread.Start();
                return;
            }

            Log.LogError("Should not ever reach this state in AT");
        }

        
        /// <summary>
        /// Persists the auto tune state and notifies listeners of the change
        /// </summary>
        /// <param name="state">The new auto tune state</param>
        /// <param name="stressState">The stress test state that goes with it</param>
        private void UpdateState(AutoTuneState state, StressTestState stressState)
        {
            this.autoTuneDb.UpdateState(state);
            // The handler starts with an empty delegate, so this call never fails on a null event
            // unless every subscriber is removed.
            this.OnStateChanged(state, stressState);
        }

        /// <summary>
        /// Perform generic tuning routine
        /// Will perform the test setup, propose the new value then make the change such that the proposal and tuning
        /// will apply after a reboot
        /// </summary>
        /// <param name="stressDuration">the duration time of the stress</param>
        /// <param name="controlToTune">to control to tune</param>
        /// <param name="multiplier">The multiplier to apply ot the control</param>
        private void TuneGeneric(TimeSpan stressDuration, ClientTuningControl controlToTune, decimal multiplier)
        {
            Log.LogInformation("Starting Tuning, stress duration: " + stressDuration);

            // Validation of turbo core, perform sanity checks
            if (!CheckTuningPreconditions(controlToTune))
            {
                Log.LogError("Control precondition check failed");
                this.UpdateState(AutoTuneState.Error, StressTestState.None);

                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = this.CurrentSessionId,
                    Message = "Control preconditions not met"
                });
                return;
            }

            Log.LogInformation("Found valid control to tune");

            int autoTuneStep = 0;

            try
            {
                // Stress Test the machine
                Log.LogInformation("Starting Stress test loop");
                
                // This is the active value when tuning begins. It is recorded as the step 0
                // baseline with the multiplier so progress consumers can scale it.
                decimal value = controlToTune.ActiveValue;

                this.UpdateProgress(new AutoTuneProgress
                {
                    State = AutoTuneState.Running,
                    EventTime = DateTime.Now,
                    StepNumber = autoTuneStep,
                    Step = AutoTuneStep.Starting,
                    Message = "Starting default ATStep",
                    SessionId = this.CurrentSessionId,
                    TuningValue = value,
                    Multiplier = multiplier
                });

                // The loop only ends by an exception: stress failure, end of range, cancel, or a
                // proposal or apply error.
                while (true)
                {
                    // Stress Test for Turbo
                    Log.LogInformation("About to stress cpu");

                    this.UpdateProgress(new AutoTuneProgress
                    {
                        State = AutoTuneState.Running,
                        EventTime = DateTime.Now,
                        StepNumber = autoTuneStep,
                        Step = AutoTuneStep.Stressing,
                        Message = "Stressing new value",
                        SessionId = this.CurrentSessionId
                    });

                    // This blocks for the stress duration. It throws on failure or cancellation,
                    // and every exit from the loop goes through those exceptions.
                    StressTurbo(this.stressTesting, false, stressDuration, this.cancelEvent, this.OnStressProgress, this.CurrentSessionId, autoTuneStep);

                    this.UpdateProgress(new AutoTuneProgress
                    {
                        State = AutoTuneState.Running,
                        EventTime = DateTime.Now,
                        StepNumber = autoTuneStep,
                        Step = AutoTuneStep.Complete,
                        Message = "Auto tune step complete",
                        SessionId = this.CurrentSessionId
                    });

                    // Propose next value
                    Log.LogInformation("About to propose next value");
                    // Cancel sets the flag and the event. The event interrupts a running stress
                    // wait, and this flag catches a cancel that arrives after the stress test has
                    // returned.
                    if (this.canceled)
                    {
                        throw new AutoTuneStressCanceledException();
                    }

                    autoTuneStep++;

                    // autoTuneStep is passed as the offset, so each step asks for at least the
                    // current active value plus the step count. For example, with an active value
                    // of 40 after applying 41 at step 1, step 2 asks for the lowest supported
                    // value of 42 or more.
                    decimal nextValue = this.ProposeNextValue(controlToTune, autoTuneStep);

                    this.UpdateProgress(new AutoTuneProgress
                    {
                        State = AutoTuneState.Running,
                        EventTime = DateTime.Now,
                        StepNumber = autoTuneStep,
                        Step = AutoTuneStep.Starting,
                        Message = "Starting new ATStep",
                        SessionId = this.CurrentSessionId
                    });
                    
                    // The profile is persisted after the proposal but before apply. ProposedValue
                    // then already holds the new value, so the profile named session id plus step
                    // records the value about to be tested.
                    PersistProfile(this.CurrentSessionId, autoTuneStep.ToString(), this.tuning, this.clientProfiles);

                    this.UpdateProgress(new AutoTuneProgress
                    {
                        State = AutoTuneState.Running,
                        EventTime = DateTime.Now,
                        StepNumber = autoTuneStep,
                        Step = AutoTuneStep.Applying,
                        Message = "Applying new value: " + nextValue,
                        SessionId = this.CurrentSessionId,
                        TuningValue = nextValue,
                        Multiplier = multiplier
                    });

                    // Apply the change
                    ApplyChange(this.tuning);
                }
            }
            catch (AutoTuneStressFailedException ex)
            {
                Log.LogError(ex, "Auto tune stress test failed, this is the end of the at progress");

                // Revert to the known good state
                if (!this.RevertToStartingProfile())
                {
                    return;
                }

                this.UpdateProgress(
                    new AutoTuneProgress
                    {
                        StepNumber = autoTuneStep,
                        StressState = ex.State,
                        State = AutoTuneState.Complete,
                        EventTime = DateTime.Now,
                        Message = "Auto tune completed due to a failing stress test",
                        SessionId = this.CurrentSessionId
                    });

                this.UpdateState(AutoTuneState.Complete, ex.State);

                if (this.OnAutoTuneFailed != null)
                {
                    this.OnAutoTuneFailed();
                }
            }
            catch (AutoTuneEndRangeException ex)
            {
                Log.LogError(ex, "End of tuning range reached during autotuning, completing session");

                // Revert to the known good state
                if (!this.RevertToStartingProfile())
                {
                    return;
                }

                this.UpdateState(AutoTuneState.Complete, StressTestState.None);
            }
            catch (AutoTuneStressCanceledException ex)
            {
                Log.LogError(ex, "Auto tune was canceled");
                // The cancel path does not revert here. Cancel reverts after joining the thread,
                // and so does RevertToStartingProfile.
                this.UpdateState(AutoTuneState.Canceled, StressTestState.None);

                this.UpdateProgress(
                    new AutoTuneProgress
                    {
                        StepNumber = autoTuneStep,
                        State = AutoTuneState.Canceled,
                        EventTime = DateTime.Now,
                        Message = "Auto Tune was cancelled",
                        SessionId = this.CurrentSessionId
                    });

                if (this.OnAutoTuneFailed != null)
                {
                    this.OnAutoTuneFailed();
                }
            }
            catch (Exception ex)
            {
                // Proposal and apply failures land here. The state becomes Error and the controls
                // are not reverted.
                Log.LogError(ex, "Exception occurred during AutoTuning");
                this.UpdateState(AutoTuneState.Error, StressTestState.None);

                this.UpdateProgress(new AutoTuneProgress
                {
                    StepNumber = autoTuneStep,
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    Message = "Auto Tune failed with an unknown error",
                    SessionId = this.CurrentSessionId
                });
            }
        }

        /// <summary>
        /// The core verion of TuneBclk
        /// Will setup everything required and then begin proposing and continually stressing 
        /// until a failure occurs or the next proposal fails
        /// 
        /// post-condition: 
        /// - the winning value will be persisted in the last profile if the user chooses to save those settings
        /// - the profile will not be applied, the app should resume after the system reboots for another test
        /// </summary>
        /// <param name="stressDuration">the duration time of the stress</param>
        private void TuneBclk(TimeSpan stressDuration)
        {
            Log.LogInformation("Starting Tuning BCLK, stress duration: " + stressDuration);

            // Determine if a control exists to tune bclk
            ClientTuningControl bclk = this.tuning.GetAvailableControls().FirstOrDefault((p) => p.Id == (uint)TuningControls.BclkFrequency);
            this.startingValue = bclk;

            // Determine the Max Core
            ClientTuningControl maxCoreTurbo = AutoTuning.GetMaxTurboCore(this.tuning);

            // For BCLK the multiplier passed in is the default turbo ratio of the max turbo core.
            // maxCoreTurbo is dereferenced without a null check.
            this.TuneGeneric(stressDuration, bclk, maxCoreTurbo.DefaultValue);
        }
  
        /// <summary>
        /// The core verion of TuneTurbo
        /// Will setup everything required and then begin proposing and continually stressing 
        /// until a failure occurs or the next proposal fails
        /// 
        /// post-condition: 
        /// - the winning value will be persisted in the last profile if the user chooses to save those settings
        /// - the profile will not be applied, the app should resume after the system reboots for another test
        /// </summary>
        /// <param name="stressDuration">the duration time of the stress</param>
        private void TuneTurbo(TimeSpan stressDuration)
        {
            Log.LogInformation("Starting Tuning turbo, stress duration: " + stressDuration);

            ClientTuningControl maxCoreTurbo = AutoTuning.GetMaxTurboCore(this.tuning);
            // The control object is stored as it was read before any step. It is used only as a
            // non-null marker that tuning began; see RevertToStartingProfile.
            this.startingValue = maxCoreTurbo;

            // determine the multiplier by comparing to bclk first
            decimal multiplier = 100;
            ClientTuningControl bclk = this.tuning.GetAvailableControls().FirstOrDefault((p) => p.Id == (uint)TuningControls.BclkFrequency);
            if (bclk != null)
            {
                multiplier = bclk.ActiveValue;
            }

            ClientTuningControl busRatioSelect = this.tuning.GetAvailableControls().FirstOrDefault((p) => p.Id == (uint)TuningControls.BusRationSelect);
            if (busRatioSelect != null)
            {
                multiplier = multiplier * busRatioSelect.ActiveValue;
            }

            this.TuneGeneric(stressDuration, maxCoreTurbo, multiplier);
        }

        /// <summary>
        /// Reverts back to the startig profile
        /// used before the tuning task ends, so as to not leave the machine in a 
        /// dangerous state. False when the starting values could not be restored; the session is
        /// then in Error.
        /// </summary>
        private bool RevertToStartingProfile()
        {
            Log.LogInformation("Reverting back to starting profile");

            // startingValue is set only once TuneTurbo or TuneBclk has run. StartTuning clears it
            // first, so a cancel before the tuning thread starts reverts nothing.
            if (this.startingValue != null)
            {
                // The starting profile is the one whose name is the bare session id, because
                // StartTuning persists it with an empty step suffix. Per-step profiles are named
                // session id plus step number, so they never match here. SingleOrDefault throws if
                // two profiles share the name.
                ClientTuningProfile profile = this.clientProfiles.GetProfiles().SingleOrDefault(p => p.Name == this.CurrentSessionId);
                if (profile == null)
                {
                    return true;
                }

                List<ClientTuningProposal> proposalValues = new List<ClientTuningProposal>();
                foreach (ClientTuningProfile.ControlSetting setting in profile.ControlSettings)
                {
                    if (setting.RebootRequired)
                    {
                        continue;
                    }

                    proposalValues.Add(new ClientTuningProposal
                    {
                        Id = setting.Id,
                        Value = Convert.ToDecimal(setting.Value)
                    });
                }

                bool requiresReboot = false;
                bool success = false;

                List<ClientTuningProposalResult> proposalResult = null;
                // Runtime controls stored in the profile are proposed together as one batch.
                // The starting values are applied only when the proposal succeeds and needs no
                // reboot. Otherwise the revert is reported as an error.
                try
                {
                    TuningResult result = this.tuning.ProposeChange(proposalValues, out proposalResult, out requiresReboot);
                    if (result && !requiresReboot)
                    {
                        result = this.tuning.ApplyChanges(false);
                    }

                    // NoChangesFromProposal means the starting values are already in effect.
                    success = (result && !requiresReboot) || result.GeneralCode == TuningErrorCode.NoChangesFromProposal;
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Exception occurred reverting to starting profile");
                }

                if (!success)
                {
                    Log.LogError("Unable to revert to starting profile");
                    this.UpdateState(AutoTuneState.Error, StressTestState.None);
                    this.UpdateProgress(new AutoTuneProgress
                    {
                        State = AutoTuneState.Error,
                        EventTime = DateTime.Now,
                        SessionId = this.CurrentSessionId,
                        Message = "Unable to restore starting values"
                    });
                }

                return success;
            }

            return true;
        }
    }
}
