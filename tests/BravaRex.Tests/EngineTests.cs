using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;
using BravaRex.XtuApplication;
using Xunit;
using XtuMetadata;

namespace BravaRex.Tests
{
    /// <summary>
    /// The engine (XtuTuning, XtuMonitoring, ServiceInformation, ApplicationPersistence) over the
    /// hardware-access layer and the stand-in platform (stubs/Ipf/platform.json): P-core turbo
    /// ratio limits 55 55 54..., core temperatures 46-49 °C, base clocks 100 MHz. Each engine is
    /// started as the server will start it, by running the [InitializationFixture] methods in
    /// their Order, over a fresh stand-in platform (as after a reboot) and without persisted
    /// settings.
    /// </summary>
    [Collection(SharedContainer)]
    public class EngineTests
    {
        /// <summary>
        /// Tests that use the one process-wide container run one at a time.
        /// </summary>
        public const string SharedContainer = "Shared IoC container";

        private const uint OneCoreTurboRatio = 29;
        private const uint CoreVoltageOffset = 34;
        private const uint CacheRatio = 76;
        private const uint PackageTemperature = 2701131777;
        private const uint MaxPCoreFrequency = 1010;

        /// <summary>
        /// Stands in for a present hardware watchdog (the driver cannot be opened here, so the
        /// hardware services register the Null watchdog, which reports absent). The engine saves
        /// and restores settings only while a watchdog is present.
        /// </summary>
        private class PresentWatchdog : IWatchdogService
        {
            public bool IsEnabled => true;
            public bool IsRunning => false;
            public bool IsPostSupportEnabled => false;
            public bool Failed => false;
            public TimeSpan CurrentCountdownTime => TimeSpan.Zero;
            public TimeSpan MaximumTimeoutPeriod => TimeSpan.FromMinutes(10);
            public TimeSpan MinimumTimeoutPeriod => TimeSpan.FromSeconds(1);
            public TimeSpan TimeoutResolution => TimeSpan.FromSeconds(1);
            public void Clear() { }
            public void Ping() { }
            public void Start(TimeSpan timeout) { }
            public void StartAtBoot(TimeSpan timeout) { }
            public void Stop() { }
        }

        public EngineTests()
        {
            foreach (string file in new[] { "PerformanceSettings.bin", "xtu.application.settings" })
            {
                File.Delete(Path.Combine(FileSystemCommon.XtuDataDirectory, file));
            }
        }

        /// <summary>
        /// Runs the initialization fixtures of the hardware services and the engine in Order; a
        /// watchdog given replaces the hardware services' one before the layers above are built.
        /// </summary>
        private static ITuning StartEngine(IWatchdogService watchdog = null)
        {
            var fixtures = new[] { typeof(ServicesUnityInitializer).Assembly, typeof(XtuTuning).Assembly }
                .SelectMany(a => a.GetTypes())
                .Select(t => new { Type = t, Fixture = t.GetCustomAttribute<InitializationFixtureAttribute>() })
                .Where(f => f.Fixture != null)
                .OrderBy(f => f.Fixture.Order);
            foreach (var fixture in fixtures)
            {
                if (fixture.Fixture.Order > 0 && watchdog != null)
                {
                    IoC.RegisterInstance(watchdog);
                }

                fixture.Type.GetMethods().Single(m => m.GetCustomAttribute<InitializationMethodAttribute>() != null).Invoke(null, null);
            }

            return IoC.Resolve<ITuning>();
        }

        private static TuningResult Propose(ITuning tuning, uint controlId, decimal value)
        {
            return tuning.ProposeChange(new List<TuningProposal> { new TuningProposal { ControlId = controlId, ProposedValue = value } },
                SdkClientToken.Default, out _, out _);
        }

        private static ProposableTuningControl Control(ITuning tuning, uint controlId)
        {
            return tuning.AvailableControls.Single(c => c.ControlId == controlId);
        }

        /// <summary>
        /// The raw value of an OC mailbox field, as the stand-in holds it.
        /// </summary>
        private static uint Mailbox(uint fieldId)
        {
            return IoC.Resolve<IOcMailboxAccess>().ReadMailboxValue(fieldId);
        }

        private static decimal WaitForMonitor(IMonitoring monitoring, uint monitorId, Func<decimal, bool> condition)
        {
            decimal value = decimal.MinValue;
            for (int i = 0; i < 100 && !(monitoring.CurrentValues.TryGetValue(monitorId, out value) && condition(value)); i++)
            {
                Thread.Sleep(50);
            }

            return value;
        }

        [Fact]
        public void AnActivatedProposalIsWrittenToThePlatformAndReadBack()
        {
            ITuning tuning = StartEngine();
            Assert.Equal(55m, Control(tuning, OneCoreTurboRatio).Active);

            Assert.True(tuning.ProposeChange(new List<TuningProposal>
                {
                    new TuningProposal { ControlId = OneCoreTurboRatio, ProposedValue = 57 },
                    new TuningProposal { ControlId = CoreVoltageOffset, ProposedValue = -25 }
                }, SdkClientToken.Default, out _, out bool reboot));
            Assert.False(reboot);
            Assert.Equal(55u, Mailbox(OcMailboxAccess.PCoreTurboRatioLimits));

            TuningResult result = tuning.ActivateChanges(false, 0, SdkClientToken.Default);

            Assert.True(result, result.ToString());
            Assert.Equal(57u, Mailbox(OcMailboxAccess.PCoreTurboRatioLimits));
            // The offset field holds 1/1024 V: -25 mV is -26 units, read back as -25 mV.
            Assert.Equal(-26m * 1000m / 1024m, IoC.Resolve<IOcMailboxAccess>().ReadFormattedMailboxValue(OcMailboxAccess.VfFields + 3));
            Assert.Equal(57m, tuning.GetTuningControlByID(OneCoreTurboRatio));
            Assert.Equal(-25m, tuning.GetTuningControlByID(CoreVoltageOffset));
            Assert.Equal(57m, Control(tuning, OneCoreTurboRatio).Active);
            // The derived maximum turbo frequency is the new ratio times the 100 MHz base clock.
            Assert.Equal(5700m, Control(tuning, 0xD0000002).Active);
        }

        [Fact]
        public void AValueOutsideTheSupportedListIsRefusedAndChangesNothing()
        {
            ITuning tuning = StartEngine();
            Assert.DoesNotContain(99m, Control(tuning, OneCoreTurboRatio).SupportedValues);

            TuningResult result = Propose(tuning, OneCoreTurboRatio, 99);

            Assert.False(result);
            Assert.Equal(TuningErrorCode.ValueOutOfRange, result.GeneralCode);
            Assert.Contains(new KeyValuePair<uint, TuningErrorCode>(OneCoreTurboRatio, TuningErrorCode.ValueOutOfRange), result.AllCodes);
            Assert.Equal(55m, Control(tuning, OneCoreTurboRatio).Proposed);
            Assert.Equal(TuningErrorCode.NoChangesFromProposal, tuning.ActivateChanges(false, 0, SdkClientToken.Default).GeneralCode);
            Assert.Equal(55u, Mailbox(OcMailboxAccess.PCoreTurboRatioLimits));
        }

        [Fact]
        public void AnXmpTimingNeedsItsEmptyProfilesFrequencyInTheProposal()
        {
            ITuning tuning = StartEngine();
            uint frequency = ControlIdHelper.GetXmpControlId(ControlIdHelper.XmpControls.FrequencyMT, 3, 0);
            uint casLatency = ControlIdHelper.GetXmpControlId(ControlIdHelper.XmpControls.TimingCL, 3, 0);

            TuningResult alone = Propose(tuning, casLatency, 40);

            Assert.Contains(new KeyValuePair<uint, TuningErrorCode>(casLatency, TuningErrorCode.ValueOutOfRange), alone.AllCodes);
            Assert.True(tuning.ProposeChange(new List<TuningProposal>
                {
                    new TuningProposal { ControlId = frequency, ProposedValue = 4800 },
                    new TuningProposal { ControlId = casLatency, ProposedValue = 40 }
                }, SdkClientToken.Default, out _, out _));
        }

        [Fact]
        public void DiscardReturnsEveryProposalToItsActiveValue()
        {
            ITuning tuning = StartEngine();
            Assert.True(Propose(tuning, OneCoreTurboRatio, 57));
            Assert.True(Propose(tuning, CacheRatio, 42));
            Assert.Equal(57m, Control(tuning, OneCoreTurboRatio).Proposed);

            tuning.DiscardChanges(SdkClientToken.Default, out IList<TuningProposalResult> changes);

            Assert.Contains(changes, c => c.ControlId == OneCoreTurboRatio && c.ProposedValue == 55);
            Assert.Contains(changes, c => c.ControlId == CacheRatio && c.ProposedValue == 38);
            Assert.All(tuning.AvailableControls, c => Assert.Equal(c.Active, c.Proposed));
            Assert.Equal(TuningErrorCode.NoChangesFromProposal, tuning.ActivateChanges(false, 0, SdkClientToken.Default).GeneralCode);
            Assert.Equal(38u, Mailbox(OcMailboxAccess.VfFields + 4 * 2));
        }

        [Fact]
        public void MonitorsFollowThePlatformAndTheAppliedChange()
        {
            ITuning tuning = StartEngine();
            IMonitoring monitoring = IoC.Resolve<IMonitoring>();
            monitoring.UpdatePollingPeriod(100);
            monitoring.Start();
            try
            {
                // The hottest core of the stand-in is at 3222 dK, 49 °C.
                Assert.Equal(49m, WaitForMonitor(monitoring, PackageTemperature, v => true));
                Assert.Equal(5.5m, WaitForMonitor(monitoring, MaxPCoreFrequency, v => true));

                IoC.Resolve<IIpfService>().SetValue("Platform.CPU.Thermal.CoreTemperature.3", 3532L);
                Assert.True(Propose(tuning, OneCoreTurboRatio, 57));
                Assert.True(tuning.ActivateChanges(false, 0, SdkClientToken.Default));

                Assert.Equal(80m, WaitForMonitor(monitoring, PackageTemperature, v => v != 49m));
                Assert.Equal(80m, WaitForMonitor(monitoring, MonitorIdHelper.CoreTemperature[3], v => v != 49m));
                Assert.Equal(5.7m, WaitForMonitor(monitoring, MaxPCoreFrequency, v => v != 5.5m));
            }
            finally
            {
                monitoring.Stop();
            }
        }

        [Fact]
        public void AppliedSettingsArePersistedAndRestoredByANewEngine()
        {
            ITuning tuning = StartEngine(new PresentWatchdog());
            IoC.Resolve<IApplicationPersistence>();
            Assert.True(Propose(tuning, OneCoreTurboRatio, 57));
            Assert.True(tuning.ActivateChanges(false, 0, SdkClientToken.Default));

            // The service stopping commits the active values.
            IoC.Resolve<ServiceStateNotification>().NotifyServiceShutDown();
            Assert.Contains("<ControlId>29</ControlId>", File.ReadAllText(Path.Combine(FileSystemCommon.XtuDataDirectory, "PerformanceSettings.bin")));

            // A new engine over a fresh platform loads the file and re-applies the setting.
            tuning = StartEngine(new PresentWatchdog());
            Assert.Contains(IoC.Resolve<IApplicationPersistenceDevice>().PlatformChanges, p => p.ControlId == OneCoreTurboRatio && p.ProposedValue == 57);
            Assert.Equal(55u, Mailbox(OcMailboxAccess.PCoreTurboRatioLimits));
            var persistence = (ApplicationPersistence)IoC.Resolve<IApplicationPersistence>();

            Assert.Equal(57m, Control(tuning, OneCoreTurboRatio).Active);
            Assert.Equal(57u, Mailbox(OcMailboxAccess.PCoreTurboRatioLimits));

            // A stored core ratio limit below every supported one, as after a processor change, is
            // restored as the lowest supported ratio.
            ProposableTuningControl ratio = Control(tuning, ControlIdHelper.ProcessorCoreRatioLimit[0]);
            TuningProposal restored = persistence.ValidateRestoreList(new[] { new TuningProposal { ControlId = ratio.ControlId, ProposedValue = 1 } },
                new[] { new TuningProposal { ControlId = ratio.ControlId, ProposedValue = ratio.AtBoot } }).Single();
            Assert.Equal(ratio.SupportedValues.Min(), restored.ProposedValue);
        }

        [Fact]
        public void ServiceInformationDescribesThePlatform()
        {
            // The two initializers alone, as a host that does not scan for fixtures runs them.
            ServicesUnityInitializer.Initialize();
            ApplicationUnityInitializer.Initialize();

            Dictionary<string, string> information = IoC.Resolve<IServiceInformation>().GetServiceInformation();

            Assert.Equal("Simulated Desktop Processor 8P+8E @ 3.40GHz", information["BrandString"]);
            Assert.Equal("8", information["NumPhysicalCpuPCores"]);
            Assert.Equal("8", information["NumPhysicalCpuECores"]);
            // The logical cores counted are the P-cores' threads, two each.
            Assert.Equal("16", information["NumLogicalCpuCores"]);
            Assert.Equal("ArrowLake", information["ProcessorFamily"]);
        }

        [Fact]
        public void EveryControlAndMonitorTheEngineOffersHasMetadata()
        {
            ITuning tuning = StartEngine();
            var knobs = new KnobMetadataManager();
            knobs.Initialize();
            var monitors = new MonitorMetadataManager();
            monitors.Initialize();

            Assert.Contains(tuning.AvailableControls, c => ControlIdHelper.IsXmpControl(c.ControlId));
            Assert.All(tuning.AvailableControls, c => Assert.True(knobs.TryGetKnob(c.ControlId, out _), "No knob for control " + c.ControlId));
            Assert.All(IoC.Resolve<IMonitoring>().AvailableControls, m => Assert.True(monitors.TryGetMonitor(m.MonitorId, out _), "No monitor " + m.MonitorId));
        }
    }
}
