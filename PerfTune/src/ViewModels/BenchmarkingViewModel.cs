/*
 * Runs a CPU benchmark from the tuning views and turns its results into bound display state for
 * three score slots: the advanced view (Legacy mode) and the first and third steps of the novice
 * view (NoviceStep1, NoviceStep3). MultipleRun checks preconditions, records the mode and starts
 * two STA threads: one polls the active power plan and one starts the benchmark library run. The
 * library reports back through the BenchMarkPercentDone event to ProgressDone and the
 * BenchmarkfullRunCompleted event to CaptureBenchResults; a non-success result goes on to
 * OnBenchmarkingRunningFail. Results are first kept in private staged fields, and UpdateScores
 * then publishes them to the bound properties of whichever slot CurrentBenchmarkingMode names. The
 * static benchmarkRunResult and powerPolicyData are shared by every instance.
 */
namespace PerfTune.ViewModels
{
    using System;
    using System.Windows;
    using System.Linq;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Intel.Benchmark.SDK.Profile;
    using Intel.Overclocking.SDK.ServiceInfo;
    using Intel.Overclocking.SDK.Monitoring;
    using BravaRex.Common;
    using PerfTune.Interfaces;
    using PerfTune.Managers;
    using Microsoft.Win32;
    using PerfTune.Models;
	using PerfTuneCommon;

    /// <summary>
    /// Most bound properties come in triples: the unsuffixed one serves Legacy, the Step1 one
    /// serves NoviceStep1 and the Step3 one serves NoviceStep3. SetSpinner, ProgressDone and
    /// UpdateScores use CurrentBenchmarkingMode to pick which member of a triple to write.
    /// </summary>
    public class BenchmarkingViewModel : ViewModelBase<BenchmarkingViewModel>, IBenchmarking
    {
        /// <summary>
        /// Sentinel for "no value" in every score, frequency and temperature string. Comparisons
        /// against it decide whether compare is enabled, whether DisplayTemp reformats, and whether
        /// GetBenchData queries the library.
        /// </summary>
        private const string NOSCORE = "- -";
        private const string BenchmarkingEvent = "Benchmarking";
        /// <summary>
        /// Static, so every instance shares it. It keeps the raw numbers of the last successful
        /// Legacy or NoviceStep3 run, so DisplayTemp can reformat the temperature when the unit
        /// changes.
        /// </summary>
        private static XtuBenchmarkData benchmarkRunResult = new XtuBenchmarkData();
        /// <summary>
        /// Static flags for the current run. PowerSource is set by SystemEventsOnPowerModeChanged
        /// and PowerPlan by the monitor thread. MultipleRun clears both at each run start, and
        /// GetBenchData returns them.
        /// </summary>
        private static PowerPolicy powerPolicyData = new PowerPolicy();
        private IMonitoringManager monitoringManager = null;
        private IManualTuningManager manualTuningManager;
        private IProcessorInfo processorInfo;
        private INavigationViewModel navigationViewModel = null;
        private IBenchmarkLibrary benchMarkControlLib = BenchmarkLibrary.Instance;
        private IMonitoringLibrary monitoringLib = MonitoringLibrary.Instance;
        private double percentDone;
        /// <summary>
        /// Decides which slot receives progress, spinner and score updates. ResetBenchData sets it
        /// back to Invalid, after which those mode-based updates write nothing.
        /// </summary>
        private BenchmarkMode currentMode = BenchmarkMode.Invalid;
        private bool compareEnabled = false;
        private bool compareEnabledStep3 = false;
        private bool useFahrenheit = false;
        private bool errorLogsVisible;
        private Visibility speedOptimizerVisible = Visibility.Collapsed;
        private Visibility basicTuningVisible = Visibility.Collapsed;
        private Visibility benchPercentBarVisibility;
        private Visibility benchPercentBarStep1Visibility;
        private Visibility benchPercentBarStep3Visibility;
        private Visibility spinnerVisibility;
        private Visibility spinnerVisibilityStep1;
        private Visibility spinnerVisibilityStep3;
        private bool runBenchEnabled;
        private bool runBenchStep1Enabled;
        private bool runBenchStep3Enabled;
        /// <summary>
        /// Set once the benchmark thread has started and cleared when a result or failure is
        /// handled. CaptureBenchResults uses it to decide whether a non-success status counts as a
        /// failure of a run started here.
        /// </summary>
        private bool isBenchmarkRunning = false;
        /// <summary>
        /// Latch that lets OnBenchControlStart run only once per run, at the first positive
        /// progress report. ProgressDone(0) releases it.
        /// </summary>
        private bool benchmarkRunStarted = false;
        /// <summary>
        /// Mirrors whether navigation is in the VF curve scan mode. While it is set,
        /// CaptureBenchResults does not route failures to OnBenchmarkingRunningFail.
        /// </summary>
        private bool isVFCurveScanRunning = false;
        private Visibility stopBenchEnabled;
        private Visibility stopBenchStep1Enabled;
        private Visibility stopBenchStep3Enabled;
        private double progressBarValue;
        private double step1ProgressBarValue;
        private double step3ProgressBarValue;
        /// <summary>
        /// Staged score strings. Each holds a score until UpdateScores copies it to the matching
        /// LastBenchScore property, so ClearScores can blank the display while RestoreBenchData can
        /// still bring the scores back.
        /// </summary>
        private string benchmarkingScore = NOSCORE;
        private string benchmarkingScore1 = NOSCORE;
        private string benchmarkingScore3 = NOSCORE;
        private string lastBenchScore;
        private string lastBenchScore1;
        private string lastBenchScore3;
        private string pcoreMaximumFrequency = NOSCORE;
        private string ecoreMaximumFrequency = NOSCORE;
        private string highestCpuTemperature = NOSCORE;
        private string pcoreFrequencyDisplay;
        private string ecoreFrequencyDisplay;
        private string temperatureDisplay;
        private string benchmarkRunSource;
        private BenchmarkType selectedBenchmark;
        private BenchmarkType lastBenchmarkType1;
        private BenchmarkType lastBenchmarkType3;
        private BenchmarkType lastBenchmarkType;
        private BenchmarkType _defaultBenchmarkType;
        /// <summary>
        /// Baseline power scheme for the running monitor loop. It stays empty until the loop's
        /// first poll and is emptied again after a change has been reported to a handler.
        /// </summary>
        private Guid initialGuid;
        /// <summary>
        /// Navigation mode captured just before a run switches the view, so that completion or
        /// failure can return the user to it.
        /// </summary>
        private NavigationMode previousNavigationMode;
        /// <summary>
        /// Besides holding the thread, this field marks which loop is current: the loop checks it
        /// against its own thread. CaptureBenchResults nulls it, and MultipleRun replaces it.
        /// </summary>
        private Thread powerPlanMonitorThread;
        private Thread runBenchMarkThread;

        private string __pcoreFrequencyUserMessage;
        private string __ecoreFrequencyUserMessage;

        private const string COMPARE_ONLINE_BASE_MESSAGE = "Share, compare, and compete online with other Intel® XTU users in the HWBOT community.";
        private const string COMPARE_ONLINE_UNSUPPORTED_MESSAGE = "The last benchmark to run is not supported for sharing on HWBOT.";

        /// <summary>
        /// Initializes a new instance of the BenchmarkingViewModel class.
        /// </summary>
        public BenchmarkingViewModel(IMonitoringManager monitoringManager, IManualTuningManager manualTuningManager, IProcessorInfo processorInfo)
        {
            // processorInfo is not asserted here, but the constructor calls it below.
            Contract.Assert(monitoringManager != null, "monitoringManager must not be null");
            Contract.Assert(manualTuningManager != null, "manualTuningManager must not be null");

            this.monitoringManager = monitoringManager;
            this.manualTuningManager = manualTuningManager;
            this.processorInfo = processorInfo;

            // Navigation changes gate the step 3 run button and track VF curve scans; see
            // OnNavigationModeChanged.
            this.navigationViewModel = IoC.Resolve<INavigationViewModel>();
            this.navigationViewModel.OnNavigationModeChanged += this.OnNavigationModeChanged;

            // Completion and progress handlers are attached before Initialize. Any event the
            // library raises during setup therefore already reaches this instance.
            benchMarkControlLib.BenchmarkfullRunCompleted += this.CaptureBenchResults;
            SystemEvents.PowerModeChanged += this.SystemEventsOnPowerModeChanged;
            benchMarkControlLib.BenchMarkPercentDone += ProgressDone;
            this.CurrentBenchmarkingMode = BenchmarkMode.Invalid;
            this.SpinnerVisibility = Visibility.Hidden;
            this.BenchPercentBarVisibility = Visibility.Collapsed;
            this.BenchPercentBarStep1Visibility = Visibility.Collapsed;
            this.BenchPercentBarStep3Visibility = Visibility.Collapsed;
            this.SpinnerVisibilityStep1 = Visibility.Hidden;
            this.SpinnerVisibilityStep3 = Visibility.Hidden;
            this.ErrorLogsVisible = false;
            this.isBenchmarkRunning = false;
            // TemperatureDisplay is still null here, so the UseFahrenheit setter's DisplayTemp
            // formats a value. The NOSCORE assignment below then replaces it.
            this.UseFahrenheit = this.monitoringManager.MonitorAsFahrenheit;
            this.monitoringManager.OnTemperatureUnitsChanged += this.OnTemperatureUnitsChanged;

            this.RunBenchEnabled = true;
            this.RunBenchStep1Enabled = true;
            this.RunBenchStep3Enabled = true;
            this.StopBenchEnabled = Visibility.Collapsed;
            this.StopBenchStep1Enabled = Visibility.Collapsed;
            this.StopBenchStep3Enabled = Visibility.Collapsed;

            this.LastBenchScore = NOSCORE;
            this.LastBenchScore1 = NOSCORE;
            this.LastBenchScore3 = NOSCORE;
            this.PcoreFrequencyDisplay = NOSCORE;
            this.EcoreFrequencyDisplay = NOSCORE;
            this.TemperatureDisplay = NOSCORE;

            // Initialize must run before AvailableBenchmarks is read. The list is copied into the
            // observable collection that GetBenchmarkType searches by id.
            benchMarkControlLib.Initialize(false);
            foreach (BenchmarkType benchmarkTypeElement in benchMarkControlLib.AvailableBenchmarks)
            {
                this.AvailableBenchmarks.Add(benchmarkTypeElement);
            }

            // The default id is always Novice. If Novice is not available, GetBenchmarkType falls
            // back to the first available benchmark, or to null when none is available.
            BenchmarkId defaultBenchmarkId = this.GetDefaultBenchmark();
            BenchmarkType defaultBenchmarkType = this.GetBenchmarkType(defaultBenchmarkId);
            this.DefaultBenchmarkType = defaultBenchmarkType;
            this.SelectedBenchmark = defaultBenchmarkType;

            // Exactly one of the two visibility fields becomes Visible. They are written directly
            // as fields, so no change notification is raised.
            if (this.processorInfo.IsIntelSpeedOptimizerSupported())
            {
                this.speedOptimizerVisible = Visibility.Visible;
            }
            else
            {
                this.basicTuningVisible = Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts with a no-op handler, so raising the event needs no null check.
        /// </summary>
        public event Action<XtuBenchmarkData> BenchmarkfullCompleted = (a) => { };

        /// <summary>
        /// CompareOnline raises this with the upload result and the mode whose score was shared.
        /// </summary>
        public event Action<HwbotProfileUploadStatus, BenchmarkMode> ProfileUploadStatus = (a, b) => { };

        /// <summary>
        /// Gets or sets the value for the percentage done view.
        /// </summary>
        public double PercentDone
        {
            get
            {
                return this.percentDone;
            }

            set
            {
                this.percentDone = value;

                this.NotifyPropertyChanged(p => p.PercentDone);
            }
        }

        public BenchmarkMode CurrentBenchmarkingMode
        {
            get
            {
                return this.currentMode;
            }

            set
            {
                this.currentMode = value;

                this.NotifyPropertyChanged(p => p.CurrentBenchmarkingMode);
            }
        }

        public bool CompareEnabled
        {
            get
            {
                return this.compareEnabled;
            }

            set
            {
                this.compareEnabled = value;
                this.NotifyPropertyChanged(p => p.CompareEnabled);
            }
        }

        public bool CompareEnabledStep3
        {
            get
            {
                return this.compareEnabledStep3;
            }

            set
            {
                this.compareEnabledStep3 = value;
                this.NotifyPropertyChanged(p => p.CompareEnabledStep3);
            }
        }

        public bool ErrorLogsVisible
        {
            get
            {
                return this.errorLogsVisible;
            }

            set
            {
                this.errorLogsVisible = value;
                this.NotifyPropertyChanged(p => p.ErrorLogsVisible);
            }
        }

        public Visibility BenchPercentBarVisibility
        {
            get
            {
                return this.benchPercentBarVisibility;
            }

            set
            {
                this.benchPercentBarVisibility = value;
                this.NotifyPropertyChanged(p => p.BenchPercentBarVisibility);
            }
        }

        public Visibility BenchPercentBarStep1Visibility
        {
            get
            {
                return this.benchPercentBarStep1Visibility;
            }

            set
            {
                this.benchPercentBarStep1Visibility = value;
                this.NotifyPropertyChanged(p => p.BenchPercentBarStep1Visibility);
            }
        }

        public Visibility BenchPercentBarStep3Visibility
        {
            get
            {
                return this.benchPercentBarStep3Visibility;
            }

            set
            {
                this.benchPercentBarStep3Visibility = value;
                this.NotifyPropertyChanged(p => p.BenchPercentBarStep3Visibility);
            }
        }

        public Visibility SpinnerVisibility
        {
            get
            {
                return this.spinnerVisibility;
            }

            set
            {
                this.spinnerVisibility = value;
                this.NotifyPropertyChanged(p => p.SpinnerVisibility);
            }
        }

        public Visibility SpinnerVisibilityStep1
        {
            get
            {
                return this.spinnerVisibilityStep1;
            }

            set
            {
                this.spinnerVisibilityStep1 = value;
                this.NotifyPropertyChanged(p => p.SpinnerVisibilityStep1);
            }
        }

        public Visibility SpinnerVisibilityStep3
        {
            get
            {
                return this.spinnerVisibilityStep3;
            }

            set
            {
                this.spinnerVisibilityStep3 = value;
                this.NotifyPropertyChanged(p => p.SpinnerVisibilityStep3);
            }
        }

        /// <summary>
        /// The setter also calls DisplayTemp, so a unit change immediately reformats any
        /// temperature on screen.
        /// </summary>
        public bool UseFahrenheit
        {
            get
            {
                return this.useFahrenheit;
            }

            set
            {
                this.useFahrenheit = value;

                this.NotifyPropertyChanged(p => p.UseFahrenheit);

                this.DisplayTemp();
            }
        }

        /// <summary>
        /// False from the moment MultipleRun accepts a run until a result, failure or StopBench
        /// enables it again.
        /// </summary>
        public bool RunBenchEnabled
        {
            get
            {
                return this.runBenchEnabled;
            }

            set
            {
                this.runBenchEnabled = value;
                this.NotifyPropertyChanged("RunBenchEnabled");
            }
        }

        public bool RunBenchStep1Enabled
        {
            get
            {
                return this.runBenchStep1Enabled;
            }

            set
            {
                this.runBenchStep1Enabled = value;
                this.NotifyPropertyChanged("RunBenchStep1Enabled");
            }
        }

        public bool RunBenchStep3Enabled
        {
            get
            {
                return this.runBenchStep3Enabled;
            }

            set
            {
                this.runBenchStep3Enabled = value;
                this.NotifyPropertyChanged("RunBenchStep3Enabled");
            }
        }

        /// <summary>
        /// Holds a Visibility rather than a bool. It is Visible only while a Legacy run started by
        /// MultipleRun can be stopped.
        /// </summary>
        public Visibility StopBenchEnabled
        {
            get
            {
                return this.stopBenchEnabled;
            }

            set
            {
                this.stopBenchEnabled = value;
                this.NotifyPropertyChanged("StopBenchEnabled");
            }
        }

        public Visibility StopBenchStep1Enabled
        {
            get
            {
                return this.stopBenchStep1Enabled;
            }

            set
            {
                this.stopBenchStep1Enabled = value;
                this.NotifyPropertyChanged("StopBenchStep1Enabled");
            }
        }

        public Visibility StopBenchStep3Enabled
        {
            get
            {
                return this.stopBenchStep3Enabled;
            }

            set
            {
                this.stopBenchStep3Enabled = value;
                this.NotifyPropertyChanged("StopBenchStep3Enabled");
            }
        }

        /// <summary>
        /// Written by ProgressDone for Legacy runs. The Step1 and Step3 values below receive the
        /// same percentage for the novice modes.
        /// </summary>
        public double ProgressBarValue
        {
            get
            {
                return this.progressBarValue;
            }

            set
            {
                this.progressBarValue = value;
                this.NotifyPropertyChanged("ProgressBarValue");
            }
        }

        public double Step1ProgressBarValue
        {
            get
            {
                return this.step1ProgressBarValue;
            }

            set
            {
                this.step1ProgressBarValue = value;
                this.NotifyPropertyChanged("Step1ProgressBarValue");
            }
        }

        public double Step3ProgressBarValue
        {
            get
            {
                return this.step3ProgressBarValue;
            }

            set
            {
                this.step3ProgressBarValue = value;
                this.NotifyPropertyChanged("Step3ProgressBarValue");
            }
        }

        /// <summary>
        /// Published score for the advanced view. NOSCORE here means no score is shown, which
        /// disables comparing in BenchmarkScoreIsAvailiable and selects the NoviceStep3 branch in
        /// CompareOnline.
        /// </summary>
        public string LastBenchScore
        {
            get
            {
                return this.lastBenchScore;
            }

            set
            {
                this.lastBenchScore = value;
                this.NotifyPropertyChanged("LastBenchScore");
            }
        }

        public string LastBenchScore1
        {
            get
            {
                return this.lastBenchScore1;
            }

            set
            {
                this.lastBenchScore1 = value;
                this.NotifyPropertyChanged("LastBenchScore1");
            }
        }

        public string LastBenchScore3
        {
            get
            {
                return this.lastBenchScore3;
            }

            set
            {
                this.lastBenchScore3 = value;
                this.NotifyPropertyChanged("LastBenchScore3");
            }
        }

        /// <summary>
        /// Holds either NOSCORE or a formatted temperature. DisplayTemp leaves NOSCORE alone, so a
        /// unit change never shows a temperature that was cleared.
        /// </summary>
        public string TemperatureDisplay
        {
            get
            {
                return this.temperatureDisplay;
            }

            set
            {
                this.temperatureDisplay = value;
                this.NotifyPropertyChanged("TemperatureDisplay");
            }
        }

        public string PcoreFrequencyDisplay
        {
            get
            {
                return this.pcoreFrequencyDisplay;
            }

            set
            {
                this.pcoreFrequencyDisplay = value;
                this.NotifyPropertyChanged("PcoreFrequencyDisplay");
            }
        }

        public string EcoreFrequencyDisplay
        {
            get
            {
                return this.ecoreFrequencyDisplay;
            }

            set
            {
                this.ecoreFrequencyDisplay = value;
                this.NotifyPropertyChanged("EcoreFrequencyDisplay");
            }
        }

        /// <summary>
        /// Emptied when a run starts and again when a Legacy or NoviceStep3 run succeeds.
        /// </summary>
        public string PcoreFrequencyUserMessage
        {
            get
            {
                return this.__pcoreFrequencyUserMessage;
            }
            set
            {
                this.__pcoreFrequencyUserMessage = value;
                this.NotifyPropertyChanged("PcoreFrequencyUserMessage");
            }
        }

        public string EcoreFrequencyUserMessage
        {
            get
            {
                return this.__ecoreFrequencyUserMessage;
            }
            set
            {
                this.__ecoreFrequencyUserMessage = value;
                this.NotifyPropertyChanged("EcoreFrequencyUserMessage");
            }
        }

        public BenchmarkType SelectedBenchmark
        {
            get
            {
                return this.selectedBenchmark;
            }

            set
            {
                this.selectedBenchmark = value;
                this.NotifyPropertyChanged("SelectedBenchmark");
            }
        }

        /// <summary>
        /// Benchmark type of the last NoviceStep1 score, looked up from the result's id.
        /// </summary>
        public BenchmarkType LastBenchScoreType1
        {
            get
            {
                return this.lastBenchmarkType1;
            }

            set
            {
                this.lastBenchmarkType1 = value;
                this.NotifyPropertyChanged("LastBenchScoreType1");
            }
        }

        /// <summary>
        /// Benchmark type of the last step 3 score. BenchmarkScoreIsAvailiable reads its
        /// HWBOTSupported flag to enable step 3 comparing.
        /// </summary>
        public BenchmarkType LastBenchScoreType3
        {
            get
            {
                return this.lastBenchmarkType3;
            }

            set
            {
                this.lastBenchmarkType3 = value;
                this.NotifyPropertyChanged("LastBenchScoreType3");
            }
        }

        /// <summary>
        /// Benchmark type of the last Legacy or NoviceStep3 result. It drives both the compare flag
        /// and the descriptor text.
        /// </summary>
        public BenchmarkType LastBenchScoreType
        {
            get
            {
                return this.lastBenchmarkType;
            }

            set
            {
                this.lastBenchmarkType = value;
                this.NotifyPropertyChanged("LastBenchScoreType");
            }
        }

        public BenchmarkType DefaultBenchmarkType
        {
            get
            {
                return this._defaultBenchmarkType;
            }

            set
            {
                this._defaultBenchmarkType = value;
                this.NotifyPropertyChanged("DefaultBenchmarkType");
            }
        }

        /// <summary>
        /// Filled once in the constructor from the library's list. Selection and id lookups work on
        /// this collection.
        /// </summary>
        private ObservableCollection<BenchmarkType> availableBenchmarks = new ObservableCollection<BenchmarkType>();

        public ObservableCollection<BenchmarkType> AvailableBenchmarks
        {
            get
            {
                return this.availableBenchmarks;
            }

            set
            {
                this.availableBenchmarks = value;
                this.NotifyPropertyChanged("AvailableBenchmarks");
            }
        }

        /// <summary>
        /// Switches between the base message and the unsupported message in
        /// BenchmarkScoreIsAvailiable.
        /// </summary>
        string _compareOnlineDescriptorText = COMPARE_ONLINE_BASE_MESSAGE;

        public string CompareOnlineDescriptorText
        {
            get
            {
                return this._compareOnlineDescriptorText;
            }

            set
            {
                this._compareOnlineDescriptorText = value;
                this.NotifyPropertyChanged("CompareOnlineDescriptorText");
            }
        }

        /// <summary>
        /// No default handler, so both raisers check for null. It can be raised from the monitor
        /// thread or from the system power event.
        /// </summary>
        public event Action<PowerPolicy, BenchmarkMode> OnPowerPolicyChanged;

        /// <summary>
        /// Display temp reading in FC or FaH
        /// </summary>
        public void DisplayTemp()
        {
            // Reformats from the raw temperature in benchmarkRunResult instead of the staged
            // string, so the unit always follows UseFahrenheit. After ResetBenchData the raw value
            // is 0, so a shown temperature would read as 0 in the chosen unit.
            if (this.TemperatureDisplay != NOSCORE)
            {
                this.TemperatureDisplay = StringHelpers.FormatMonitorValue("0", "°C", benchmarkRunResult.HighestCpuTemperature, this.UseFahrenheit);
            }
        }

        /// <summary>
        /// Accepts a run only when no stress test is left running, monitoring is on and no tuning
        /// changes are pending. It then locks the run buttons, shows the mode's stop control,
        /// switches navigation and starts the threads. It returns before the benchmark finishes;
        /// results arrive later through the library events.
        /// </summary>
        public void MultipleRun(BenchmarkMode mode, string source = "AdvancedView")
        {
            IStressTest stressTest = IoC.Resolve<IStressTest>();

            if (stressTest.IsTestRunning)
            {
                IInputManager inputManager = IoC.Resolve<IInputManager>();
                IMessageBox MessageBox = IoC.Resolve<IMessageBox>();

                // Any answer other than false (the Continue button) abandons the request with no
                // state changed. Continue cancels the stress test and waits half a second before
                // the checks below.
                if (inputManager.MessageBoxYesNo(MessageBox, "Stress Test is Running", "Your system is currently running a stress test. Running a benchmark and a stress test at the same time is not possible. Click Cancel to wait for the stress test to complete or Continue to stop the stress test and run the benchmark.", "Cancel", "Continue", false) != false)
                {
                    return;
                }
                else
                {
                    IoC.Resolve<IStressTest>().CancelTest();
                    Thread.Sleep(500);
                }
            }
            BenchmarkId id;

            // Monitoring is checked before pending changes. Either failure only shows a message,
            // so the mode and button state from the last run stay untouched.
            if (!monitoringLib.IsRunning())
            {
                //// Halt the benchmark, if monitor is not running
                IInputManager inputManager = IoC.Resolve<IInputManager>();
                IMessageBox MessageBox = IoC.Resolve<IMessageBox>();
                inputManager.MessageBoxOk(MessageBox, "Monitoring Required", "Benchmarking requires monitoring to be on in order to read frequency and temperature values. Please turn on monitoring to run benchmarks.", "OK");
            }
            else if (this.manualTuningManager.GetProposedChangesCount() != 0)
            {
                //// Halt the benchmark, if unapplied changes are there.
                IInputManager inputManager = IoC.Resolve<IInputManager>();
                IMessageBox MessageBox = IoC.Resolve<IMessageBox>();
                inputManager.MessageBoxOk(MessageBox, BenchmarkingEvent, "Please Apply or Discard proposed changes before starting benchmark.", "OK");
            }
            else
            {
                // Clearing PowerPlan keeps the new monitor loop running, and clearing both flags
                // makes GetBenchData report only changes seen during this run.
                powerPolicyData.PowerSource = false;
                powerPolicyData.PowerPlan = false;
                this.CurrentBenchmarkingMode = mode;
                this.RunBenchEnabled = false;
                this.RunBenchStep1Enabled = false;
                this.RunBenchStep3Enabled = false;
                this.benchmarkRunSource = source;

                // Captured before the switch below changes navigation, so that the completion and
                // failure paths can restore it.
                this.previousNavigationMode = this.navigationViewModel.CurrentMode;

                // Legacy runs the benchmark the user selected. Both novice steps always run the
                // default Novice benchmark. Any other mode runs the selection without changing
                // navigation or showing a stop control.
                switch (mode)
                {
                    case BenchmarkMode.Legacy:
                        this.StopBenchEnabled = Visibility.Visible;
                        this.StopBenchStep1Enabled = Visibility.Collapsed;
                        this.StopBenchStep3Enabled = Visibility.Collapsed;

                        id = this.SelectedBenchmark.Id;
                        navigationViewModel.SetNavigationMode(NavigationMode.Benchmarking);
                        break;

                    case BenchmarkMode.NoviceStep1:
                        this.StopBenchEnabled = Visibility.Collapsed;
                        this.StopBenchStep1Enabled = Visibility.Visible;
                        this.StopBenchStep3Enabled = Visibility.Collapsed;

                        id = this.GetDefaultBenchmark();
                        navigationViewModel.SetNavigationMode(NavigationMode.Novice_Benchmarking);
                        break;

                    case BenchmarkMode.NoviceStep3:
                        this.StopBenchEnabled = Visibility.Collapsed;
                        this.StopBenchStep1Enabled = Visibility.Collapsed;
                        this.StopBenchStep3Enabled = Visibility.Visible;

                        id = this.GetDefaultBenchmark();
                        navigationViewModel.SetNavigationMode(NavigationMode.Novice_Benchmarking);
                        break;

                    default:
                        this.StopBenchEnabled = Visibility.Collapsed;
                        this.StopBenchStep1Enabled = Visibility.Collapsed;
                        this.StopBenchStep3Enabled = Visibility.Collapsed;

                        id = this.SelectedBenchmark.Id;
                        break;
                }

                this.PcoreFrequencyUserMessage = "";
                this.EcoreFrequencyUserMessage = "";

                // Assigning a new thread here also ends any loop left from an earlier run at its
                // next check, because that loop no longer finds its own thread in the field.
                this.powerPlanMonitorThread = new Thread(this.MonitorPowerPlanChange);

                if (this.powerPlanMonitorThread != null)
                {
                    this.powerPlanMonitorThread.SetApartmentState(ApartmentState.STA);
                    this.powerPlanMonitorThread.Start();
                }

                // The id is boxed through the parameterized thread start and unboxed in
                // StartBenchmarkThread. isBenchmarkRunning is set only after Start.
                this.runBenchMarkThread = new Thread(this.StartBenchmarkThread);

                if (this.runBenchMarkThread != null)
                {
                    this.runBenchMarkThread.SetApartmentState(ApartmentState.STA);
                    this.runBenchMarkThread.Start(id);
                    this.isBenchmarkRunning = true;
                }
            }
        }

        /// <summary>
        /// Runs on the dedicated STA thread created in MultipleRun. Progress and results come back
        /// through the library events, not through a return value.
        /// </summary>
        private void StartBenchmarkThread(object id)
        {
            BenchmarkId benchmarkId = (BenchmarkId)id;
            benchMarkControlLib.StartBenchmarkRun(benchmarkId);
        }

        /// <summary>
        /// Copies staged values into the bound properties of the current mode's slot, then
        /// recomputes compare state. With mode Invalid neither branch runs, so only compare state
        /// changes.
        /// </summary>
        public void UpdateScores()
        {
            if (this.CurrentBenchmarkingMode == BenchmarkMode.Legacy || this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep3)
            {
                this.LastBenchScore = this.benchmarkingScore;
                this.PcoreFrequencyDisplay = this.pcoreMaximumFrequency;
                this.EcoreFrequencyDisplay = this.ecoreMaximumFrequency;
                // The staged temperature string is shown first. DisplayTemp then reformats it from
                // the raw value unless the string is NOSCORE.
                this.TemperatureDisplay = this.highestCpuTemperature;
                this.DisplayTemp();
                // Legacy mode also publishes the step 3 score. A Legacy run of the default
                // benchmark therefore fills the novice step 3 slot as well.
                this.LastBenchScore3 = this.benchmarkingScore3;
            }
            else if (this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep1)
            {
                this.LastBenchScore1 = this.benchmarkingScore1;
            }

            this.BenchmarkScoreIsAvailiable();
        }

        /// <summary>
        /// Blanks the published Legacy and step 3 values but leaves the staged fields and
        /// LastBenchScore1 alone. A later UpdateScores or RestoreBenchData can therefore show the
        /// same scores again.
        /// </summary>
        private void ClearScores()
        {
            this.LastBenchScore = NOSCORE;
            this.LastBenchScore3 = NOSCORE;
            this.PcoreFrequencyDisplay = NOSCORE;
            this.EcoreFrequencyDisplay = NOSCORE;
            this.TemperatureDisplay = NOSCORE;
        }

        /// <summary>
        /// Sets every staged string to NOSCORE and the raw numbers to zero, with both frequencies
        /// set to the sentinel, which equals decimal.MinValue. CaptureBenchResults shows that
        /// sentinel as "N/A". Because the mode becomes Invalid first, the UpdateScores call at the
        /// end does not overwrite the published strings.
        /// </summary>
        public void ResetBenchData()
        {
            this.benchmarkingScore = NOSCORE;
            this.benchmarkingScore1 = NOSCORE;
            this.benchmarkingScore3 = NOSCORE;
            this.pcoreMaximumFrequency = NOSCORE;
            this.ecoreMaximumFrequency = NOSCORE;
            this.highestCpuTemperature = NOSCORE;
            benchmarkRunResult.BenchmarkScore = 0;
            benchmarkRunResult.MaxPcoreFrequency = new Decimal(-1, -1, -1, true, 0);
            benchmarkRunResult.MaxEcoreFrequency = new Decimal(-1, -1, -1, true, 0);
            benchmarkRunResult.HighestCpuTemperature = 0;
            CurrentBenchmarkingMode = BenchmarkMode.Invalid;
            this.UpdateScores();
        }

        /// <summary>
        /// Enables the run buttons and hides the stop controls before asking the library to cancel
        /// immediately. It then blanks the shown scores. The library's later completion event still
        /// passes through CaptureBenchResults.
        /// </summary>
        public void StopBench()
        {
            this.StopBenchEnabled = Visibility.Collapsed;
            this.StopBenchStep1Enabled = Visibility.Collapsed;
            this.StopBenchStep3Enabled = Visibility.Collapsed;
            this.RunBenchEnabled = true;
            this.RunBenchStep1Enabled = true;
            this.RunBenchStep3Enabled = true;

            benchMarkControlLib.StopBenchmarkRun(immediateCancel: true);
            this.ClearScores();
        }

        /// <summary>
        /// The Legacy score is checked first, so when both the Legacy and step 3 slots show a
        /// score, the status is reported for Legacy. No event is raised when neither slot shows a
        /// score.
        /// </summary>
        public void CompareOnline()
        {
            HwbotProfileUploadStatus compareOnlineResult = benchMarkControlLib.CompareOnline(string.Empty);

            if (this.ProfileUploadStatus != null && this.LastBenchScore != NOSCORE)
            {
                this.ProfileUploadStatus(compareOnlineResult, BenchmarkMode.Legacy);
            }
            else if (this.ProfileUploadStatus != null && this.LastBenchScore3 != NOSCORE)
            {
                this.ProfileUploadStatus(compareOnlineResult, BenchmarkMode.NoviceStep3);
            }
        }

        /// <summary>
        /// Republishes the staged scores for the current mode, for example after ClearScores has
        /// blanked the display.
        /// </summary>
        public void RestoreBenchData()
        {
            this.UpdateScores();
        }

        /// <summary>
        /// Returns an empty data object unless the current mode is Legacy or NoviceStep3 and that
        /// slot has a staged score; only then is the library queried. The out flags report the
        /// power source and plan changes seen during the last run, whatever the mode.
        /// </summary>
        public XtuBenchmarkData GetBenchData(out bool pwrSource, out bool pwrPlan)
        {
            XtuBenchmarkData xtuBenchmarkData = new XtuBenchmarkData();

            if ((this.benchmarkingScore != NOSCORE && this.CurrentBenchmarkingMode == BenchmarkMode.Legacy) || (this.benchmarkingScore3 != NOSCORE && this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep3))
            {
                xtuBenchmarkData = benchMarkControlLib.GetBenchMarkRunData();
            }

            pwrSource = powerPolicyData.PowerSource;
            pwrPlan = powerPolicyData.PowerPlan;
            return xtuBenchmarkData;
        }

        /// <summary>
        /// Constant, so both novice steps and the step 3 score slot are always tied to the Novice
        /// benchmark.
        /// </summary>
        public BenchmarkId GetDefaultBenchmark()
        {
            return BenchmarkId.Novice;
        }

        private void MonitorPowerPlanChange()
        {
            try
            {
                // The loop polls once a second and ends once a plan change has been flagged, or
                // once its run has ended (CaptureBenchResults) or a new run has started its own.
                // MultipleRun clears PowerPlan before it starts this thread; without that, the
                // loop would exit at once on the next run.
                while (!powerPolicyData.PowerPlan && this.powerPlanMonitorThread == Thread.CurrentThread)
                {
                    Guid currentGuid = this.GetActivePowerPlan();

                    // The first poll of each run sets the baseline, so the comparison below cannot
                    // signal a change in the same pass.
                    if (this.initialGuid == Guid.Empty)
                    {
                        this.initialGuid = currentGuid;
                    }

                    // A change sets PowerPlan, which ends the loop. The baseline is emptied only
                    // after a handler has been told. Without a handler it carries over into the
                    // next run's loop.
                    if (this.initialGuid != currentGuid)
                    {
                        powerPolicyData.PowerPlan = true;

                        if (this.OnPowerPolicyChanged != null)
                        {
                            this.OnPowerPolicyChanged(powerPolicyData, this.CurrentBenchmarkingMode);
                            this.initialGuid = Guid.Empty;
                        }
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed pointer read in GetActivePowerPlan, is only
                // logged. The thread then ends without setting PowerPlan.
                Log.LogError("Error while monitoring power plan: " + ex.ToString());
            }
        }

        /// <summary>
        /// Handles the library's progress event and is also called with 0 by the completion and
        /// failure paths. For example, 0 then 12.5 shows the spinner and bars once, 60 only moves
        /// the current mode's bar, and 0 collapses all bars and resets the start latch.
        /// </summary>
        private void ProgressDone(double progressInPercentage)
        {
            if (progressInPercentage > 0 && !this.benchmarkRunStarted)
            {
                this.OnBenchControlStart();
                this.benchmarkRunStarted = true;
            }

            // Only the current mode's bar moves. With mode Invalid no value is written, though a 0
            // below still collapses every bar.
            if (this.CurrentBenchmarkingMode == BenchmarkMode.Legacy)
            {
                this.ProgressBarValue = progressInPercentage;
            }
            else if (this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep1)
            {
                this.Step1ProgressBarValue = progressInPercentage;
            }
            else if (this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep3)
            {
                this.Step3ProgressBarValue = progressInPercentage;
            }

            if (progressInPercentage.Equals(0))
            {
                this.BenchPercentBarVisibility = Visibility.Collapsed;
                this.BenchPercentBarStep1Visibility = Visibility.Collapsed;
                this.BenchPercentBarStep3Visibility = Visibility.Collapsed;
                this.benchmarkRunStarted = false;
            }
        }

        /// <summary>
        /// Fires on any system power mode change (resume, suspend or a power status change). It
        /// flags the run only while the library reports a benchmark in progress, and the flag stays
        /// set until MultipleRun clears it.
        /// </summary>
        private void SystemEventsOnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (benchMarkControlLib.IsBenchmarkRunning())
            {
                powerPolicyData.PowerSource = true;

                if (this.OnPowerPolicyChanged != null)
                {
                    this.OnPowerPolicyChanged(powerPolicyData, this.CurrentBenchmarkingMode);
                }
            }
        }

        /// <summary>
        /// Cleans up after a run that ended without success, then always re-enables the run
        /// buttons, hides the stop controls and returns navigation. SetSpinner runs first in every
        /// branch because it selects the slot from CurrentBenchmarkingMode, which ResetBenchData
        /// sets to Invalid.
        /// </summary>
        private void OnBenchmarkingRunningFail(BenchMarkStatus failure)
        {
            switch (failure)
            {
                // Abort keeps the staged scores and republishes them for the current mode. The
                // other statuses discard them through ResetBenchData.
                case BenchMarkStatus.Abort:
                    this.SetSpinner(Visibility.Hidden);
                    this.ProgressDone(0);
                    this.UpdateScores();
                    break;

                case BenchMarkStatus.RunInProgress:
                case BenchMarkStatus.RunError:
                case BenchMarkStatus.Miscellaneous:
                    this.SetSpinner(Visibility.Hidden);
                    this.ResetBenchData();
                    this.UpdateScores();
                    this.ProgressDone(0);
                    this.ErrorLogsVisible = true;
                    break;

                default:
                    this.SetSpinner(Visibility.Hidden);
                    this.ResetBenchData();
                    this.ProgressDone(0);

                    // Whether the error logs are offered is copied from isBenchmarkRunning. This
                    // flag is cleared only at the end of this method.
                    if (this.CurrentBenchmarkingMode == BenchmarkMode.Legacy || failure == BenchMarkStatus.Unknown)
                    {
                        this.ErrorLogsVisible = this.isBenchmarkRunning;
                    }

                    if (this.LastBenchScore != NOSCORE || this.LastBenchScore3 != NOSCORE)
                    {
                        this.ClearScores();
                    }

                    break;
            }

            this.StopBenchEnabled = Visibility.Collapsed;
            this.RunBenchEnabled = true;

            this.StopBenchStep1Enabled = Visibility.Collapsed;
            this.StopBenchStep3Enabled = Visibility.Collapsed;
            this.RunBenchStep1Enabled = true;
            this.RunBenchStep3Enabled = true;

            this.BenchmarkScoreIsAvailiable();

            // Navigation is restored only if the user is still on a benchmarking screen.
            // Navigating elsewhere during the run is not undone.
            if (this.navigationViewModel.CurrentMode == NavigationMode.Benchmarking || this.navigationViewModel.CurrentMode == NavigationMode.Novice_Benchmarking)
            {
                this.navigationViewModel.SetNavigationMode(this.previousNavigationMode);
            }
            Log.LogImportant("Benchmark Failed");
            this.isBenchmarkRunning = false;
        }

        /// <summary>
        /// Comparing is enabled for a slot only when it shows a score and that score's benchmark
        /// type is HWBOTSupported. The &amp;&amp; stops before the type is read when no score is
        /// shown.
        /// </summary>
        private void BenchmarkScoreIsAvailiable()
        {
            if (this.LastBenchScore != NOSCORE && this.LastBenchScoreType.HWBOTSupported)
            {
                this.CompareEnabled = true;
                this.CompareOnlineDescriptorText = COMPARE_ONLINE_BASE_MESSAGE;
            }
            else
            {
                this.CompareEnabled = false;

                // With no known type the descriptor text keeps its previous value. Only a known,
                // unsupported type switches it to the unsupported message.
                if (this.LastBenchScoreType != null && !this.LastBenchScoreType.HWBOTSupported)
                {
                    this.CompareOnlineDescriptorText = COMPARE_ONLINE_UNSUPPORTED_MESSAGE;
                }
            }

            // Step 3 has no descriptor text of its own; only its compare flag changes.
            if (this.LastBenchScore3 != NOSCORE && this.LastBenchScoreType3.HWBOTSupported)
            {
                this.CompareEnabledStep3 = true;
            }
            else
            {
                this.CompareEnabledStep3 = false;
            }
        }

        /// <summary>
        /// Handles the library's completion event. On success it stages and publishes results for
        /// the current mode, records telemetry for Legacy and NoviceStep3, and restores navigation.
        /// Otherwise it hands the status to OnBenchmarkingRunningFail, unless a VF curve scan is in
        /// progress. In every case it ends the run state and releases the power plan monitor.
        /// </summary>
        private void CaptureBenchResults(XtuBenchmarkData benchResultsList)
        {
            if(benchResultsList.Status.IsSuccess())
            {
                if (this.CurrentBenchmarkingMode == BenchmarkMode.Legacy || this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep3)
                {
                    this.SetSpinner(Visibility.Hidden);
                    this.ProgressDone(0);
                    this.StopBenchEnabled = Visibility.Collapsed;
                    this.benchmarkingScore = this.FormatBenchmarkScore(benchResultsList);

                    // The sentinel means the library produced no reading for that core type.
                    // Otherwise the value is rounded to two places, for example 5.4567 becomes
                    // "5.46 GHz".
                    if (benchResultsList.MaxPcoreFrequency == new Decimal(-1, -1, -1, true, 0))
                    {
                        this.pcoreMaximumFrequency = "N/A";
                    }
                    else
                    {
                        this.pcoreMaximumFrequency = string.Format("{0:0.00}", Math.Round(benchResultsList.MaxPcoreFrequency, 2)) + " GHz";
                    }

                    if (benchResultsList.MaxEcoreFrequency == new Decimal(-1, -1, -1, true, 0))
                    {
                        this.ecoreMaximumFrequency = "N/A";
                    }
                    else
                    {
                        this.ecoreMaximumFrequency = string.Format("{0:0.00}", Math.Round(benchResultsList.MaxEcoreFrequency, 2)) + " GHz";
                    }

                    this.PcoreFrequencyUserMessage = "";
                    this.EcoreFrequencyUserMessage = "";
                    // The staged temperature uses the unit in effect now. UpdateScores later
                    // reformats it through DisplayTemp, using the raw value copied just below.
                    this.highestCpuTemperature = StringHelpers.FormatMonitorValue("0", "°C", benchResultsList.HighestCpuTemperature, this.UseFahrenheit);
                    benchmarkRunResult.BenchmarkScore = benchResultsList.BenchmarkScore;
                    benchmarkRunResult.MaxPcoreFrequency = benchResultsList.MaxPcoreFrequency;
                    benchmarkRunResult.MaxEcoreFrequency = benchResultsList.MaxEcoreFrequency;
                    benchmarkRunResult.HighestCpuTemperature = benchResultsList.HighestCpuTemperature;
                    this.StopBenchStep3Enabled = Visibility.Collapsed;

                    // A result of the default benchmark also fills the step 3 slot. A Legacy run
                    // of any other benchmark instead drops a stale step 3 score and disables
                    // comparing for it.
                    if (benchResultsList.BenchmarkId == this.GetDefaultBenchmark())
                    {
                        this.benchmarkingScore3 = this.FormatBenchmarkScore(benchResultsList);
                    }
                    else if (this.CurrentBenchmarkingMode == BenchmarkMode.Legacy && this.benchmarkingScore3 != NOSCORE)
                    {
                        this.benchmarkingScore3 = NOSCORE;
                        this.CompareEnabledStep3 = false;
                    }

                    this.LastBenchScoreType = this.GetBenchmarkType(benchResultsList.BenchmarkId);
                    if (benchResultsList.BenchmarkId == this.GetDefaultBenchmark())
                    {
                        this.LastBenchScoreType3 = this.GetBenchmarkType(benchResultsList.BenchmarkId);
                    }

                    // UpdateScores runs after LastBenchScoreType has been set, so
                    // BenchmarkScoreIsAvailiable judges compare support for the benchmark that
                    // just ran.
                    this.UpdateScores();
                    this.RunBenchEnabled = true;
                    this.RunBenchStep1Enabled = true;
                    this.RunBenchStep3Enabled = true;
                    this.UpdateTelemetry(benchResultsList, this.benchmarkRunSource);

                }
                else if (this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep1)
                {
                    this.SetSpinner(Visibility.Hidden);
                    this.ProgressDone(0);
                    this.StopBenchStep1Enabled = Visibility.Collapsed;
                    this.benchmarkingScore1 = this.FormatBenchmarkScore(benchResultsList);
                    // In this branch UpdateScores runs before LastBenchScoreType1 is assigned.
                    // Step 1 has no compare state, so the order has no effect on it.
                    this.UpdateScores();
                    this.LastBenchScoreType1 = this.GetBenchmarkType(benchResultsList.BenchmarkId);
                    this.RunBenchEnabled = true;
                    this.RunBenchStep1Enabled = true;
                    this.RunBenchStep3Enabled = true;
                }
                // Unlike the failure path, success restores the saved navigation mode whatever the
                // user is viewing now.
                this.navigationViewModel.SetNavigationMode(this.previousNavigationMode);
            }
            else if (this.isBenchmarkRunning || benchResultsList.Status.Equals(BenchMarkStatus.Unknown))
            {
                if (this.isVFCurveScanRunning)
                {
                    //// Suppress Error pop-up
                }
                else
                {
                    this.OnBenchmarkingRunningFail(benchResultsList.Status);
                }
            }
            Log.LogImportant("Benchmark Completed");
            isBenchmarkRunning = false;
            // Nulling the field makes the monitor loop exit at its next check, because it no
            // longer finds its own thread there.
            this.powerPlanMonitorThread = null;
        }

        /// <summary>
        /// For example, a score of 1234 becomes "1234 Marks".
        /// </summary>
        private string FormatBenchmarkScore(XtuBenchmarkData benchData)
        {
            return benchData.BenchmarkScore.ToString() + " Marks";
        }

        /// <summary>
        /// Step 3 runs are blocked while the speed optimizer view is active. They are enabled again
        /// only on return to Home, so passing through other views keeps them blocked.
        /// </summary>
        private void OnNavigationModeChanged()
        {
            if (this.navigationViewModel.CurrentMode == NavigationMode.SpeedOptimizer)
            {
                this.RunBenchStep3Enabled = false;
            }
            else if (this.navigationViewModel.CurrentMode == NavigationMode.Home && !this.RunBenchStep3Enabled)
            {
                this.RunBenchStep3Enabled = true;
            }

            this.isVFCurveScanRunning = this.navigationViewModel.CurrentMode == NavigationMode.VFCurveScan;
        }

        /// <summary>
        /// Sends bucketed ranges instead of exact values, together with the view that started the
        /// run, as one Benchmarking event.
        /// </summary>
        private void UpdateTelemetry(XtuBenchmarkData benchData, string source)
        {
            ITelemetryManager telemetryManager = IoC.Resolve<ITelemetryManager>();

            List<KeyValuePair<string, string>> props = new List<KeyValuePair<string, string>>();
            props.Add(new KeyValuePair<string, string>("BenchmarkingScore", this.GetScoreRange(benchData.BenchmarkScore)));
            props.Add(new KeyValuePair<string, string>("BenchmarkingPcore Frequency", this.GetFrequencyRange(benchData.MaxPcoreFrequency)));
            props.Add(new KeyValuePair<string, string>("BenchmarkingEcore Frequency", this.GetFrequencyRange(benchData.MaxEcoreFrequency)));
            props.Add(new KeyValuePair<string, string>("BenchmarkingTemperature", telemetryManager.GetTemperatureRange(benchData.HighestCpuTemperature)));
            props.Add(new KeyValuePair<string, string>("BenchmarkingSource", source));

            telemetryManager.RecordEvent(BenchmarkingEvent, 1, props);
        }

        /// <summary>
        /// Floors the score to a 500-mark bucket. For example, 1234.7 truncates to 1234, 1234 / 500
        /// = 2, and 2 * 500 = 1000, giving "1000-1500 Marks". If the int conversion or the checked
        /// addition overflows, the exact score string set above is returned.
        /// </summary>
        private string GetScoreRange(decimal score)
        {
            string range = score.ToString() + " Marks";

            try
            {
                int rounded = (int)((int)score / 500) * 500;
                range = rounded.ToString() + "-" + checked(rounded + 500).ToString() + " Marks";
            }
            catch
            {
            }

            return range;
        }

        /// <summary>
        /// Rounds to the nearest half GHz, not down, using decimal's default banker's rounding. For
        /// example, 4.8 gives 9.6, which rounds to 10, and 10 / 2 = 5, giving "5-5.5GHz"; 4.25
        /// gives 8.5, which rounds to 8 and yields "4-4.5GHz". The no-reading sentinel overflows
        /// when doubled, so it falls back to the exact string.
        /// </summary>
        private string GetFrequencyRange(decimal freq)
        {
            string range = freq.ToString() + "GHz";

            try
            {
                Decimal rounded = (Decimal.Round(freq * 2, 0) / 2);
                range = rounded.ToString() + "-" + Decimal.Add(rounded, 0.5M).ToString() + "GHz";
            }
            catch
            {
            }

            return range;
        }

        /// <summary>
        /// Spinner and percent bar share one visibility per slot. With mode Invalid nothing
        /// changes.
        /// </summary>
        private void SetSpinner(Visibility visible)
        {
            if (this.CurrentBenchmarkingMode == BenchmarkMode.Legacy)
            {
                this.SpinnerVisibility = visible;
                this.BenchPercentBarVisibility = visible;
            }
            else if (this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep1)
            {
                this.SpinnerVisibilityStep1 = visible;
                this.BenchPercentBarStep1Visibility = visible;
            }
            else if (this.CurrentBenchmarkingMode == BenchmarkMode.NoviceStep3)
            {
                this.SpinnerVisibilityStep3 = visible;
                this.BenchPercentBarStep3Visibility = visible;
            }
        }

        /// <summary>
        /// Runs once per run, at its first positive progress. It disables comparing for both slots
        /// until the new result decides it again.
        /// </summary>
        private void OnBenchControlStart()
        {
            Log.LogImportant("Benchmark Started");
            this.CompareEnabled = false;
            this.CompareEnabledStep3 = false;
            this.ErrorLogsVisible = false;
            this.SetSpinner(Visibility.Visible);
        }

        /// <summary>
        /// Reads the unit from the container's monitoring manager rather than the injected field.
        /// Setting UseFahrenheit then reformats the shown temperature.
        /// </summary>
        private void OnTemperatureUnitsChanged()
        {
            this.UseFahrenheit = IoC.Resolve<IMonitoringManager>().MonitorAsFahrenheit;
        }

        /// <summary>
        /// Reads the GUID that the unmanaged call writes through ptrScheme. The monitor loop
        /// compares it against its baseline once a second.
        /// </summary>
        private Guid GetActivePowerPlan()
        {
            IntPtr ptrScheme = IntPtr.Zero;
            PowerPlanModelUnmanagedMethods.PowerGetActiveSchemeUM(IntPtr.Zero, ref ptrScheme);
            Guid guidActivePwrScheme = (Guid)Marshal.PtrToStructure(ptrScheme, typeof(Guid));
            return guidActivePwrScheme;
        }

        /// <summary>
        /// Returns the available benchmark with the given id. When no element has that id it falls
        /// back to the first available one, or to null if the collection is empty.
        /// </summary>
        private BenchmarkType GetBenchmarkType(BenchmarkId benchId)
        {
            return this.AvailableBenchmarks.Contains(x => x.Id == benchId) ? this.AvailableBenchmarks.Where(x => x.Id == benchId).FirstOrDefault() : this.AvailableBenchmarks.FirstOrDefault();
        }

        /// <summary>
        /// Fixed in the constructor from the processor's speed optimizer support. Exactly one of
        /// this and BasicTuningVisible is Visible.
        /// </summary>
        public Visibility SpeedOptimizerVisible
        {
            get
            {
                return speedOptimizerVisible;
            }
            private set
            {
                value = speedOptimizerVisible;
            }
        }

        public Visibility BasicTuningVisible
        {
            get
            {
                return basicTuningVisible;
            }
            private set
            {
                value = basicTuningVisible;
            }
        }
    }
}
