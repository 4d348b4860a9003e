using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BravaRex.Common;
using BravaRex.Common.Interfaces;
using BravaRex.Core.Client;
using Intel.Overclocking.SDK.Profile;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using Xtu3ServiceLayer;
using Xtu3TuneServiceLayer;
using XtuCoreClient;
using Xunit;
using StressTestStatus = PerfTuneCommon.DataClasses.StressTestStatus;

namespace BravaRex.Tests
{
    /// <summary>
    /// PerfTuneService and the models (Xtu3ServiceLayer) joined as the GUI's AppManager joins them in direct
    /// mode: the client library runs XtuCoreServer in this process over the stand-in platform
    /// (P-core turbo ratio limits 55, package temperature 49 °C). The SDK libraries are one per
    /// process, so the service and the models are made once, by the first of these tests.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class ServiceLayerTests
    {
        private const string OneCoreTurboRatio = "29";
        private const string CoreVoltageOffset = "34";
        private const string PackageTemperature = "2701131777";
        private const string PackagePower = "1000";

        private static PerfTuneService service;
        private static Xtu3PerfTuneModel tuning;
        private static Xtu3MonitoringModel monitoring;
        private static Xtu3ProfilesModel profiles;
        private static Xtu3StressTestModel stressTests;

        public ServiceLayerTests()
        {
            if (service != null)
            {
                return;
            }

            // AppManager.ConnectToService with /DIRECT, then SetupIoc.
            service = new PerfTuneService();
            IoC.RegisterInstance<IPerfTuneService>(service);
            service.Initialize(true, string.Empty);
            IoC.RegisterSingleton<IProcessLaunchLibrary, ProcessLaunchLibrary>();
            tuning = new Xtu3PerfTuneModel(true);
            IoC.RegisterInstance<IPerfTuneModel>(tuning);
            IoC.RegisterSingleton<ISystemInfoModel, Xtu3SystemInfoModel>();
            stressTests = new Xtu3StressTestModel();
            monitoring = new Xtu3MonitoringModel(true);
            // The profile library needs the platform detection, which the GUI registers only after
            // the controls are loaded.
            IoC.RegisterInstance<IUiPlatformDetect>(new UiPlatformDetect());
            IoC.RegisterInstance(IoC.Resolve<IClientLibrary>().ProfileLibrary);
            tuning.InitializeControls();
            profiles = new Xtu3ProfilesModel();
            profiles.Initialize();
        }

        private static TuningControl Control(string id)
        {
            return tuning.GetAllControls().Single(c => c.Id == id);
        }

        private static decimal Value(XtuTuningChangeList values, string id)
        {
            return values.ProposedValues.Single(v => v.ControlId == id).ProposedValue.Value;
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void TheServiceStartsAndStopsAndReportsTheSystemCompatible()
        {
            Assert.True(service.HasPlatformCompatibilityCodes);
            Assert.Equal(SystemCompatibility.Compatible, service.GetSystemCompatibilityFlags());
            Assert.False(service.IsWatchdogSupported);
            service.Start();
            Assert.Equal(ServiceStatus.Running, service.Status);
            service.Stop();
        }

        /// <summary>
        /// Values are in the GUI's units: voltage offsets in volts, the service's in mV.
        /// </summary>
        [Fact]
        public void TheTuningModelProposesAppliesAndDiscardsChangesAndProfiles()
        {
            List<TuningControl> controls = tuning.GetAllControls();
            Assert.Equal(controls.OrderBy(c => uint.Parse(c.Id)), controls);
            Assert.Equal(("Processor.Turbo.Ratios", "55 x"), (Control(OneCoreTurboRatio).Category, Control(OneCoreTurboRatio).DefaultValue.Display));
            Assert.Equal((-0.5m, "-0.500 V"), (Control(CoreVoltageOffset).PossibleValues[0].Value, Control(CoreVoltageOffset).PossibleValues[0].Display));

            XtuTuningChangeList raised = null;
            int applied = 0, refreshed = 0;
            tuning.OnProposeStateChange += changes => raised = changes;
            tuning.OnStateChanged += () => applied++;
            tuning.OnActiveStateChanged += () => refreshed++;
            Assert.True(tuning.ProposeChange(Control(OneCoreTurboRatio), new TuningValue { Value = 57 }, out XtuTuningChangeList changed));
            Assert.Equal((57m, 57m), (Value(changed, OneCoreTurboRatio), Value(raised, OneCoreTurboRatio)));
            Assert.True(tuning.ProposeChange(Control(CoreVoltageOffset), new TuningValue { Value = -0.05m }, out changed));
            Assert.Equal(-0.05m, Value(changed, CoreVoltageOffset));
            Assert.True(tuning.Apply(false));
            XtuTuningChangeList active = tuning.GetActiveProfile();
            Assert.Equal((57m, -0.05m, 1), (Value(active, OneCoreTurboRatio), Value(active, CoreVoltageOffset), applied));

            // A whole profile is proposed with its values as stored, then discarded.
            Assert.True(tuning.ProposeChange(profiles.GetDefaultProfile().TuningProfile, true, out changed));
            Assert.Equal((55m, 0m), (Value(changed, OneCoreTurboRatio), Value(changed, CoreVoltageOffset)));
            tuning.DiscardChanges(out XtuTuningChangeList discarded);
            Assert.Equal(57m, Value(discarded, OneCoreTurboRatio));

            // Off the GUI the refresh updates the controls on the calling thread.
            tuning.RefreshActiveValues();
            Assert.Equal((57m, -50m, 1), (Control(OneCoreTurboRatio).ProposedValue.Value, Value(tuning.GetProposedProfile(), CoreVoltageOffset), refreshed));

            Assert.True(tuning.ProposeChange(profiles.GetDefaultProfile().TuningProfile, true, out changed));
            Assert.True(tuning.Apply(false));
        }

        /// <summary>
        /// A refresh drops the cached controls that the service no longer reports, between two it
        /// reports and past its last, and keeps each control it reports once.
        /// </summary>
        [Fact]
        public void ARefreshDropsTheControlsTheServiceNoLongerReports()
        {
            List<TuningControl> controls = tuning.GetAllControls();
            string[] reported = controls.Select(c => c.Id).ToArray();
            int gap = Enumerable.Range(1, controls.Count - 1).First(i => uint.Parse(controls[i].Id) > uint.Parse(controls[i - 1].Id) + 1);
            uint last = uint.Parse(reported.Last());
            controls.Insert(gap, new TuningControl { Id = (uint.Parse(controls[gap - 1].Id) + 1).ToString() });
            controls.Add(new TuningControl { Id = (last + 1).ToString() });
            controls.Add(new TuningControl { Id = (last + 2).ToString() });

            tuning.GetActiveProfile();

            Assert.Equal(reported, tuning.GetAllControls().Select(c => c.Id));
        }

        /// <summary>
        /// A restart request records the values the restart should bring; the next start reports
        /// those that the controls do not hold. Under Mono the request itself then fails: the
        /// Windows calls that would restart the machine do not exist there.
        /// </summary>
        [Fact]
        public void AfterARestartTheValuesThatDidNotTakeEffectAreReported()
        {
            string expectedApply = Path.Combine(FileSystemCommon.XtuTempDirectory, "expected_apply.txt");
            Assert.True(tuning.ProposeChange(Control(OneCoreTurboRatio), new TuningValue { Value = 58 }, out _));
            Assert.ThrowsAny<Exception>(() => tuning.Reboot());
            monitoring.StartMonitorPolling();
            string recorded = File.ReadAllText(expectedApply);
            Assert.Contains(Environment.NewLine + "29|58", recorded);
            Assert.StartsWith("Id|Value", recorded);

            var nextStart = new Xtu3PerfTuneModel(true);
            nextStart.InitializeControls();
            Assert.Equal(new uint[] { 29 }, nextStart.InvalidApplyIds);
            Assert.False(File.Exists(expectedApply));

            // Stopping the in-process server for the restart has dropped the proposal.
            Assert.True(tuning.ProposeChange(Control(OneCoreTurboRatio), new TuningValue { Value = 58 }, out _));
            Assert.True(tuning.Apply(false));
            File.WriteAllText(expectedApply, recorded);
            nextStart = new Xtu3PerfTuneModel(true);
            nextStart.InitializeControls();
            Assert.Empty(nextStart.InvalidApplyIds);
        }

        /// <summary>
        /// The log holds the active monitors in the order set, temperatures in °F when asked.
        /// </summary>
        [Fact]
        public void TheMonitoringModelPollsOnItsThreadAndLogsToACsvFile()
        {
            DateTime start = DateTime.Now.AddSeconds(-1);
            BasicMonitor temperature = monitoring.GetAvailableMonitors().Single(m => m.Id == PackageTemperature);
            var pollingThreads = new HashSet<int>();
            int updates = 0;
            temperature.OnValueUpdated += id => { pollingThreads.Add(Thread.CurrentThread.ManagedThreadId); updates++; };
            bool stopped = false;
            monitoring.OnMonitorDataChanged += (sender, e) => stopped = true;
            monitoring.UpdateMonitorPollingPeriod(100);
            monitoring.SetActiveMonitorControlIds(new List<string> { PackageTemperature, PackagePower });
            monitoring.UpdateTemperatureUnits(true);
            monitoring.Start();
            // The log starts once the engine's monitors have their first values.
            WaitFor(() => temperature.Value == 49);
            monitoring.SetMonitorLoggingStatus(true);
            int logged = updates;
            WaitFor(() => updates >= logged + 5);
            monitoring.Stop();

            Assert.Equal(49m, temperature.Value);
            Assert.True(updates >= 5 && stopped);
            Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, pollingThreads);
            string log = new DirectoryInfo(FileSystemCommon.XtuMonitorLogsDirectory).GetFiles("MonitorLog*.csv")
                .Where(f => f.CreationTime >= start).OrderBy(f => f.CreationTime).Last().FullName;
            string[] lines = File.ReadAllLines(log);
            File.Delete(log);
            Assert.Equal("TimeStamp,Package Temperature,Package Power", lines[0]);
            Assert.All(lines.Skip(1), line => Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d-\d{3},""120.2"",""\d+(\.\d+)?""$", line));
            Assert.True(lines.Length > 3);
        }

        [Fact]
        public void TheProfilesModelAddsUpdatesRenamesAndDeletesProfiles()
        {
            XtuTuningProfile defaults = profiles.GetDefaultProfile();
            Assert.Equal(("Default", 55m), (defaults.ProfileName, Value(defaults.TuningProfile, OneCoreTurboRatio)));

            string name = "Service layer " + Guid.NewGuid();
            var profile = new XtuTuningProfile { ProfileName = name };
            profile.TuningProfile.ProposedValues.Add(new TuningItem(OneCoreTurboRatio, new TuningValue { Value = 57 }, true));
            // An id that is no longer a control, which Initialize removes from stored profiles.
            profile.TuningProfile.ProposedValues.Add(new TuningItem("3489660933", new TuningValue { Value = 34 }, true));
            Assert.True(profiles.CreateProfile(profile, out string id));
            Assert.True(profiles.Initialize());
            XtuTuningProfile stored = profiles.GetProfiles().Single(p => p.ProfileId == id);
            Assert.Equal(OneCoreTurboRatio, stored.TuningProfile.ProposedValues.Single().ControlId);

            stored.TuningProfile.ProposedValues[0] = new TuningItem(OneCoreTurboRatio, new TuningValue { Value = 58 }, true);
            Assert.True(profiles.UpdateProfile(stored));
            profiles.RenameProfile(id, name + " renamed");
            stored = profiles.GetProfiles().Single(p => p.ProfileId == id);
            Assert.Equal((name + " renamed", 58m), (stored.ProfileName, Value(stored.TuningProfile, OneCoreTurboRatio)));

            Assert.True(profiles.DeleteProfile(id));
            Assert.DoesNotContain(profiles.GetProfiles(), p => p.ProfileId == id);
        }

        /// <summary>
        /// The stress tester is the client library's simulator (stress.txt in the Intel data
        /// folder), set so that no run throttles or crashes.
        /// </summary>
        [Fact]
        public void TheStressTestModelRunsStopsAndReportsTests()
        {
            string simulation = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "stress.txt");
            File.WriteAllText(simulation, "CrashAt ThrottleAt FreqNotMetAt\n100000 100000 100000\n");
            Assert.True(stressTests.Initialize());
            File.Delete(simulation);
            Assert.Equal(new[] { "TurboBoostMax", "TurboBoostAvx", "TurboBoostAvx2", "TestMemory" }, stressTests.GetAvailableTests().Select(t => t.Id));
            Assert.False(stressTests.StartTest("Unknown", TimeSpan.FromSeconds(2)));

            Assert.True(stressTests.StartTest("TurboBoostMax", TimeSpan.FromSeconds(3)));
            Thread.Sleep(1200);
            StressTestProgress progress = stressTests.GetStatus();
            Assert.Equal(StressTestStatus.Running, progress.Status);
            Assert.InRange(progress.PercentComplete, 0, 67);
            WaitFor(() => stressTests.GetStatus().Status != StressTestStatus.Running);
            progress = stressTests.GetStatus();
            Assert.Equal((StressTestStatus.Done, true, 100.0), (progress.Status, progress.Passed, progress.PercentComplete));

            Assert.True(stressTests.StartTest("TestMemory", TimeSpan.FromSeconds(30)));
            Assert.True(stressTests.StopTest());
            progress = stressTests.GetStatus();
            Assert.Equal((StressTestStatus.Done, false), (progress.Status, progress.Passed));
        }

        [Fact]
        public void TheSystemInfoModelListsTheComponents()
        {
            ISystemInfoModel systemInfo = IoC.Resolve<ISystemInfoModel>();
            Assert.True(systemInfo.Initialize());
            Assert.Contains(systemInfo.GetSystemComponents(), c => c.Id == "BrandString" && c.Value == "Simulated Desktop Processor 8P+8E @ 3.40GHz");
        }
    }
}
