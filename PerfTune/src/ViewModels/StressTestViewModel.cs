/*
 * Runs a queue of stress tests behind the UI. Initialize wraps the manager's tests and sets up the
 * button tags, and selection and duration events keep the total time and Start availability
 * current. StartTests copies the selection, starts the first test through StartNextTest and
 * launches PollTest on a new thread. About once a second that thread reads the manager's status,
 * updates remaining time and progress, and passes throttle events to LogThrottlingEvents, which
 * merges them by cause. When the status leaves Running, the summary and a result entry replace the
 * visible log and OnStressTestComplete fires. Log entries are added through the dispatcher given
 * to SetDispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels
{
    public class StressTestViewModel : ViewModelBase<StressTestViewModel>, IButtonViewModel, IStressTest
    {
        /// <summary>
        /// Attached bool property whose changes are handed to ButtonViewModelHandler.Callback;
        /// GetButtonHandler and SetButtonHandler are its accessors.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached(
            "ButtonHandler",
            typeof(bool),
            typeof(StressTestViewModel),
            new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// Matched in ButtonClick against the PropertyName that SetupTags puts in StartButtonTag.
        /// </summary>
        private const string StartActionKey = "Start";

        /// <summary>
        /// Event name passed to the telemetry manager by Updatetelemetry, once for each selected
        /// test at start.
        /// </summary>
        private const string StressTestEvntName = "StressTest";

        /// <summary>
        /// Matched in ButtonClick against the PropertyName that SetupTags puts in StopButtonTag.
        /// </summary>
        private const string StopActionKey = "Stop";

        // In seconds
        private const int pollingDuration = 1;

        private bool isTotalTimeVisible = false;

        private bool isLogVisible = false;

        /// <summary>
        /// Set by CancelTest and read by PollTest, so a canceled run's final entry is labelled
        /// Stopped whatever status the manager reports; StartTests clears it.
        /// </summary>
        private bool isCanceled = false;

        private DateTime currentTestStartTime;

        /// <summary>
        /// StartTests reaches this through StartNextTest, and the polling thread uses it to change
        /// StatusMessages, so SetDispatcher has to be called before a test starts.
        /// </summary>
        private Dispatcher _dispatcher;

        private string totalTestDuration;

        /// <summary>
        /// Loop condition of PollTest, read straight from the field; it must be true before the
        /// polling thread starts, and any status other than Running sets it false to end the loop.
        /// </summary>
        private bool isTestRunning = false;

        private StressTestStatus testStatus = StressTestStatus.NotRunning;

        private Thread pollingThread;

        private bool isStartOptionEnabled = false;

        /// <summary>
        /// Ordered entries for the current test: the Waiting entry from StartNextTest, plus each
        /// throttle entry once its cause is no longer reported. StartNextTest replaces it for each
        /// test, and it is set to null after being flushed.
        /// </summary>
        private List<StressTestLogMessage> summaryList = null;

        /// <summary>
        /// Open throttle entries, one per cause string. Keys are the latest ThrottleEvent reported
        /// for that cause, but lookups compare the cause field, not the key object. PollTest
        /// creates it anew for each run and sets it to null when it is flushed, which turns off
        /// throttle tracking in LogThrottlingEvents.
        /// </summary>
        private Dictionary<ThrottleEvent, StressTestLogMessage> CacheThrottlingResults = null;

        private IStressTestManager testManager;

        private string remainingTestTimeDisplay;

        private string totalTestTimeDisplay;

        private string lastTestRunDisplay;

        /// <summary>
        /// Subscribes to selection changes on the resolved manager so Start availability and total
        /// time follow the selection; the state manager is resolved only to assert that it exists.
        /// </summary>
        public StressTestViewModel()
        {
            this.ActiveTestId = string.Empty;
            this.ActiveTests = new List<string>();

            IStressTestManager mgr = IoC.Resolve<IStressTestManager>();
            mgr.OnSelectedTestChanged += this.OnSelectedTestChanged;
            this.StatusMessages = new ObservableCollection<StressTestLogMessage>();

            IStateManager stateMgr = IoC.Resolve<IStateManager>();
            Contract.Assert(stateMgr != null, "stateManager must not be null");
        }

        /// <summary>
        /// Raised on the polling thread, once, when polling sees the test leave Running.
        /// </summary>
        public event EventHandler OnStressTestComplete;

        /// <summary>
        /// Must be called before StartTests, since changes to StatusMessages from StartNextTest and
        /// from the polling thread are posted through this dispatcher.
        /// </summary>
        public void SetDispatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public string TotalTestDuration
        {
            get
            {
                return this.totalTestDuration;
            }

            set
            {
                this.totalTestDuration = value;
                this.NotifyPropertyChanged(p => p.TotalTestDuration);
            }
        }

        /// <summary>
        /// The visible log. At the end of a test it is replaced by the summary entries followed by
        /// the final result entry.
        /// </summary>
        public ObservableCollection<StressTestLogMessage> StatusMessages { get; set; }

        public string LastTestRunDisplay
        {
            get
            {
                return this.lastTestRunDisplay;
            }

            set
            {
                this.lastTestRunDisplay = value;
                this.NotifyPropertyChanged(p => p.LastTestRunDisplay);
            }
        }

        public bool IsLogVisible
        {
            get
            {
                return isLogVisible;
            }

            set
            {
                isLogVisible = value;
                NotifyPropertyChanged(p => p.IsLogVisible);
            }
        }

        public bool IsTestRunning
        {
            get
            {
                return this.isTestRunning;
            }

            private set
            {
                this.isTestRunning = value;
                this.NotifyPropertyChanged(p => p.IsTestRunning);
            }
        }

        public bool IsTotalTimeVisible
        {
            get
            {
                return isTotalTimeVisible;
            }

            set
            {
                isTotalTimeVisible = value;
                NotifyPropertyChanged(p => p.IsTotalTimeVisible);
            }
        }

        public string RemainingTestTimeDisplay
        {
            get
            {
                return remainingTestTimeDisplay;
            }

            set
            {
                remainingTestTimeDisplay = value;
                NotifyPropertyChanged(p => p.RemainingTestTimeDisplay);
            }
        }

        public string TotalTestTimeDisplay
        {
            get
            {
                return totalTestTimeDisplay;
            }

            set
            {
                totalTestTimeDisplay = value;
                NotifyPropertyChanged(p => p.TotalTestTimeDisplay);
            }
        }

        public bool IsStartOptionEnabled
        {
            get
            {
                return isStartOptionEnabled;
            }

            set
            {
                this.isStartOptionEnabled = value;
                NotifyPropertyChanged(p => p.IsStartOptionEnabled);
            }
        }

        /// <summary>
        /// Percent complete, 0 to 100. It is set through UpdateProgress, which raises the change
        /// notification this auto-property does not raise itself.
        /// </summary>
        public double StressProgress { get; set; }

        public ButtonTag StartButtonTag { get; set; }

        /// <summary>
        /// Id of the test being polled; PollTest looks up its duration and name in AvailableTests
        /// by this id.
        /// </summary>
        public string ActiveTestId { get; set; }

        /// <summary>
        /// Ids still waiting to run. StartNextTest removes the head, so while polling this holds
        /// only the tests after the current one.
        /// </summary>
        public List<string> ActiveTests { get; set; }

        public ButtonTag StopButtonTag { get; set; }

        public StressTestStatus TestStatus
        {
            get
            {
                return testStatus;
            }

            private set
            {
                testStatus = value;
                NotifyPropertyChanged(p => p.TestStatus);
            }
        }

        public List<StressTestItemViewModel> AvailableTests { get; private set; }

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// Initializes the component.
        /// </summary>
        public void Initialize()
        {
            // Must run before StartTests and before the selection handlers, which read testManager
            // and AvailableTests.
            this.testManager = IoC.Resolve<IStressTestManager>();
            this.testManager.Initialize();
            AvailableTests = new List<StressTestItemViewModel>();

            var tests = testManager.GetAvailableTests();
            // Wraps each available test, and each wrapper's duration event re-evaluates Start
            // availability and total time.
            AvailableTests = tests.Select(p => new StressTestItemViewModel(p)).ToList();
            AvailableTests.ForEach(p => p.OnTestDurationChanged += this.OnTestDurationChanged);
            SetupTags();
            // Computes the initial total and Start state for whatever is already selected.
            this.UpdateTotalStressTestTime();
        }

        public void StartTests()
        {
            // The log is cleared and shown even when the run is refused below for having no
            // selection.
            this.StatusMessages.Clear();
            IsLogVisible = true;
            isCanceled = false;
            if (this.testManager.SelectedTestIds.Count == 0)
            {
                MessageBox.Show("Please select a test");
                return;
            }

            // Copies the selection so later selection changes do not alter the running queue.
            this.ActiveTests = this.testManager.SelectedTestIds.ToList();

            int totalDuration = 0;
            foreach (var curTestId in this.ActiveTests)
            {
                StressTestItemViewModel test = AvailableTests.FirstOrDefault(p => p.Id == curTestId);
                // checked makes an overflow of the summed seconds throw OverflowException instead
                // of wrapping to a negative value. Telemetry is recorded for each test in this
                // loop, before the zero-duration check can abort the start.
                totalDuration = checked(totalDuration + test.TestDuration);
                this.Updatetelemetry(test.Id, test.TestDuration);
            }

            // Example: two selected tests of 0 seconds each sum to 0, so nothing starts and only
            // an error is logged.
            if (totalDuration <= 0)
            {
                Logging.LogError("Attempt to start a stress test with a 0 duration");
                return;
            }

            IsTotalTimeVisible = false;
            // The overall remaining time is shown only when more than one test is queued.
            if (ActiveTests.Count > 1)
            {
                IsTotalTimeVisible = true;
            }

            // ActiveTestId is set here only to validate the first id; StartNextTest sets it again
            // after removing that id from the queue.
            this.ActiveTestId = this.ActiveTests.First();
            var activeTest = AvailableTests.FirstOrDefault(p => p.Id == this.ActiveTestId);

            if (activeTest == null)
            {
                Logging.LogError("Invalid test id specified");
                return;
            }

            this.StartNextTest();

            // IsTestRunning has to be true before the thread starts, otherwise PollTest's loop
            // condition fails at once and the thread exits.
            this.IsTestRunning = true;
            this.pollingThread = new Thread(this.PollTest);
            this.pollingThread.Start();
            this.TestStatus = StressTestStatus.Running;
            IoC.Resolve<IRestartManager>().StartOnReboot(false);
        }

        /// <summary>
        /// Does not stop polling directly. The loop ends when the manager next reports a status
        /// other than Running, and isCanceled makes that final entry read Stopped. Failures from
        /// the manager are logged, not thrown.
        /// </summary>
        public void CancelTest()
        {
            try
            {
                isCanceled = true;
                this.testManager.StopTest();
                this.StressProgress = 0;
            }
            catch (Exception e)
            {
                Logging.LogError(e + "Exception occurred cancelling test");
            }
        }

        /// <summary>
        /// Receives the PropertyName of the clicked tag; names other than the two keys are ignored.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case StartActionKey:
                    this.StartTests();
                    break;

                case StopActionKey:
                    this.CancelTest();
                    break;
            }
        }

        /// <summary>
        /// Days and hours appear only when they are non-zero; minutes and seconds always appear.
        /// Example: 1 day 2 h 3 min 4 s gives "1 days, 2 hours, 3 minutes, 4 seconds.", and 90
        /// seconds gives "1 minutes, 30 seconds.". Only these components are used, so fractions of
        /// a second are dropped.
        /// </summary>
        private static string CreateTimeString(TimeSpan elapsed)
        {
            string elapsedTime = String.Empty;
            if (elapsed.Days > 0)
            {
                elapsedTime = string.Format(CultureInfo.CurrentCulture, "{0} days, ", elapsed.Days);
            }

            if (elapsed.Hours > 0)
            {
                elapsedTime += string.Format(CultureInfo.CurrentCulture, "{0} hours, ", elapsed.Hours);
            }

            elapsedTime += string.Format(CultureInfo.CurrentCulture, "{0} minutes, {1} seconds.", elapsed.Minutes, elapsed.Seconds);
            return elapsedTime;
        }

        /// <summary>
        /// Records one event whose single pair maps the test id to its duration in whole minutes.
        /// Integer division truncates, so 150 seconds becomes "2 mins" and 59 seconds becomes "0
        /// mins".
        /// </summary>
        private void Updatetelemetry(string stessTestname, int testDuration)
        {
            int testDurationMins = testDuration / 60;
            string testDurationMinsString = (testDurationMins.ToString()) + " mins";
            ITelemetryManager tManager = IoC.Resolve<ITelemetryManager>();
            tManager.RecordEvent(StressTestEvntName, 1, new[] { new KeyValuePair<String, String>(stessTestname, testDurationMinsString) });
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Call is valid for 3.5 SP1")]
        private void StartNextTest()
        {
            // Pops the next queued id and starts it; with an empty queue nothing happens.
            if (this.ActiveTests.Count == 0)
            {
                return;
            }

            string testId = string.Empty;
            testId = this.ActiveTests[0];
            this.ActiveTests.RemoveAt(0);
            this.ActiveTestId = testId;

            this.currentTestStartTime = DateTime.Now;
            IStressTestManager manager = IoC.Resolve<IStressTestManager>();

            StressTestItemViewModel test = AvailableTests.FirstOrDefault(p => p.Id == testId);

            IoC.Resolve<IRestartManager>().StartOnReboot(false);
            // The duration goes to the manager as seconds; the item is looked up in AvailableTests
            // by the same id PollTest will use.
            manager.StartTest(testId, new TimeSpan(0, 0, test.TestDuration));
            this.UpdateProgress(0);
            // A fresh summary for each test; LogThrottlingEvents appends to it and flushes it at
            // the end.
            this.summaryList = null;
            this.summaryList = new List<StressTestLogMessage>();

            var testStartedText = string.Format(CultureInfo.CurrentCulture, "{0} started at {1}.", test.Name, DateTime.Now.ToShortTimeString());
            // The Waiting entry is both shown now and kept in summaryList, so it survives when the
            // final flush clears StatusMessages and replays the summary.
            var logItem = new StressTestLogMessage
            {
                Status = StressTestStatus.Waiting,
                TestName = test.Name,
                ElapsedTime = DateTime.Now.ToShortTimeString()
            };

            // Posted to the dispatcher, as are all later additions to StatusMessages made from the
            // polling thread.
            _dispatcher.BeginInvoke(new ThreadStart(() => {
                StatusMessages.Add(logItem);
            }));

            this.summaryList.Add(logItem);
        }

        /// <summary>
        /// Runs three passes per poll. It closes cached entries whose cause is no longer reported,
        /// merges the currently reported events into the cache by cause, and, when spitAll is set,
        /// flushes cache and summary into the visible log. Example: cause X seen on the first poll
        /// shows a cause-only line and is cached. Seen again, its entry keeps the first start time
        /// with the new end time. Absent on a later poll, it moves to summaryList.
        /// </summary>
        private void LogThrottlingEvents(StressTestProgress progress, string elapsed, string currentTestName, bool spitAll = false)
        {
            try
            {
                if (CacheThrottlingResults != null && progress.ThrottleEvents != null)
                {
                    //sweep for Removed Throttling events and add its summary to summaryList and remove          
                    // it from list.
                    List<ThrottleEvent> cleanUp = new List<ThrottleEvent>();
                    // Removal is deferred to cleanUp because removing from a Dictionary while
                    // enumerating it throws InvalidOperationException.
                    foreach (KeyValuePair<ThrottleEvent, StressTestLogMessage> item in CacheThrottlingResults)
                    {
                        bool found = false;
                        foreach (ThrottleEvent telemetry in progress.ThrottleEvents)
                        {
                            // Matching is by cause string, since each poll may report new
                            // ThrottleEvent objects for the same cause.
                            if (item.Key.cause == telemetry.cause)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            this.summaryList.Add(item.Value);
                            cleanUp.Add(item.Key);
                        }
                    }

                    foreach (var cleanItem in cleanUp)
                    {
                        CacheThrottlingResults.Remove(cleanItem);
                    }
                }

                // Report New throttling events
                if (progress.ThrottlingDetected && CacheThrottlingResults != null && progress.ThrottleEvents != null)
                {
                    // maintain a cached throttle dictionary containing the cause and timeStamp
                    // also spit the previous cause to the MW
                    foreach (var item in progress.ThrottleEvents)
                    {
                        // The full entry with start and end times is only cached here. It reaches
                        // the visible log through summaryList when the cause closes or at the
                        // final flush.
                        StressTestLogMessage logItem = new StressTestLogMessage()
                        {
                            TestName = currentTestName,
                            Status = progress.Status,
                            Passed = progress.Passed,
                            ElapsedTime = elapsed,
                            Throttled = true,
                            Cause = item.cause,
                            StartTime = "from " + item.throttleTimeStart.ToLocalTime().ToLongTimeString(),
                            EndTime = "to " + item.throttleTimeEnd.ToLocalTime().ToLongTimeString(),
                        };

                        bool keyFound = false;
                        ThrottleEvent matchedKey = null;

                        foreach (var key in CacheThrottlingResults.Keys)
                        {
                            if (key.cause == item.cause)
                            {
                                keyFound = true;
                                matchedKey = key;
                                break;
                            }
                        }

                        // Keeps the start time from the first report of this cause and takes the
                        // end time from the newest one; the key is swapped so the newest event
                        // becomes the key.
                        if (keyFound)
                        {
                            // the throttle event is already added with only end time
                            // modify the start time in the matched key.
                            logItem.StartTime = CacheThrottlingResults[matchedKey].StartTime;
                            // Removing before adding matters: Add throws ArgumentException if an
                            // equal key is still present.
                            CacheThrottlingResults.Remove(matchedKey);
                            CacheThrottlingResults.Add(item, logItem);
                        }
                        else
                        {
                            // Spit only the Cause to the Stress MW since the Time window has not yet been recorded.
                            StressTestLogMessage log = new StressTestLogMessage()
                            {
                                Cause = item.cause,
                                Status = progress.Status,
                                Throttled = true,
                            };

                            // Only the first report of a cause produces a visible line while the
                            // test runs.
                            _dispatcher.BeginInvoke(new ThreadStart(() => {
                                StatusMessages.Add(log);
                            }));
                            CacheThrottlingResults.Add(item, logItem);
                        }
                    }

                    // Clearing the manager's event list is posted to the dispatcher, so it runs
                    // after this method returns rather than at once.
                    this._dispatcher.BeginInvoke(new ThreadStart(() => progress.ThrottleEvents.Clear()));
                }

                if (spitAll)
                {
                    // test completed stop hogging memory and spit everything , create a summary and log
                    if (CacheThrottlingResults != null)
                    {
                        foreach (var item in CacheThrottlingResults)
                        {
                            this.summaryList.Add(item.Value);
                        }
                    }

                    // The clear and the adds are posted in that order at the same priority, so the
                    // dispatcher runs the clear first and the log ends up holding the summary
                    // entries in summary order.
                    this._dispatcher.BeginInvoke(new ThreadStart(() => StatusMessages.Clear()));
                    foreach (var entry in this.summaryList)
                    {
                        this._dispatcher.BeginInvoke(new ThreadStart(() => StatusMessages.Add(entry)));
                    }

                    // Nulling both ends throttle tracking for the run: the cache checks above skip
                    // later calls until PollTest creates a new cache.
                    CacheThrottlingResults = null;
                    this.summaryList = null;
                }
            }
            catch (Exception e)
            {
                // Any exception here is logged and swallowed, so throttle logging does not end the
                // polling loop.
                Logging.LogError(e + "Exception While logging Stress results");
            }
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Call is valid for 3.5 sp1")]
        private void PollTest()
        {
            // For a new stress test Create a fresh HashTable 
            this.CacheThrottlingResults = null;
            // A new cache for each run, so causes from an earlier run are not merged into this
            // one.
            this.CacheThrottlingResults = new Dictionary<ThrottleEvent, StressTestLogMessage>();

            // The stopwatch starts with polling and is not reset for each test, so elapsed time
            // counts from the start of the run.
            var stopWatch = Stopwatch.StartNew();
            while (ApplicationManager.Running && this.isTestRunning)
            {
                var elapsed = TimeSpan.FromMilliseconds(stopWatch.ElapsedMilliseconds);
                // Looked up on each iteration by ActiveTestId, the id StartNextTest last started.
                StressTestItemViewModel test = AvailableTests.FirstOrDefault(p => p.Id == ActiveTestId);
                TimeSpan fullDuration = new TimeSpan(0, 0, test.TestDuration);
                // The remaining time is clamped at zero below once the elapsed time passes the
                // duration.
                TimeSpan remainingTime = fullDuration - elapsed;
                // Example: a 60-second test at 75 s elapsed gives -15 s, which is clamped to zero
                // so the text reads "0 minutes, 0 seconds.".
                if (remainingTime.Ticks < 0)
                {
                    remainingTime = new TimeSpan(0, 0, 0, 0);
                }

                RemainingTestTimeDisplay = CreateTimeString(remainingTime);

                // Updated only while tests remain queued after the current one. The total is the
                // summed duration of every entry in AvailableTests minus the elapsed time, clamped
                // at zero.
                if (ActiveTests.Count > 0)
                {
                    int totalDurationSeconds = AvailableTests.Sum(p => p.TestDuration);
                    TimeSpan totalduration = new TimeSpan(0, 0, totalDurationSeconds);
                    TimeSpan totalTimeRemaining = totalduration - elapsed;
                    if (totalTimeRemaining.Ticks < 0)
                    {
                        totalTimeRemaining = new TimeSpan(0, 0, 0);
                    }

                    TotalTestTimeDisplay = CreateTimeString(totalTimeRemaining);
                }

                // With no tests left in the queue, the overall remaining-time display is hidden.
                if (ActiveTests.Count == 0)
                {
                    IsTotalTimeVisible = false;
                }

                StressTestProgress progress = testManager.GetStatus();
                // Only Running leaves IsTestRunning true; any other status ends the loop after the
                // rest of this iteration.
                switch (progress.Status)
                {
                    case StressTestStatus.Running:
                        this.UpdateProgress(progress.PercentComplete);
                        break;

                    case StressTestStatus.Complete:
                        // Completion sets the bar to 100 whatever percentage was last reported.
                        this.UpdateProgress(100);
                        this.IsTestRunning = false;
                        break;

                    case StressTestStatus.NotRunning:
                        this.IsTestRunning = false;
                        break;

                    default:
                        this.IsTestRunning = false;
                        break;
                }

                this.TestStatus = progress.Status;

                if (progress.Status == StressTestStatus.Running)
                {
                    string elapsedTimeString = CreateTimeString(elapsed);
                    // this method will loop through the throttling causes
                    // update log throttling events for all that show start and stop time.
                    // but keep it hidden from the Stress MW
                    LogThrottlingEvents(progress, elapsedTimeString, test.Name, false);
                }
                else
                {
                    // Runs once, on the iteration that sees the test leave Running.
                    IoC.Resolve<IRestartManager>().CleanupRebootIfNecessary();

                    string elapsedTimeString = CreateTimeString(elapsed);

                    var logItem = new StressTestLogMessage
                    {
                        TestName = test.Name,
                        Status = progress.Status,
                        Passed = progress.Passed,
                        ElapsedTime = elapsedTimeString
                    };

                    // A cancel marks the entry Stopped even if the manager reports another status.
                    if (StressTestStatus.Stopped == progress.Status || this.isCanceled)
                    {
                        logItem.Status = StressTestStatus.Stopped;
                    }

                    // since Test is Stopped, reset the throttle events
                    // spit all the events to stress MW
                    this.LogThrottlingEvents(progress, elapsedTimeString, test.Name, true);
                    // Posted after the flush's clear and replay, so the result entry appears last,
                    // below the summary.
                    this._dispatcher.BeginInvoke(new ThreadStart(() => {
                        StatusMessages.Add(logItem);
                    }));

                    LastTestRunDisplay = DateTime.Now.ToString(CultureInfo.CurrentCulture);

                    // Raised on the polling thread, not through the dispatcher.
                    if (OnStressTestComplete != null)
                    {
                        OnStressTestComplete.Invoke(this, new EventArgs());
                    }
                }

                // pollingDuration is in seconds, so each iteration waits 1000 ms before polling
                // again.
                Thread.Sleep(pollingDuration * 1000);
            }

            // Drops the per-run state once polling ends, whether by a finished test or by
            // application shutdown.
            this.CacheThrottlingResults = null;
            this.summaryList = null;
            if (stopWatch != null)
            {
                stopWatch.Stop();
            }
        }

        private void SetupTags()
        {
            // The tags carry this view model and the key that ButtonClick dispatches on; both stay
            // null until Initialize calls this.
            this.StartButtonTag = new ButtonTag
            {
                PropertyName = StressTestViewModel.StartActionKey,
                ViewModel = this
            };

            this.StopButtonTag = new ButtonTag
            {
                PropertyName = StressTestViewModel.StopActionKey,
                ViewModel = this
            };
        }

        /// <summary>
        /// Stores the progress and raises the notification that the StressProgress auto-property
        /// does not raise itself.
        /// </summary>
        private void UpdateProgress(double progress)
        {
            StressProgress = progress;
            this.NotifyPropertyChanged(p => p.StressProgress);
        }

        /// <summary>
        /// testId is not used: any selection change re-evaluates the whole selection.
        /// </summary>
        private void OnSelectedTestChanged(object sender, string testId)
        {
            UpdateStartOptionEnabled();
            this.UpdateTotalStressTestTime();
        }

        /// <summary>
        /// Ids not found in AvailableTests add nothing. Example: selected durations 0 and 120 give
        /// a total of 120, the text "2 minutes, 0 seconds." and Start enabled. Because this runs
        /// after UpdateStartOptionEnabled in both handlers, its result is the one
        /// IsStartOptionEnabled keeps.
        /// </summary>
        private void UpdateTotalStressTestTime()
        {
            int totalDuration = 0;

            IStressTestManager mgr = IoC.Resolve<IStressTestManager>();
            if (mgr.SelectedTestIds.Count > 0)
            {
                foreach (var curTestId in mgr.SelectedTestIds)
                {
                    StressTestItemViewModel test = AvailableTests.FirstOrDefault(p => p.Id == curTestId);
                    if (test != null)
                    {
                        totalDuration = checked(totalDuration + test.TestDuration);
                    }
                }
            }

            TotalTestDuration = CreateTimeString(new TimeSpan(0, 0, totalDuration));
            if (totalDuration > 0 && mgr.SelectedTestIds.Count > 0)
            {
                IsStartOptionEnabled = true;
            }
            else
            {
                IsStartOptionEnabled = false;
            }
        }

        /// <summary>
        /// Enables Start only if something is selected and no found item has a duration of 0; ids
        /// missing from AvailableTests are ignored.
        /// </summary>
        private void UpdateStartOptionEnabled()
        {
            IStressTestManager mgr = IoC.Resolve<IStressTestManager>();
            if (mgr.SelectedTestIds.Count > 0)
            {
                IsStartOptionEnabled = true;
                foreach (var curTestId in mgr.SelectedTestIds)
                {
                    StressTestItemViewModel test = AvailableTests.FirstOrDefault(p => p.Id == curTestId);
                    if (test != null)
                    {
                        if (test.TestDuration == 0)
                        {
                            IsStartOptionEnabled = false;
                        }
                    }
                }
            }
            else
            {
                IsStartOptionEnabled = false;
            }
        }

        /// <summary>
        /// Raised by any available test item when its duration changes.
        /// </summary>
        private void OnTestDurationChanged()
        {
            this.UpdateStartOptionEnabled();
            this.UpdateTotalStressTestTime();
        }
    }
}
