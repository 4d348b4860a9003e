namespace BravaRex.Core.Client.NamedPipes
{
    /// <summary>
    /// What a system characterization measured: the averages of the package temperature (°C) and
    /// core voltage (V) over its usable samples, and the highest n-active-core turbo ratio the
    /// optimizer values propose (0 when they propose none).
    /// </summary>
    public class CharacterizationData
    {
        public decimal AverageCpuTemp { get; set; }

        public decimal AverageCpuVoltage { get; set; }

        public decimal RecommendedNac { get; set; }

        public int NumUsableSamples { get; set; }
    }
}

namespace Intel.Overclocking.SDK.Tuning
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using BravaRex.Common;
    using BravaRex.Core.Client;
    using BravaRex.Core.Client.NamedPipes;
    using BravaRex.Core.Client.StressTesting;
    using Intel.Overclocking.SDK.StressTesting;

    /// <summary>
    /// Where an AI Assist characterization stands. Invalid: it could not start; ReadyToGo: it has
    /// started; SystemCharacterization: the stress run is done; AIInference: its data and the
    /// optimizer values are ready.
    /// </summary>
    public enum AiAssistStage
    {
        Invalid,
        Failure,
        Cancel,
        ReadyToGo,
        SystemCharacterization,
        AIInference
    }

    /// <summary>
    /// AI Assist: characterizes the system under load and offers the AI optimizer's values.
    /// </summary>
    public interface IAiOptimizerLibrary
    {
        event Action<AiAssistStage> OnAICharacterizationUpdate;

        event Action<bool> OnAiCharacterizeDone;

        /// <summary>
        /// What the last completed characterization measured; null before one completes.
        /// </summary>
        CharacterizationData AiOptimizerData { get; }

        bool IsIntelAIOptimizerSupported();

        /// <summary>
        /// 0 when the characterization has started; it goes on in the background and reports
        /// through the events.
        /// </summary>
        int StartSystemCharacterization(DirectoryInfo notUsed);

        /// <summary>
        /// 0 when a running characterization was asked to stop; it reports Cancel when it has.
        /// </summary>
        int CancelSystemCharacterization();

        List<XtuTuningProposal> GetOptimizerValues();

        /// <summary>
        /// Proposes and applies the values that were active when the characterization started.
        /// </summary>
        void RestorePreAiAssistProfile();
    }

    /// <summary>
    /// The process's one AI Assist library, working through the registered IClientLibrary. A
    /// characterization sets every P-core's ratio to the highest active n-core turbo ratio
    /// (SetRatiosBeforeCharacterization), runs the processor stress test for
    /// CharacterizationDuration while sampling the package temperature and core voltage monitors
    /// each half second, then restores the ratios; its inference step takes the server's AI
    /// optimizer base values.
    /// </summary>
    public class AiOptimizerLibrary : IAiOptimizerLibrary
    {
        private const uint PackageTemperature = 2701131777;
        private const uint CoreVoltage = 1003;

        private readonly object sync = new object();
        private Thread worker;
        private volatile bool cancelRequested;
        private List<ClientTuningProposal> preAiAssistValues = new List<ClientTuningProposal>();

        public static AiOptimizerLibrary Instance { get; } = new AiOptimizerLibrary();

        public event Action<AiAssistStage> OnAICharacterizationUpdate;

        public event Action<bool> OnAiCharacterizeDone;

        public CharacterizationData AiOptimizerData { get; private set; }

        public TimeSpan CharacterizationDuration { get; set; } = TimeSpan.FromSeconds(30);

        private static IClientLibrary Client
        {
            get { return IoC.Resolve<IClientLibrary>(); }
        }

        public bool IsIntelAIOptimizerSupported()
        {
            return Client.ServiceInfo.Processor.IsIntelSpeedOptimizerSupported(IsoType.AiOptimizer);
        }

        public int StartSystemCharacterization(DirectoryInfo notUsed)
        {
            lock (sync)
            {
                if (worker != null && worker.IsAlive)
                {
                    return 1;
                }

                cancelRequested = false;
                worker = new Thread(Run) { IsBackground = true, Name = "AI Assist characterization" };
                worker.Start();
                return 0;
            }
        }

        /// <summary>
        /// Does not wait for the characterization to stop: its Cancel report may need the caller's
        /// thread.
        /// </summary>
        public int CancelSystemCharacterization()
        {
            lock (sync)
            {
                if (worker == null || !worker.IsAlive)
                {
                    return 1;
                }

                cancelRequested = true;
                return 0;
            }
        }

        public List<XtuTuningProposal> GetOptimizerValues()
        {
            return Client.Tuning.GetSpeedOptimizerValues(IsoType.AiOptimizer);
        }

        public void RestorePreAiAssistProfile()
        {
            if (preAiAssistValues.Count > 0)
            {
                Client.Tuning.Tune(preAiAssistValues, out bool reboot);
            }
        }

        private void Characterize()
        {
            ITuningLibrary tuning = Client.Tuning;
            IClientStressTesting stress = Client.StressTesting;
            List<ClientTuningControl> controls = tuning.GetAvailableControls();
            preAiAssistValues = controls.Where(c => !c.ReadOnly).Select(c => new ClientTuningProposal { Id = c.Id, Value = c.ActiveValue }).ToList();
            Report(AiAssistStage.ReadyToGo);
            decimal ratio = controls.Where(c => ControlIdHelper.CoreMaxTurboRatio.Contains(c.Id)).Select(c => c.ActiveValue).DefaultIfEmpty().Max();
            if (!tuning.SetRatiosBeforeCharacterization(ratio, true) || !stress.StartTest(StressTestType.TurboBoostMax, CharacterizationDuration))
            {
                tuning.RestoreRatiosAfterCharacterization();
                Finish(AiAssistStage.Invalid);
                return;
            }

            var samples = new List<IDictionary<uint, decimal>>();
            bool completed;
            try
            {
                while (!cancelRequested && stress.CurrentStatus.TestState == StressTestState.Running)
                {
                    IDictionary<uint, decimal> values = Client.Monitoring.GetValues();
                    if (values.ContainsKey(PackageTemperature) && values.ContainsKey(CoreVoltage))
                    {
                        samples.Add(values);
                    }

                    Thread.Sleep(500);
                }
            }
            finally
            {
                // A cancel, or an error while sampling, ends the stress run before the ratios
                // come back.
                if (stress.CurrentStatus.TestState == StressTestState.Running)
                {
                    stress.CancelTest();
                }

                completed = stress.CurrentStatus.TestState == StressTestState.Completed && samples.Count > 0;
                tuning.RestoreRatiosAfterCharacterization();
            }

            if (cancelRequested || !completed)
            {
                Finish(cancelRequested ? AiAssistStage.Cancel : AiAssistStage.Failure);
                return;
            }

            Report(AiAssistStage.SystemCharacterization);
            AiOptimizerData = new CharacterizationData
            {
                AverageCpuTemp = samples.Average(s => s[PackageTemperature]),
                AverageCpuVoltage = samples.Average(s => s[CoreVoltage]),
                RecommendedNac = GetOptimizerValues().Where(v => ControlIdHelper.CoreMaxTurboRatio.Contains(v.Id)).Select(v => v.Value).DefaultIfEmpty().Max(),
                NumUsableSamples = samples.Count
            };
            Finish(AiAssistStage.AIInference);
        }

        /// <summary>
        /// An error ends the characterization as a failure (its caller then restores the values
        /// from before), not the process.
        /// </summary>
        private void Run()
        {
            try
            {
                Characterize();
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "AI Assist characterization failed");
                Finish(AiAssistStage.Failure);
            }
        }

        private void Report(AiAssistStage stage)
        {
            OnAICharacterizationUpdate?.Invoke(stage);
        }

        private void Finish(AiAssistStage stage)
        {
            Report(stage);
            OnAiCharacterizeDone?.Invoke(stage == AiAssistStage.AIInference);
        }
    }
}
