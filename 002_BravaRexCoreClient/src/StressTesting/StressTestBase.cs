namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.IO;
    using BravaRex.Common;
    using BravaRex.Common.Interfaces;
    using Intel.Overclocking.SDK.StressTesting;

    /// <summary>
    /// One stress run of a set duration: its state, its time, and whether the processor throttled
    /// while it ran.
    /// </summary>
    public abstract class StressTestBase
    {
        /// <summary>
        /// The input file the linpack load program is given; a new stress tester deletes an old one.
        /// </summary>
        public static string linpack_input_file = Path.Combine(FileSystemCommon.XtuTempDirectory, "linpack_input.txt");

        public StressTestState TestState { get; protected set; }

        public TimeSpan TimeElapsed { get; protected set; }

        public TimeSpan TimeRemaining { get; protected set; }

        protected bool ThrottlingDetected { get; set; }

        public bool IsThrottlingDetected()
        {
            return ThrottlingDetected;
        }

        /// <summary>
        /// Starts the run; temperatureRead and throttleRead may be null when no such monitor exists.
        /// </summary>
        public abstract bool Start(StressTestType testType, TimeSpan duration, Func<decimal> temperatureRead, Func<bool> throttleRead);

        public abstract void Cancel();
    }

    /// <summary>
    /// Loads the processor, or the memory, with the linpack program started through the process
    /// launcher. The program, its arguments and how its result is read are not joined yet: until
    /// they are, a run ends at once as Failed.
    /// </summary>
    public class TestLinPac : StressTestBase
    {
        private readonly IProcessLaunchLibrary processLauncher;
        private readonly string testExePath;

        public TestLinPac(IProcessLaunchLibrary processLauncher)
            : this(processLauncher, string.Empty)
        {
        }

        public TestLinPac(IProcessLaunchLibrary processLauncher, string testExePath)
        {
            this.processLauncher = processLauncher;
            this.testExePath = testExePath;
        }

        public bool TestMemory { get; set; }

        /// <summary>
        /// True when the load program is there to run.
        /// </summary>
        public bool Initialize()
        {
            return File.Exists(testExePath);
        }

        public override bool Start(StressTestType testType, TimeSpan duration, Func<decimal> temperatureRead, Func<bool> throttleRead)
        {
            Log.LogError("No linpack load program is joined; the {0} run fails", testType);
            TestState = StressTestState.Failed;
            return false;
        }

        public override void Cancel()
        {
            TestState = StressTestState.Canceled;
        }
    }
}
