/*
 * Runs CPU and memory stress tests and tracks processor throttling while they run. The constructor
 * picks a temperature reader and the throttle monitors the service offers, and StartTest hands
 * both read delegates to each test it starts. Each throttle scan opens, extends or closes
 * per-monitor events in a pending list and moves closed ones to a finished list; StartTest resets
 * both lists, and reading status while throttling concludes all pending events. AvailableTests
 * builds the test menu from the processor's table entry and its AVX settings, minus names listed
 * in an optional skin file. StartTest, CancelTest and CurrentStatus share the instance lock.
 */
using Intel.Overclocking.SDK.Monitoring;

namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using Common;
    using Common.Interfaces;
    using Intel.Overclocking.SDK.ServiceInfo;
    using Intel.Overclocking.SDK.StressTesting;
    using BravaRex.Core.Client.StressTesting;
    using System.IO;
    using System.Xml.Linq;
    using Intel.Overclocking.SDK.Tuning;

    /// <summary>
    /// Snapshot returned by CurrentStatus; ThrottleEvents stays null unless the current test
    /// reported throttling.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not compared")]
    public struct StressTestStatus
    {
        public TimeSpan TimeElapsed { get; set; }

        public TimeSpan TimeRemaining { get; set; }

        public StressTestState TestState { get; set; }

        public bool ThrottlingDetected { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public List<ThrottleEvent> ThrottleEvents { get; set; }
    }

    /// <summary>
    /// One entry in the AvailableTests menu; Name is also the key matched against the skin
    /// exclusion list.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not compard")]
    public struct StressTestInfo
    {
        public StressTestType TestType { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class ClientStressTesting : IClientStressTesting
    {
        /// <summary>
        /// Used only if the service lists a monitor with this id; otherwise no temperature reader
        /// is given to tests.
        /// </summary>
        private const uint CoresTemperatureMonitorId = 2701131777u;

        private readonly IProcessLaunchLibrary processLauncher;
        /// <summary>
        /// Delegates passed to every test's Start; both stay null when the tester was built without
        /// a client library.
        /// </summary>
        private Func<Decimal> procTempReadMethod = null;
        private Func<bool> procThrottleReadMethod = null;
        private StressTestBase currentTest;
        private IClientLibrary clientLib;
        /// <summary>
        /// Test names read from the skin file. LoadTestList appends on each AvailableTests read, so
        /// names may repeat, which does not change the Contains filter.
        /// </summary>
        private List<String> testExcludeList = new List<String>();
        public bool throttleDetected { get; private set; }

        /// <summary>
        /// Open events, at most one per monitor id, and closed events. Both are null until
        /// InitEvents runs, so ScanThrottles and ConcludeEvents need StartTest or InitEvents to run
        /// first.
        /// </summary>
        List<ThrottleEvent> pendingThrottleEvents;
        List<ThrottleEvent> throttleEvents;
        /// <summary>
        /// Ids of the throttle monitors the service offers, filled in the constructor.
        /// </summary>
        private List<uint> monitors = new List<uint>();

        private ITuningLibrary tuningLibrary;
        private IServiceInfoLibrary serviceinfoLibrary;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public ClientStressTesting(IClientLibrary clientLibrary, IProcessLaunchLibrary processLauncher, ITuningLibrary tuning, IServiceInfoLibrary serviceInfo)
        {
            // processLauncher is required. clientLibrary may be null, in which case no monitors,
            // read delegates, tuning handle or service-info handle are set up.
            Contract.Assert(processLauncher != null, "processLauncher must not be null");

            if (clientLibrary != null)
            {
                var monitor = clientLibrary.Monitoring;
                Contract.Assert(monitor != null, "Monitoring connection object must not be null");
                tuningLibrary = tuning;
                serviceinfoLibrary = serviceInfo;

                if (monitor.GetAvailableMonitors().Contains(m => m.Id == CoresTemperatureMonitorId))
                {
                    procTempReadMethod = () => monitor.GetValue(CoresTemperatureMonitorId);
                }

                // Only the throttle monitor ids from MonitorIdHelper that the monitoring service
                // lists are added, and only those are scanned later.
                foreach (var monitorIds in MonitorIdHelper.throttleMonitors)
                {
                    if (monitor.GetAvailableMonitors().Contains(m => m.Id == monitorIds.Key))
                    {
                        AddMonitor(monitorIds.Key);
                    }
                }

                // The throttle reader goes through ScanThrottles, so each read by a running test
                // also updates the event lists.
                procThrottleReadMethod = () => ScanThrottles();

            }

            // Any linpack input file already on disk is deleted when the tester is created.
            if (File.Exists(StressTestBase.linpack_input_file))
            {
                File.Delete(StressTestBase.linpack_input_file);
            }

            this.processLauncher = processLauncher;
            this.clientLib = clientLibrary;

            throttleDetected = false;
        }

        /// <summary>
        /// Fresh lists mean that events from an earlier test never appear in the next test's
        /// results.
        /// </summary>
        public void InitEvents()
        {
            pendingThrottleEvents = new List<ThrottleEvent>();
            throttleEvents = new List<ThrottleEvent>();
        }

        public void AddMonitor(uint id)
        {
            monitors.Add(id);
        }

        public List<ThrottleEvent> GetThrottleCauses()
        {
            //This will conclude the last pending event.
            ConcludeEvents();
            return throttleEvents;
        }

        /// <summary>
        /// Closes every pending event and moves it to the finished list. The separate copy is
        /// needed because removing from pendingThrottleEvents while enumerating it would throw
        /// InvalidOperationException.
        /// </summary>
        public void ConcludeEvents()
        {
            List<ThrottleEvent> pending = new List<ThrottleEvent>();
            foreach (ThrottleEvent thEvent in pendingThrottleEvents)
            {
                //Stop the pending count.
                thEvent.ConcludeEvent();
                pending.Add(thEvent);
            }

            //Replace the pendingThrottle events.
            foreach (ThrottleEvent thEvent in pending)
            {
                throttleEvents.Add(thEvent);
                pendingThrottleEvents.Remove(thEvent);
            }
        }

        /// <summary>
        /// Scans the throttle monitors and sets throttle detected when appropriate.
        /// </summary>
        public bool ScanThrottles()
        {
            bool throttleValue = false;

            // For one monitor over scans reading 1, 1, 0: the first scan opens a pending event,
            // the second moves its end time to now, and the third sets the end time once more and
            // moves the event to throttleEvents. The method returns true if any monitor read above
            // zero in this scan.
            foreach (uint monitorId in monitors)
            {
                decimal throttled = clientLib.Monitoring.GetValue(monitorId);

                if (throttled > 0)
                {
                    throttleValue = true;
                    // Pending events are looked up by monitor id, so a monitor that stays
                    // throttled extends one event instead of adding a new one on each scan.
                    var thEvent = pendingThrottleEvents.Where(i => i.monitorId == monitorId).FirstOrDefault();
                    if (thEvent != null)
                    {
                        thEvent.UpdateEndTime(DateTime.Now);
                    }
                    else
                    {
                        ThrottleEvent th = new ThrottleEvent(monitorId, MonitorIdHelper.GetThrottleMonitorName(monitorId), DateTime.Now);
                        pendingThrottleEvents.Add(th);
                    }
                }
                else
                {
                    var thEvent = pendingThrottleEvents.Where(i => i.monitorId == monitorId).FirstOrDefault();
                    if (thEvent != null)
                    {
                        thEvent.UpdateEndTime(DateTime.Now);
                        throttleEvents.Add(thEvent);
                        pendingThrottleEvents.Remove(thEvent);
                    }
                }
            }

            return throttleValue;
        }

        public List<StressTestInfo> AvailableTests
        {
            get
            {
                // entry stays null when there is no client library or the processor lookup fails,
                // which leaves only the base CPU and memory tests.
                ProcessorInfo.ProcessorInfoEntry entry = null;

                if (clientLib != null)
                {
                    // Enum.Parse throws if the service reports a family or model name not in the
                    // enum; a missing table entry also throws. Either leaves entry null.
                    try
                    {
                        ProcessorFamily processorFamily = (ProcessorFamily)Enum.Parse(typeof(ProcessorFamily), clientLib?.ServiceInfo.Processor.ProcessorFamily());
                        ProcessorModel supportedModel = (ProcessorModel)Enum.Parse(typeof(ProcessorModel), clientLib?.ServiceInfo.Processor.ProcessorModel());
                        entry = ProcessorInfo.Entries[processorFamily][supportedModel];
                    }
                    catch (Exception ex) when (ex is ArgumentException || ex is KeyNotFoundException)
                    {
                        Log.LogInformation("No processor entry found; offering base stress tests only");
                        entry = null;
                    }
                }

                // The skin file sits in a skin folder beside the executing assembly; when it is
                // absent, the exclusion list is left as it is.
                string FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/skin/TestConfig.xml";

                if (File.Exists(FileName))
                {
                    Log.LogInformation("Found customized skin. Loading knob requests");
                    LoadTestList(FileName);
                }

                // Menu order: the base CPU test first, then AVX and AVX2, then AVX-512, and the
                // memory test last.
                List<StressTestInfo> tests = new List<StressTestInfo>();
                tests.Add(new StressTestInfo()
                {
                    TestType = StressTestType.TurboBoostMax,
                    Name = "CPU Stress Test",
                    Description = "Places the system's processor under load to test for stability.",
                });

                if (entry != null)
                {
                    // isAvxSupported carries over into the AVX-512 check. For example, an AVX2
                    // processor that supports disabling AVX and reports it disabled gets neither
                    // the AVX/AVX2 tests nor the AVX-512 test.
                    bool isAvxSupported = true;
                    var tuningControl = tuningLibrary.GetAvailableControls();
                    if (entry.SupportsAVX2Instructions)
                    {
                        if(entry.SupportsAVXDisable)
                        {
                            if (serviceinfoLibrary.Processor.IsAVXDisabled())
                            {
                                isAvxSupported = false;
                            }
                        }
                        if (isAvxSupported)
                        {
                            tests.Add(new StressTestInfo()
                            {
                                TestType = StressTestType.TurboBoostAvx,
                                Name = "CPU Stress Test with AVX",
                                Description = "Places the system's processor under load to test for stability utilizing up to AVX instructions.",
                            });

                            tests.Add(new StressTestInfo()
                            {
                                TestType = StressTestType.TurboBoostAvx2,
                                Name = "CPU Stress Test with AVX2",
                                Description = "Places the system's processor under load to test for stability utilizing up to AVX2 instructions.",
                            });
                        }
                    }

                    // AVX-512 needs its own support flag and, where it can be disabled, the
                    // service must report it enabled. AVX2 support is not required by this check.
                    if ((isAvxSupported) && (entry.SupportsAVX512Instructions))
                    {
                        if (entry.SupportsAVX512Disable)
                        {
                            if (serviceinfoLibrary.Processor.IsAVX512Disabled())
                            {
                                isAvxSupported = false;
                            }
                        }
                        if (isAvxSupported)
                        {
                            tests.Add(new StressTestInfo()
                            {
                                TestType = StressTestType.TurboBoostAvx512,
                                Name = "CPU Stress Test with AVX-512",
                                Description = "Places the system's processor under load to test for stability utilizing up to AVX-512 instructions.",
                            });
                        }
                    }
                }

                tests.Add(new StressTestInfo()
                {
                    TestType = StressTestType.TestMemory,
                    Name = "Memory Stress Test",
                    Description = "Places the system's memory under load to test for stability.",
                });

                // Tests whose Name exactly matches an excluded name are dropped; a new list is
                // returned on each read.
                return tests.Where(test => !testExcludeList.Contains(test.Name)).ToList();
            }
        }

        public StressTestStatus CurrentStatus
        {
            get
            {
                // This is the same lock as StartTest and CancelTest, so status never observes
                // currentTest mid-swap.
                lock (this)
                {
                    // With no current test, the state is None and the other fields keep their
                    // defaults.
                    StressTestStatus status = new StressTestStatus() { TestState = StressTestState.None };
                    if (currentTest != null)
                    {
                        status.TimeElapsed = currentTest.TimeElapsed;
                        status.TimeRemaining = currentTest.TimeRemaining;
                        status.TestState = currentTest.TestState;

                        if (currentTest.IsThrottlingDetected())
                        {
                            status.ThrottlingDetected = true;
                            // GetThrottleCauses concludes every pending event, so each status read
                            // while throttling closes the open events. A later scan that still
                            // reads throttled opens new ones.
                            status.ThrottleEvents = GetThrottleCauses();
                        }
                    }

                    return status;
                }
            }
        }

        // Methods
        // ---------------------------

        public bool StartTest(StressTestType testType, TimeSpan duration, string testExePath = "")
        {
            lock (this)
            {
                InitEvents();
                Log.LogInformation("Starting Stress Test - Type: {0}, Duration: {1}", testType, duration);

                // A test that is still running blocks a new one, and the call returns false; a
                // finished or cancelled test is simply replaced.
                if ((currentTest != null) && (currentTest.TestState == StressTestState.Running))
                {
                    return false;
                }

                TestLinPac test;
                // All four CPU types and the memory test use the same linpack runner; memory
                // differs only by TestMemory being set after Initialize. A non-empty testExePath
                // is passed to the runner; otherwise the one-argument constructor is used.
                switch (testType)
                {
                    case StressTestType.TurboBoostMax:
                    case StressTestType.TurboBoostAvx:
                    case StressTestType.TurboBoostAvx2:
                    case StressTestType.TurboBoostAvx512:

                        if (!string.IsNullOrEmpty(testExePath))
                        {
                            test = new TestLinPac(this.processLauncher, testExePath);
                        }
                        else
                        {
                            test = new TestLinPac(this.processLauncher);
                        }

                        test.Initialize();
                        currentTest = test;
                        break;

                    case StressTestType.TestMemory:
                        if (!string.IsNullOrEmpty(testExePath))
                        {
                            test = new TestLinPac(this.processLauncher, testExePath);
                        }
                        else
                        {
                            test = new TestLinPac(this.processLauncher);
                        }

                        test.Initialize();
                        test.TestMemory = true;
                        currentTest = test;
                        break;
                }

                if (currentTest != null)
                {
                    // Start receives the type, the duration and both read delegates, which are
                    // null when no client library was given.
                    currentTest.Start(testType, duration, procTempReadMethod, procThrottleReadMethod);
                    return true;
                }

                return true;
            }
        }

        public void CancelTest()
        {
            lock (this)
            {
                if (currentTest == null)
                {
                    return;
                }

                // Only a running test is cancelled and dropped. A finished test stays, so
                // CurrentStatus can still report its final state and times.
                if (currentTest.TestState == StressTestState.Running)
                {
                    currentTest.Cancel();
                    currentTest = null;
                }
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not disposed twice")]
        private void LoadTestList(String fileName)
        {
            try
            {
                using (Stream stream = File.Open(fileName, FileMode.Open))
                {
                    using (TextReader textStream = new StreamReader(stream))
                    {
                        XDocument document = XDocument.Load(textStream);
                        IEnumerable<XElement> items = document.Root.Descendants("TestName");

                        foreach (XElement item in items)
                        {
                            string knob = item.Value;
                            if (!string.IsNullOrEmpty(knob))
                            {
                                testExcludeList.Add(knob);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"{ex}Exception thrown while attempting to read knob exclusion list");
            }

        }
    }
}
