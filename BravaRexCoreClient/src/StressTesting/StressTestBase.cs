namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Threading;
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
    /// Loads the processor, or the memory, with the linpack program (Linpack.exe beside this
    /// library unless another is named) started through the process launcher as
    /// <c>"input file" "output file"</c>. The input file holds the seconds to run and the test's
    /// name; once its time is up the program writes PASSED or FAILED to the output file and ends.
    /// Until it ends the run's time is kept and the throttle read is sampled every second.
    /// </summary>
    public class TestLinPac : StressTestBase
    {
        /// <summary>
        /// Where the linpack program writes its result.
        /// </summary>
        public static string linpack_output_file = Path.Combine(FileSystemCommon.XtuTempDirectory, "linpack_output.txt");

        private readonly IProcessLaunchLibrary processLauncher;
        private readonly string testExePath;
        private Process process;
        private Thread worker;

        public TestLinPac(IProcessLaunchLibrary processLauncher)
            : this(processLauncher, Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Linpack.exe"))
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

        /// <summary>
        /// The temperature read is not used: the program's result and the throttle read decide.
        /// </summary>
        public override bool Start(StressTestType testType, TimeSpan duration, Func<decimal> temperatureRead, Func<bool> throttleRead)
        {
            TimeElapsed = TimeSpan.Zero;
            TimeRemaining = duration;
            File.Delete(linpack_output_file);
            File.WriteAllLines(linpack_input_file, new[] { ((int)duration.TotalSeconds).ToString(CultureInfo.InvariantCulture), (TestMemory ? StressTestType.TestMemory : testType).ToString() });
            try
            {
                process = processLauncher.LaunchProcess(testExePath, "\"" + linpack_input_file + "\" \"" + linpack_output_file + "\"", 1);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Unable to start the linpack program " + testExePath);
            }

            if (process == null)
            {
                TestState = StressTestState.Failed;
                return false;
            }

            TestState = StressTestState.Running;
            worker = new Thread(() => Run(duration, throttleRead)) { IsBackground = true };
            worker.Start();
            return true;
        }

        /// <summary>
        /// Ends the program and waits for the run to stop.
        /// </summary>
        public override void Cancel()
        {
            TestState = StressTestState.Canceled;
            if (!process.HasExited)
            {
                process.Kill();
            }

            worker.Join();
        }

        private void Run(TimeSpan duration, Func<bool> throttleRead)
        {
            DateTime start = DateTime.Now;
            while (!process.WaitForExit(1000))
            {
                TimeElapsed = DateTime.Now - start;
                TimeRemaining = duration > TimeElapsed ? duration - TimeElapsed : TimeSpan.Zero;
                try
                {
                    ThrottlingDetected |= throttleRead != null && throttleRead();
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Unable to read the throttle monitors");
                }
            }

            if (TestState == StressTestState.Running)
            {
                TimeElapsed = DateTime.Now - start;
                TimeRemaining = TimeSpan.Zero;
                bool passed = File.Exists(linpack_output_file) && File.ReadAllText(linpack_output_file).Trim() == "PASSED";
                TestState = passed ? StressTestState.Completed : StressTestState.Failed;
            }
        }
    }
}
