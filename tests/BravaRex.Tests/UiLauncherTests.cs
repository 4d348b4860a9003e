using System.Diagnostics;
using System.ServiceModel;
using BravaRex.Core.Client.Launcher;
using Xunit;
using XtuUiLauncher;

namespace BravaRex.Tests
{
    /// <summary>
    /// UiLauncherService hosted as XtuUiLauncher's Program hosts it, asked through the client
    /// library's UiProcessLauncher over its pipe.
    /// </summary>
    public class UiLauncherTests
    {
        [Fact]
        public void TheLauncherStartsAProcessAndRefusesAMissingProgram()
        {
            var host = new ServiceHost(typeof(UiLauncherService));
            host.AddServiceEndpoint(typeof(IXtuUiLauncher), new NetNamedPipeBinding { TransferMode = TransferMode.Streamed }, UiProcessLauncher.UiLauncherBindingUri);
            host.Open();
            var launcher = new UiProcessLauncher();

            using (Process started = launcher.LaunchProcessAsUser("/bin/sleep", "5"))
            {
                Assert.False(started.HasExited);
                Assert.Contains("sleep", started.ProcessName);
                started.Kill();
            }

            // Mono's listener makes its pipe anew after each request; a request meanwhile is reset.
            System.Threading.Thread.Sleep(50);
            Assert.Null(launcher.LaunchProcessAsUser("/no/such/program", string.Empty));
            host.Close();
        }
    }
}
