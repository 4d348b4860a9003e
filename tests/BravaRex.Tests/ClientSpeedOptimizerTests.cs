using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Client;
using BravaRex.Core.Client.NamedPipes;
using BravaRex.Core.Client.StressTesting;
using BravaRex.XtuApplication;
using Intel.Overclocking.SDK.Tuning;
using IntelOverclockingSDK.Common;
using Xunit;
using static IntelOverclockingSDK.Common.Constants;

namespace BravaRex.Tests
{
    /// <summary>
    /// The speed optimizer, SPD information and AI Assist as PerfTune reaches them: a
    /// ClientLibrary in direct mode over the stand-in platform (an ArrowLakeS part that the
    /// built-in ISO table has no record for; one DDR5 module).
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class ClientSpeedOptimizerTests
    {
        private const uint CoreVoltageOffset = 34;
        private const uint EightCoreTurboRatio = 97;
        private const uint PCore0Ratio = 20000;

        /// <summary>
        /// A speed-optimizer record for the stand-in processor, as the update file brings it: core
        /// voltage offset +10 mV, P-core ratio 57 (the engine puts it on the 8-core turbo ratio),
        /// E-core ratios 48, no power or current limits (the stand-in has no such controls).
        /// </summary>
        private const string IsoRecord = "<UpgradePackage><PlatformUpdateInfo><Record EntryVersion=\"1\" BrandString=\"Simulated Desktop Processor 8P+8E @ 3.40GHz\" ProcessorNumber=\"8P+8E\" SkuType=\"DESKTOP\" TargetPL1=\"0\" FusedIccMax=\"0\" PerformanceCoreRatioTarget=\"57\" EfficientCoreRatioTarget=\"48\" VoltageOffset=\"10\"/></PlatformUpdateInfo></UpgradePackage>";

        private static Dictionary<uint, decimal> Active(ITuningLibrary tuning)
        {
            return tuning.GetAvailableControls().ToDictionary(c => c.Id, c => c.ActiveValue);
        }

        /// <summary>
        /// The engine behind the tuning library's in-process server reads the update file as it
        /// does at start-up. (It is reached through the server: ClientLibraries made later in the
        /// process start servers of their own, whose engines the container then gives.)
        /// </summary>
        private static void ReadIsoUpdateFile()
        {
            const BindingFlags Internal = BindingFlags.Instance | BindingFlags.NonPublic;
            object connection = typeof(TuningLibrary).GetProperty("Connection", Internal).GetValue(TuningLibrary.Instance);
            object server = connection.GetType().GetProperty("Server", Internal).GetValue(connection);
            string update = Path.Combine(FileSystemCommon.XtuDataDirectory, "Update.xml");
            File.WriteAllText(update, IsoRecord);
            try
            {
                Assert.True(((ITuning)server.GetType().GetField("tuning", Internal).GetValue(server)).DownloadLatestManifest(0));
            }
            finally
            {
                File.Delete(update);
            }
        }

        [Fact]
        public void TheSpeedOptimizerAppliesItsValuesAndTurningItOffPutsBackTheValuesFromBefore()
        {
            ClientLibrary client = ClientStressAndSystemTests.Client();
            ITuningLibrary tuning = client.Tuning;
            ReadIsoUpdateFile();
            Assert.True(client.ServiceInfo.Processor.IsIntelSpeedOptimizerSupported(IsoType.Current));
            Assert.Equal(SPEED_OPTIMIZER_RESULT.ISO_ACTIVATION_FAILED, (SPEED_OPTIMIZER_RESULT)tuning.GetSpeedOptimizerState());
            Dictionary<uint, decimal> iso = tuning.GetSpeedOptimizerValues(IsoType.Current).ToDictionary(v => v.Id, v => v.Value);
            Assert.Equal((10m, 57m, 48m, 48m), (iso[CoreVoltageOffset], iso[EightCoreTurboRatio], iso[ControlIdHelper.EfficientCoreRatioLimits[0]], iso[ControlIdHelper.EfficientCoreMaxTurboRatio[7]]));
            Dictionary<uint, decimal> before = Active(tuning);
            Assert.NotEqual(57m, before[EightCoreTurboRatio]);

            Assert.Equal(SPEED_OPTIMIZER_RESULT.ISO_SUCCESS, (SPEED_OPTIMIZER_RESULT)tuning.UpdateSpeedOptimizerState(true, IsoType.Standard));
            Assert.True(((SPEED_OPTIMIZER_RESULT)tuning.GetSpeedOptimizerState()).FromAlreadyActivatedResult(out IsoType on));
            Assert.Equal(IsoType.Iso, on);
            Dictionary<uint, decimal> optimized = Active(tuning);
            Assert.All(iso, v => Assert.Equal(v.Value, optimized[v.Key]));
            Assert.Equal(before[EightCoreTurboRatio], tuning.GetPreIsoProfile().TuningProfile.ProposedValues.Single(v => v.ControlId == EightCoreTurboRatio.ToString()).ProposedValue.Value);

            // PerfTune learns that ISO went off from the apply that turning it off raises, while
            // the server still reports ISO on.
            var stateAtApply = new List<SPEED_OPTIMIZER_RESULT>();
            ApplyChangesDelegate onApply = status => stateAtApply.Add((SPEED_OPTIMIZER_RESULT)tuning.GetSpeedOptimizerState());
            tuning.OnApplyChanges += onApply;
            try
            {
                Assert.Equal(SPEED_OPTIMIZER_RESULT.SUCCESS, (SPEED_OPTIMIZER_RESULT)tuning.UpdateSpeedOptimizerState(false));
            }
            finally
            {
                tuning.OnApplyChanges -= onApply;
            }

            Assert.Equal(SPEED_OPTIMIZER_RESULT.ISO_ON, Assert.Single(stateAtApply));
            Assert.False(((SPEED_OPTIMIZER_RESULT)tuning.GetSpeedOptimizerState()).IndicatesISOIsOn());
            Dictionary<uint, decimal> after = Active(tuning);
            Assert.All(iso, v => Assert.Equal(before[v.Key], after[v.Key]));
            Assert.Null(tuning.GetPreIsoProfile());
            Assert.Equal(SPEED_OPTIMIZER_RESULT.ISO_OFF, (SPEED_OPTIMIZER_RESULT)tuning.UpdateSpeedOptimizerState(false));
        }

        [Fact]
        public void TheMemoryModulesXmpProfileNamesComeFromTheServer()
        {
            XtuXmpSlot module = ClientStressAndSystemTests.Client().ServiceInfo.SpdInfo.Single();
            Assert.Equal((0, DRAMType.DDR5), (module.Index, module.DRAMType));
            Assert.Equal(new Dictionary<uint, string> { { 0, "Profile 1" }, { 3, "Profile 4" }, { 4, "Profile 5" } }, module.GetXmpNames());
        }
    
        /// <summary>
        /// Runs a characterization of that length, calling during one second into it, and returns
        /// the stages it reported and whether it reported success. P-core 0 is set below the
        /// highest n-core turbo ratio first, so that the characterization's change of it to that
        /// ratio, and the restore after, show; it is put back at the end.
        /// </summary>
        private static (List<AiAssistStage>, bool) Characterize(TimeSpan duration, Action during)
        {
            ITuningLibrary tuning = ClientStressAndSystemTests.Client().Tuning;
            Dictionary<uint, decimal> before = Active(tuning);
            decimal highest = ControlIdHelper.CoreMaxTurboRatio.Max(id => before[id]);
            Assert.True(tuning.Tune(new[] { new ClientTuningProposal { Id = PCore0Ratio, Value = highest - 5 } }, out _));
            AiOptimizerLibrary assist = AiOptimizerLibrary.Instance;
            assist.CharacterizationDuration = duration;
            var stages = new List<AiAssistStage>();
            bool success = false;
            var done = new ManualResetEventSlim();
            Action<AiAssistStage> onStage = stages.Add;
            Action<bool> onDone = s => { success = s; done.Set(); };
            assist.OnAICharacterizationUpdate += onStage;
            assist.OnAiCharacterizeDone += onDone;
            try
            {
                Assert.Equal(0, assist.StartSystemCharacterization(null));
                Assert.Equal(1, assist.StartSystemCharacterization(null));
                Thread.Sleep(1000);
                Assert.Equal(highest, Active(tuning)[PCore0Ratio]);
                during();
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(highest - 5, Active(tuning)[PCore0Ratio]);
                return (stages, success);
            }
            finally
            {
                assist.OnAICharacterizationUpdate -= onStage;
                assist.OnAiCharacterizeDone -= onDone;
                tuning.Tune(new[] { new ClientTuningProposal { Id = PCore0Ratio, Value = before[PCore0Ratio] } }, out _);
            }
        }

        [Fact]
        public void AnAiCharacterizationStressesTheCoresAtTheHighestTurboRatioAndReportsWhatItMeasured()
        {
            (List<AiAssistStage> stages, bool success) = Characterize(TimeSpan.FromSeconds(3), () => { });
            Assert.Equal(new List<AiAssistStage> { AiAssistStage.ReadyToGo, AiAssistStage.SystemCharacterization, AiAssistStage.AIInference }, stages);
            Assert.True(success);

            // The stand-in's package temperature and core voltage, sampled while it runs; it
            // has no AI optimizer record, so no ratio is recommended.
            CharacterizationData data = AiOptimizerLibrary.Instance.AiOptimizerData;
            Assert.True(data.NumUsableSamples > 0);
            Assert.Equal((49m, 1.12m, 0m), (data.AverageCpuTemp, Math.Round(data.AverageCpuVoltage, 2), data.RecommendedNac));
            Assert.Empty(AiOptimizerLibrary.Instance.GetOptimizerValues());
        }

        [Fact]
        public void ACancelledAiCharacterizationStopsItsStressRunAndRestoresTheRatios()
        {
            (List<AiAssistStage> stages, bool success) = Characterize(TimeSpan.FromSeconds(30), () => Assert.Equal(0, AiOptimizerLibrary.Instance.CancelSystemCharacterization()));
            Assert.Equal(new List<AiAssistStage> { AiAssistStage.ReadyToGo, AiAssistStage.Cancel }, stages);
            Assert.False(success);
            Assert.Equal(StressTestState.None, IoC.Resolve<IClientLibrary>().StressTesting.CurrentStatus.TestState);
            Assert.Equal(1, AiOptimizerLibrary.Instance.CancelSystemCharacterization());
        }
    }
}
