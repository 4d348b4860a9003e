using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BravaRex.Common;
using BravaRex.Common.Interfaces;
using BravaRex.Core.Client;
using BravaRex.Core.Client.AutoTuning;
using BravaRex.Core.Client.Launcher;
using BravaRex.Core.Client.StressTesting;
using Intel.Overclocking.SDK.StressTesting;
using Intel.Overclocking.SDK.Tuning;
using Xunit;
using XtuCoreClient;

namespace BravaRex.Tests
{
    /// <summary>
    /// Stress testing, auto-tuning, system information and the UI process launcher as PerfTune
    /// reaches them: a ClientLibrary in direct mode (the server in-process, over the stand-in
    /// platform: an ArrowLakeS part with AVX2 and no AVX-512, base clock 100 MHz), registered with
    /// the services PerfTune registers. Runs launch the linpack stand-in beside
    /// BravaRexCoreClient.dll.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class ClientStressAndSystemTests
    {
        private const uint OneCoreTurboRatio = 29;
        private const uint SixCoreTurboRatio = 43;
        private static readonly string[] OfferedTests = { "TurboBoostMax", "TurboBoostAvx", "TurboBoostAvx2", "TestMemory" };

        internal static ClientLibrary Client()
        {
            IoC.RegisterInstance<IProcessLaunchLibrary>(new ProcessLaunchLibrary());
            IoC.RegisterInstance<IUiPlatformDetect>(new UiPlatformDetect());
            ClientLibrary client = new ClientLibrary();
            IoC.RegisterInstance<IClientLibrary>(client);
            client.Initialize(true, string.Empty);
            // Read first, as PerfTune does: the stress tester is given the connected tuning library.
            Assert.NotNull(client.Tuning);
            return client;
        }

        private static StressTestState WaitWhileRunning(Func<StressTestState> state)
        {
            for (int i = 0; i < 300 && state() == StressTestState.Running; i++)
            {
                Thread.Sleep(100);
            }

            return state();
        }

        [Fact]
        public void TheProcessorsTestsAreOfferedAndARunCompletesOrIsCancelled()
        {
            IClientStressTesting stress = Client().StressTesting;
            string skin = Path.Combine(Path.GetDirectoryName(typeof(ClientLibrary).Assembly.Location), "skin");
            Assert.Equal(OfferedTests, stress.AvailableTests.Select(t => t.TestType.ToString()));
            Directory.CreateDirectory(skin);
            File.WriteAllText(Path.Combine(skin, "TestConfig.xml"), "<TestConfig><TestName>CPU Stress Test with AVX2</TestName></TestConfig>");
            try
            {
                Assert.DoesNotContain(stress.AvailableTests, t => t.TestType == StressTestType.TurboBoostAvx2);
            }
            finally
            {
                Directory.Delete(skin, true);
            }

            Assert.True(stress.StartTest(StressTestType.TurboBoostAvx, TimeSpan.FromSeconds(2)));
            Assert.Equal(StressTestState.Running, stress.CurrentStatus.TestState);
            Assert.False(stress.StartTest(StressTestType.TurboBoostMax, TimeSpan.FromSeconds(2)));
            Assert.Equal(StressTestState.Completed, WaitWhileRunning(() => stress.CurrentStatus.TestState));
            Assert.Equal(TimeSpan.Zero, stress.CurrentStatus.TimeRemaining);
            Assert.True(stress.CurrentStatus.TimeElapsed >= TimeSpan.FromSeconds(2));

            // A cancelled run ends its program, which then never writes its result.
            Assert.True(stress.StartTest(StressTestType.TestMemory, TimeSpan.FromSeconds(2)));
            Thread.Sleep(500);
            stress.CancelTest();
            Assert.Equal(StressTestState.None, stress.CurrentStatus.TestState);
            Thread.Sleep(2500);
            Assert.False(File.Exists(TestLinPac.linpack_output_file));
        }

        /// <summary>
        /// The stress simulator (stress.txt) stands in for the tester. It judges a run by the
        /// maximum turbo frequency (control 0xD0000002, 100 MHz x the 1-core ratio) against its
        /// thresholds: below ThrottleAt the 4 s step passes; once the frequency reaches it the
        /// step throttles. (At or above CrashAt the simulator ends the whole process, so no
        /// threshold here reaches it.) Auto-tuning steps the 6-core ratio up, which leaves that
        /// frequency alone, so between the steps the test raises the 1-core ratio by 2.
        /// </summary>
        [Fact]
        public void AnAutoTuneSessionStopsAtItsFirstFailedStepAndIsKeptInTheDatabase()
        {
            ClientLibrary client = Client();
            Func<uint, decimal> active = id => client.Tuning.GetAvailableControls().Single(c => c.Id == id).ActiveValue;
            (decimal oneCore, decimal sixCore) = (active(OneCoreTurboRatio), active(SixCoreTurboRatio));
            string simulation = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "stress.txt");
            File.WriteAllText(simulation, $"CrashAt ThrottleAt FreqNotMetAt\n99999 {active(0xD0000002) + 100} 0\n");
            try
            {
                Assert.Equal(OfferedTests, client.StressTesting.AvailableTests.Select(t => t.TestType.ToString()));
            }
            finally
            {
                File.Delete(simulation);
            }

            IAutoTuning autoTuning = client.AutoTuning;
            var seen = new List<AutoTuneProgress>();
            var ended = new AutoResetEvent(false);
            bool? startedAgain = null;
            autoTuning.OnStateChanged += (state, stressState) =>
            {
                if (state == AutoTuneState.Complete || state == AutoTuneState.Canceled)
                {
                    ended.Set();
                }
            };
            autoTuning.OnProgress += progress =>
            {
                seen.Add(progress);
                if (progress.State == AutoTuneState.Running && progress.Step == AutoTuneStep.Complete && progress.StepNumber == 0)
                {
                    client.Tuning.ProposeChange(new List<ClientTuningProposal> { new ClientTuningProposal { Id = OneCoreTurboRatio, Value = oneCore + 2 } }, out _, out _, false, false);
                }

                // A second start while a step is stressed is refused and leaves the session as it was.
                if (progress.State == AutoTuneState.Running && progress.Step == AutoTuneStep.Stressing && progress.StepNumber == 1 && startedAgain == null)
                {
                    startedAgain = autoTuning.StartTuning(AutoTuneTarget.Turbo, TimeSpan.FromSeconds(4), true);
                }
            };

            Assert.Equal(AutoTuneTarget.Turbo, autoTuning.SupportedTargets.Single());
            Assert.True(autoTuning.StartTuning(AutoTuneTarget.Turbo, TimeSpan.FromSeconds(4), true));
            Assert.True(ended.WaitOne(TimeSpan.FromSeconds(60)));
            string session = autoTuning.CurrentSessionId;
            Assert.False(startedAgain);

            // A library started afterwards (as after a restart) reads the session back.
            IAutoTuning restarted = new ClientLibrary().AutoTuning;
            List<AutoTuneProgress> progress = restarted.CurrentProgressList;
            Assert.Equal((session, "Turbo", 4), (restarted.CurrentSession.SessionId, restarted.CurrentSession.Target, restarted.CurrentSession.StressDuration));
            Assert.Equal(new[] { "Starting 0", "Starting 0", "Stressing 0", "Complete 0", "Starting 1", "Applying 1", "Stressing 1" },
                progress.Where(p => p.State == AutoTuneState.Running).Select(p => p.Step + " " + p.StepNumber));
            Assert.Equal(new[] { sixCore, sixCore + 1 }, progress.Where(p => p.TuningValue != 0).Select(p => p.TuningValue));
            Assert.Equal((AutoTuneState.Complete, 1, StressTestState.ThrottleDetected), (progress.Last().State, progress.Last().StepNumber, progress.Last().StressState));
            Assert.Equal(AutoTuneState.Complete, restarted.State);
            // The failed session reverted to the values it started from.
            Assert.Equal((oneCore, sixCore), (active(OneCoreTurboRatio), active(SixCoreTurboRatio)));

            // A session cancelled while its first step is stressed ends as Canceled.
            Assert.True(autoTuning.StartTuning(AutoTuneTarget.Turbo, TimeSpan.FromSeconds(4), true));
            Thread.Sleep(1000);
            autoTuning.Cancel();
            Assert.True(ended.WaitOne(0));
            Assert.Equal((AutoTuneState.Canceled, AutoTuneState.Canceled), (autoTuning.State, seen.Last().State));

            foreach (ClientTuningProfile profile in client.Profiles.GetProfiles().Where(p => p.Name.StartsWith(session, StringComparison.Ordinal) || p.Name.StartsWith(autoTuning.CurrentSessionId, StringComparison.Ordinal)))
            {
                client.Profiles.DeleteProfile(profile);
            }
        }

        /// <summary>
        /// The server's items come after the machine's; where WMI gives nothing (as under Mono)
        /// only the server's are listed. The hardware list is the same without the session id.
        /// </summary>
        [Fact]
        public void SystemInfoListsTheServersItems()
        {
            ClientLibrary client = Client();
            List<ClientSystemInfoItem> items = client.GetAvailableSystemInfo();
            Assert.Contains(items, i => i.Name == "Brand String" && i.Value == "Simulated Desktop Processor 8P+8E @ 3.40GHz");
            Assert.Contains(items, i => i.Name == "Logical CPU Cores" && i.Value == "16");
            Assert.Contains(items, i => i.Name == "XTU Session Id");
            Assert.Equal(items.Where(i => i.Name != "XTU Session Id").Select(i => i.Id), client.GetHardware().Select(h => h.Id));
        }

        [Fact]
        public void TheUiProcessLauncherStartsAProcessThroughARunningXtuUiLauncher()
        {
            Process launcher = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XtuUiLauncher.exe")) { UseShellExecute = false });
            Process started = null;
            try
            {
                // Until the launcher has opened its pipe the call fails and returns null. Under
                // Mono a call to a pipe whose host has closed (another one at this address, say)
                // never returns, hence the time limit.
                Task<Process> launch = Task.Run(() =>
                {
                    Process process = null;
                    for (int i = 0; i < 100 && process == null; i++)
                    {
                        Thread.Sleep(200);
                        process = new UiProcessLauncher().LaunchProcessAsUser("/bin/sleep", "30");
                    }

                    return process;
                });
                Assert.True(launch.Wait(TimeSpan.FromSeconds(60)));
                started = launch.Result;
                Assert.NotNull(started);
                Assert.False(started.HasExited);
                Thread.Sleep(50);
                // The service answers false for a program that does not exist.
                Assert.Null(new UiProcessLauncher().LaunchProcessAsUser("/no/such/program", string.Empty));
            }
            finally
            {
                started?.Kill();
                launcher.Kill();
            }
        }
    }
}
