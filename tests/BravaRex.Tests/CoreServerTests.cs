using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Xml;
using BravaRex.Common;
using BravaRex.Core.Server;
using Xunit;

namespace BravaRex.Tests
{
    /// <summary>
    /// CoreServer started as XtuServerConsole starts it, over the stand-in platform, answering at
    /// its three pipes through channels built as the client library's connections build them.
    /// Under Mono a process can serve these pipes from one started server only (Mono's listener
    /// keeps its pipe after its host closes), so one test starts it.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class CoreServerTests
    {
        private const uint OneCoreTurboRatio = 29;
        private const uint PackageTemperature = 2701131777;

        /// <summary>
        /// Mono's listener serves one pipe connection at a time and makes its pipe anew after each;
        /// a request arriving meanwhile is reset. Spacing the calls lets each one find the pipe.
        /// </summary>
        private static T Call<T>(Func<T> call)
        {
            Thread.Sleep(50);
            return call();
        }

        private static ChannelFactory<T> Factory<T>(string name, NetNamedPipeBinding binding)
        {
            binding.TransferMode = TransferMode.Streamed;
            return new ChannelFactory<T>(binding, "net.pipe://localhost/ExtremeTuningUtility/" + name);
        }

        /// <summary>
        /// The tuning connection's limits: the reader quotas, the 20 MB message size, and no limit
        /// on the objects in a graph.
        /// </summary>
        private static IXtuTuning TuningChannel()
        {
            ChannelFactory<IXtuTuning> factory = Factory<IXtuTuning>("Tuning", new NetNamedPipeBinding
            {
                MaxReceivedMessageSize = 20971520,
                ReaderQuotas = new XmlDictionaryReaderQuotas { MaxArrayLength = 250000, MaxBytesPerRead = 4096, MaxDepth = 32, MaxNameTableCharCount = 16384, MaxStringContentLength = 8192 }
            });
            foreach (OperationDescription operation in factory.Endpoint.Contract.Operations)
            {
                var serializer = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (serializer == null)
                {
                    serializer = new DataContractSerializerOperationBehavior(operation);
                    operation.Behaviors.Add(serializer);
                }

                serializer.MaxItemsInObjectGraph = int.MaxValue;
            }

            factory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            return factory.CreateChannel();
        }

        [Fact]
        public void TheStartedServerAnswersAtItsThreePipes()
        {
            var server = new CoreServer();
            server.Initialize(new List<ConfigurationParameter> { new ConfigurationParameter { ParameterName = "runningAsService", ParameterValue = true } });
            server.Start();
            try
            {
                var info = Factory<IXtuServiceInfo>("ServiceInfo", new NetNamedPipeBinding()).CreateChannel();
                Assert.Equal("Simulated Desktop Processor 8P+8E @ 3.40GHz", Call(() => info.LookupItem("BrandString")));

                var monitoring = Factory<IXtuMonitoring>("Monitoring", new NetNamedPipeBinding()).CreateChannel();
                Assert.True(Call(() => monitoring.Connect(Process.GetCurrentProcess().Id)));
                Assert.Contains(Call(() => monitoring.GetMonitorIds()), m => m.Id == PackageTemperature && m.Maximum > 49);
                for (int i = 0; i < 40 && !Call(() => monitoring.MonitorIsReady(PackageTemperature)); i++)
                {
                }

                Assert.Equal(49m, Call(() => monitoring.GetValue(PackageTemperature)));

                IXtuTuning tuning = TuningChannel();
                Assert.True(Call(() => tuning.GetControlIds()).Count > 100);
                List<XtuTuningProposalResult> delta = null;
                Assert.False(Call(() => tuning.ProposeChange(new List<XtuTuningProposal> { new XtuTuningProposal { Id = OneCoreTurboRatio, Value = 99 } }, out delta, out _, false)));
                Assert.True(Call(() => tuning.ProposeChange(new List<XtuTuningProposal> { new XtuTuningProposal { Id = OneCoreTurboRatio, Value = 57 } }, out delta, out _, false)));
                Assert.Contains(delta, d => d.Id == OneCoreTurboRatio && d.Value == 57);
                Assert.True(Call(() => tuning.ApplyChanges(false)));
                XtuTuningControl control = Call(() => tuning.GetControl(OneCoreTurboRatio));
                Assert.Equal(57m, control.ActiveValue);
                Assert.Equal(55m, control.DefaultValue);
            }
            finally
            {
                server.Stop();
                server.Dispose();
            }
        }
    }
}
