using System;
using System.Collections.Generic;

using Intel.Overclocking.SDK.StressTesting;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Common mechanisms that will allow the SDK to function in is "expected" mode for integration with the
    /// Intel Overclocking SDK / GUI
    /// </summary>
    public interface IClientStressTesting
    {
        StressTestStatus CurrentStatus { get;  }
        List<StressTestInfo> AvailableTests { get; }
        /// <summary>
        /// Returns once the test has been started. Progress and outcome are read later through
        /// CurrentStatus.
        /// </summary>
        bool StartTest(StressTestType testType, TimeSpan duration, string testExePath = "");
        /// <summary>
        /// Stops a running test. Implementations may block until the worker has stopped.
        /// </summary>
        void CancelTest();
    }
}
