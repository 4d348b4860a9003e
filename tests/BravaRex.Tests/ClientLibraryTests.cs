using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Client;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.Tuning;
using Xunit;

namespace BravaRex.Tests
{
    /// <summary>
    /// ClientLibrary created and registered as PerfTuneService (Xtu3ServiceLayer) does, in direct mode: its SDK
    /// libraries reach the server that DirectServerConnection loads from XtuCoreServer.dll beside
    /// the client library, over the stand-in platform. The SDK libraries are process-wide
    /// singletons, so this process's clients stay on the direct connection once made.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class ClientLibraryTests
    {
        private const uint OneCoreTurboRatio = 29;
        private const uint PackageTemperature = 2701131777;

        private static TuningResult Propose(ITuningLibrary tuning, decimal value, out List<ClientTuningProposalResult> delta)
        {
            return tuning.ProposeChange(new List<ClientTuningProposal> { new ClientTuningProposal { Id = OneCoreTurboRatio, Value = value } }, out delta, out _, false, false);
        }

        [Fact]
        public void InDirectModeTheLibrariesTuneMonitorAndDescribeTheInProcessServer()
        {
            ClientLibrary client = new ClientLibrary();
            IoC.RegisterInstance(typeof(IClientLibrary), client);
            client.Initialize(true, string.Empty);
            Assert.Equal("Simulated Desktop Processor 8P+8E @ 3.40GHz", client.ServiceInfo.Processor.GetBrandString());

            ITuningLibrary tuning = client.Tuning;
            ClientTuningControl ratio = tuning.GetAvailableControls().Single(c => c.Id == OneCoreTurboRatio);
            Assert.Equal("Turbo Ratio Limit (1 Active Core)", ratio.Name);
            // The in-process server is shared with the other tests, which may have tuned it.
            decimal target = ratio.ActiveValue == 57m ? 56m : 57m;

            TuningResult refused = Propose(tuning, 99, out List<ClientTuningProposalResult> delta);
            Assert.Equal(TuningErrorCode.ValueOutOfRange, refused.GeneralCode);
            Assert.Empty(delta);
            Assert.True(Propose(tuning, target, out delta));
            Assert.Contains(delta, d => d.Id == OneCoreTurboRatio && d.Value == target);
            Assert.True(tuning.ApplyChanges(false));
            Assert.Equal(target, tuning.GetAvailableControls().Single(c => c.Id == OneCoreTurboRatio).ActiveValue);

            IMonitoringLibrary monitoring = client.Monitoring;
            ClientMonitor temperature = monitoring.GetAvailableMonitors().Single(m => m.Id == PackageTemperature);
            Assert.Equal(("Package Temperature", "°C"), (temperature.Name, temperature.Units));
            for (int i = 0; i < 40 && !monitoring.MonitorIsReady(PackageTemperature); i++)
            {
                Thread.Sleep(50);
            }

            Assert.Equal(49m, monitoring.GetValue(PackageTemperature));
        }
    }
}
