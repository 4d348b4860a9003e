/*
 * Simulates a stress test without real load. A background thread advances a millisecond counter in
 * 500 ms steps. It ends the run as completed, throttled or crashed by comparing one control's
 * active value against thresholds from the simulation settings. StartTest resets the shared
 * counters and starts the thread, and CurrentStatus builds a snapshot of them under a lock.
 * CancelTest sets the state the thread polls, then waits for the thread to exit. The offered tests
 * come from a processor-table lookup combined with the live AVX disable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Intel.Overclocking.SDK.StressTesting;
using BravaRex.Core.Client.StressTesting;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using BravaRex.Common;

namespace BravaRex.Core.Client.Simulation
{
    public class StressTestSimulator : IClientStressTesting
    {
        /// <summary>
        /// Supplies ThrottleAt and CrashAt, the thresholds RunStress compares against.
        /// </summary>
        private StressSimulation simulator = null;
        /// <summary>
        /// Written by StartTest, CancelTest and the stress thread, and read by CurrentStatus.
        /// RunStress keeps looping until it becomes Canceled.
        /// </summary>
        private StressTestState stressState = StressTestState.None;
        private Thread stressThread = null;
        private TimeSpan requestedStressDuration;
        private IServiceInfoLibrary serviceInformationLibrary = null;
        private ITuningLibrary tuningConnection = null;
        /// <summary>
        /// Milliseconds since StartTest, advanced by 500 on each loop of RunStress.
        /// </summary>
        private int elapsedTime;


        public StressTestSimulator(StressSimulation simulation, IServiceInfoLibrary serviceInfoLib, ITuningLibrary tuning)
        {
            this.simulator = simulation;
            this.tuningConnection = tuning;
            this.serviceInformationLibrary = serviceInfoLib;
        }

        public StressTestStatus CurrentStatus
        {
            get
            {
                lock (this)
                {
                    // populate a status from current values
                    StressTestStatus currentStatus = new StressTestStatus()
                    {
                        TestState = StressTestState.None,

                    };

                    // currently running, set the counters and running status
                    currentStatus.TestState = stressState;

                    // Integer division drops partial seconds, so 2500 ms reports 2 seconds
                    // elapsed.
                    currentStatus.TimeElapsed = new TimeSpan(0, 0, elapsedTime / 1000);
                    // With a 60 second request and 2500 ms elapsed, this gives 58 seconds
                    // remaining. After the run ends, the last values stay in place.
                    currentStatus.TimeRemaining = requestedStressDuration - new TimeSpan(0, 0, elapsedTime / 1000);

                    return currentStatus;
                }
            }
        }

        // this will vary based on hardware detected (eg. processor AVX differences, 
        // memory stress depending on memory size, etc.)
        /// <summary>
        /// returns the various stress tests that are selectable for the current processor
        /// </summary>
        public List<StressTestInfo> AvailableTests
        {
            get
            {
                // figure out which stress tests are available
                ProcessorInfo.ProcessorInfoEntry entry = null;
                // Without a service info library no lookup happens, so only the CPU and memory
                // tests are offered.
                if (this.serviceInformationLibrary != null)
                {
                    // FirstOrDefault on a dictionary yields a default pair whose Value is null. So
                    // an unknown family or an unknown model leaves entry null.
                    entry = BravaRex.Common.ProcessorInfo.Entries.Where(k => k.Key.ToString().Equals(serviceInformationLibrary.Processor.ProcessorFamily())).FirstOrDefault().Value?.
                        Where(k => k.Key.ToString().Equals(serviceInformationLibrary.Processor.ProcessorModel())).FirstOrDefault().Value;
                }
                List<StressTestInfo> availableTests = new List<StressTestInfo>();
                availableTests.Add(new StressTestInfo { TestType = StressTestType.TurboBoostMax, Name = "CPU Stress Test", Description = "Places the system's processor under load to test for stability." });
                // A null entry, meaning an unknown family or model, skips every AVX variant.
                if (entry != null)
                {
                    bool avxSupported = true;
                    List<ClientTuningControl> controls = tuningConnection.GetAvailableControls();
                    if (entry.SupportsAVX2Instructions)
                    {
                        // Where AVX can be switched off, the live disable state decides. Otherwise
                        // AVX counts as available.
                        if (entry.SupportsAVXDisable)
                        {
                            // check value of the control
                            if (serviceInformationLibrary.Processor.IsAVXDisabled())
                            {
                                avxSupported = false;
                            }
                        }
                        if (avxSupported)
                        {
                            availableTests.Add(new StressTestInfo { TestType = StressTestType.TurboBoostAvx, Name = "CPU Stress Test with AVX", Description = "Places the system's processor under load to test for stability utilizing up to AVX instructions." });
                            availableTests.Add(new StressTestInfo { TestType = StressTestType.TurboBoostAvx2, Name = "CPU Stress Test with AVX2", Description = "Places the system's processor under load to test for stability utilizing up to AVX2 instructions." });
                        }
                    }
                    // avxSupported carries over from the AVX2 step, so a disabled AVX also hides
                    // AVX-512. A processor without AVX2 leaves it true, so AVX-512 can still be
                    // offered.
                    if (avxSupported && entry.SupportsAVX512Instructions)
                    {
                        if (entry.SupportsAVX512Disable)
                        {
                            // check value of the control
                            if (serviceInformationLibrary.Processor.IsAVX512Disabled())
                            {
                                avxSupported = false;
                            }
                        }
                        if (avxSupported)
                        {
                            availableTests.Add(new StressTestInfo { TestType = StressTestType.TurboBoostAvx512, Name = "CPU Stress Test with AVX-512", Description = "Places the system's processor under load to test for stability utilizing up to AVX-512 instructions." });
                        }
                    }

                }
                availableTests.Add(new StressTestInfo { TestType = StressTestType.TestMemory, Name = "Memory Stress Test", Description = "Places the system's memory under load to test for stability." });
                return availableTests;
            }
        }

        #region ITestStressTest interface members

        /// <summary>
        /// Start the requested stress test
        /// </summary>
        /// <param name="testType"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        public bool StartTest(StressTestType testType, TimeSpan duration, string testExePath = "")
        {
            // Counters are reset before the thread starts, so both the new run and CurrentStatus
            // begin from zero.
            this.requestedStressDuration = duration;
            this.elapsedTime = 0;
            this.stressState = StressTestState.Running;

            this.stressThread = new Thread(new ThreadStart(RunStress));
            this.stressThread.Start();

            // Always returns true; the outcome is reported later through CurrentStatus.
            return true;
        }

        /// <summary>
        /// cancel the currently executing stress test (if any)
        /// </summary>
        public void CancelTest()
        {
            // The RunStress loop sees Canceled at its next check, at most about 500 ms later, and
            // Join waits for that. If the run had already finished, Join returns at once and the
            // final state is overwritten with Canceled.
            this.stressState = StressTestState.Canceled;
            if(this.stressThread != null)
                this.stressThread.Join();
        }

        #endregion

        private void RunStress()
        {
            var availableControls = this.tuningConnection.GetAvailableControls();
            decimal currentCoreVoltage = 0m;
            // The value of control 0xD0000002 is read once, before the loop. A missing control
            // leaves 0, so positive thresholds never trigger. SingleOrDefault throws if two
            // controls share that id.
            var market_VoltCtrl = availableControls.SingleOrDefault(p => p.Id == 0xD0000002);
            if (market_VoltCtrl != null)
                currentCoreVoltage = market_VoltCtrl.ActiveValue;
            while (this.stressState != StressTestState.Canceled)
            {
                Thread.Sleep(500);
                this.elapsedTime += 500;
                // test to see if we are done
                if (elapsedTime >= requestedStressDuration.TotalSeconds * 1000)
                {
                    this.stressState = StressTestState.Completed;
                    return;
                }

                // if we've passed 3 seconds, check to see if the stress test should error
                if (elapsedTime > 3000)
                {
                    if (simulator.ThrottleAt <= currentCoreVoltage)
                    {
                        this.stressState = StressTestState.ThrottleDetected;
                        return;
                    }
                    else if (simulator.CrashAt <= currentCoreVoltage)
                    {
                        this.stressState = StressTestState.Crashed;
                        // The simulated crash kills the whole current process, so callers in this
                        // process never observe the Crashed state.
                        Process.GetCurrentProcess().Kill();
                        return;
                    }
                }
            }
        }
    }
}
