using System;
using System.ServiceModel;
using System.Threading.Tasks;
using BravaRex.Common;
using Xunit;

namespace BravaRex.Tests
{
    /// <summary>
    /// BctServiceCore serves the ACPI and watchdog driver wrappers over named pipes. No driver opens
    /// here, so each wrapper answers IsValid false. Once the hosts are closed a call gets no answer:
    /// on Windows it fails at once; under Mono, whose listener keeps its pipe after Close, it
    /// never returns.
    /// </summary>
    public class BctServiceCoreTests
    {
        private static Task<bool> CallIsValid(string name)
        {
            return Task.Run(() =>
            {
                var binding = new NetNamedPipeBinding { TransferMode = TransferMode.Streamed };
                using (var factory = new ChannelFactory<IDriverWrapper>(binding, "net.pipe://localhost/BiosEnablementTool/" + name))
                {
                    return factory.CreateChannel().IsValid;
                }
            });
        }

        [Fact]
        public async Task RegisterHostsServesBothWrappersUntilDisposed()
        {
            var core = new BctServiceCore.BctServiceCore();
            core.RegisterHosts();

            Assert.False(await CallIsValid("AcpiDriverWrapper"));
            Assert.False(await CallIsValid("WatchdogDriverWrapper"));

            core.Dispose();

            Task<bool>[] calls = { CallIsValid("AcpiDriverWrapper"), CallIsValid("WatchdogDriverWrapper") };
            await Task.Delay(TimeSpan.FromSeconds(3));
            Assert.All(calls, call => Assert.NotEqual(TaskStatus.RanToCompletion, call.Status));
        }
    }
}
