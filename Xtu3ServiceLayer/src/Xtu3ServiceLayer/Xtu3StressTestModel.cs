/*
 * Wraps the service's stress-testing client. Initialize resolves the client from the IoC container
 * and copies the advertised tests into a list whose IDs are the test type names, and StartTest
 * later turns such an ID back into a test type. GetStatus turns the service's current state into
 * the UI's progress record. Initialize must run before a test is started, stopped or queried,
 * since until then the client field is null; only Close checks for that.
 */
using BravaRex.Core.Client;
using Intel.Overclocking.SDK.StressTesting;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using System;
using System.Collections.Generic;
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using BravaRex.Core.Client.StressTesting;
using StressTestStatus = PerfTuneCommon.DataClasses.StressTestStatus;

namespace Xtu3ServiceLayer
{
    public class Xtu3StressTestModel : IStressTestModel
    {
        private readonly List<StressTest> availableTests = new List<StressTest>();
        private IClientStressTesting stressTesting;

        /// <summary>
        /// Each call appends the service's tests again, so calling it twice leaves duplicates in
        /// the list.
        /// </summary>
        public bool Initialize()
        {
            stressTesting = IoC.Resolve<IClientLibrary>().StressTesting;
            // Get the available tests from the service
            foreach(var availableTest in this.stressTesting.AvailableTests)
            {
                availableTests.Add(new StressTest()
                {
                    Id = availableTest.TestType.ToString(),
                    Description = availableTest.Description,
                    Name = availableTest.Name,
                });
            }

            return true;
        }

        /// <summary>
        /// Gets a list of available stress tests on the target system
        /// </summary>
        /// <returns>List of StressTests</returns>
        public List<StressTest> GetAvailableTests()
        {
            return availableTests;
        }

        /// <summary>
        /// Start the selected stress test for the specified duration
        /// </summary>
        public bool StartTest(string testId, TimeSpan duration)
        {
            // Each test type's ToString is compared with testId, which matches how Initialize
            // built the IDs. Only these five types are recognized; any other ID, null included,
            // returns false without contacting the service.
            StressTestType? selectedTest = null;

            if (testId == StressTestType.TurboBoostMax.ToString())
            {
                selectedTest = StressTestType.TurboBoostMax;
            }

            if (testId == StressTestType.TurboBoostAvx.ToString())
            {
                selectedTest = StressTestType.TurboBoostAvx;
            }

            if (testId == StressTestType.TurboBoostAvx2.ToString())
            {
                selectedTest = StressTestType.TurboBoostAvx2;
            }

            if (testId == StressTestType.TurboBoostAvx512.ToString())
            {
                selectedTest = StressTestType.TurboBoostAvx512;
            }

            if (testId == StressTestType.TestMemory.ToString())
            {
                selectedTest = StressTestType.TestMemory;
            }

            if (selectedTest != null)
            {
                return this.stressTesting.StartTest(selectedTest.Value, duration, string.Empty);
            }

            return false;
        }

        /// <summary>
        /// Cancels the test
        /// </summary>
        public bool StopTest()
        {
            // Returns true whatever the cancellation does.
            this.stressTesting.CancelTest();
            return true;
        }

        /// <summary>
        /// Gets the current status of the test
        /// </summary>
        /// <returns>StressTestProgress</returns>
        public StressTestProgress GetStatus()
        {
            var source = this.stressTesting.CurrentStatus;
            var stressTestProgress = new StressTestProgress();

            // Canceled and Completed both map to Done and differ only in Passed. Failed sets only
            // Error and leaves Passed and PercentComplete at their defaults. Any other state
            // returns the record with every field at its default.
            switch (this.stressTesting.CurrentStatus.TestState)
            {
                case StressTestState.Canceled:
                    stressTestProgress.Status = StressTestStatus.Done;
                    stressTestProgress.Passed = false;
                    break;
                case StressTestState.Failed:
                    stressTestProgress.Status = StressTestStatus.Error;
                    break;
                case StressTestState.Completed:
                    stressTestProgress.Status = StressTestStatus.Done;
                    stressTestProgress.Passed = true;
                    stressTestProgress.PercentComplete = 100.0;
                    stressTestProgress.ThrottlingDetected = source.ThrottlingDetected;
                    stressTestProgress.ThrottleEvents = source.ThrottleEvents;
                    break;
                case StressTestState.Running:
                    // The percentage is elapsed time over elapsed plus remaining time: 30 s
                    // elapsed and 90 s remaining give 100 × 30 / 120 = 25. If both are zero, the
                    // double division yields NaN rather than throwing.
                    stressTestProgress.PercentComplete = 100.0 * source.TimeElapsed.TotalSeconds / (source.TimeElapsed.TotalSeconds + source.TimeRemaining.TotalSeconds);
                    stressTestProgress.Status = StressTestStatus.Running;
                    stressTestProgress.ThrottlingDetected = source.ThrottlingDetected;
                    stressTestProgress.ThrottleEvents = source.ThrottleEvents;
                    break;
            }
            return stressTestProgress;
        }

        public void Close()
        {
            // Before exiting, cancel any running test.
            if (this.stressTesting != null)
            {
                // Cancels even when no test is running; the null check covers Close being called
                // before Initialize.
                this.stressTesting.CancelTest();
            }
        }
    }
}
