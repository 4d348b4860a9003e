/*
 * Hosts the UI launcher service on a named pipe with streamed transfer, then keeps the process
 * alive.
 */
using System.ServiceModel;
using System.Threading;
using BravaRex.Core.Client.Launcher;

namespace XtuUiLauncher
{
    static class Program
    {
        /// <summary>
        /// Serves UiLauncherService until the process ends.
        /// </summary>
        static void Main()
        {
            var host = new ServiceHost(typeof(UiLauncherService));
            host.AddServiceEndpoint(typeof(IXtuUiLauncher), new NetNamedPipeBinding { TransferMode = TransferMode.Streamed }, UiProcessLauncher.UiLauncherBindingUri);
            host.Open();
            // Blocks the main thread for good while the opened host serves its endpoint.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
