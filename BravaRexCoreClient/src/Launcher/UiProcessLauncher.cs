/*
 * Launches a program by asking a separate launcher service over a named pipe, then turns the
 * returned process id into a local Process object. Both a refusal by the service and any thrown
 * exception give null, and each is logged.
 */
using System;
using System.ServiceModel;
using System.Diagnostics;
using BravaRex.Common;


namespace BravaRex.Core.Client.Launcher
{
    public class UiProcessLauncher : IProcessLauncher
    {
        public const string UiLauncherBindingUri = "net.pipe://localhost/XtuUiLauncher/Launcher";

        public UiProcessLauncher()
        {
        }

        public Process LaunchProcessAsUser(string path, string args)
        {
            // The two-argument overload passes suppressWindow as true.
            return LaunchProcessAsUser(path, args, true);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "all avenues are being covered, SCA just doesn't consider abort a valid dipose route, which it is according to documentation")]
        public Process LaunchProcessAsUser(string path, string args, bool suppressWindow)
        {
            try
            {
                Log.LogInformation("Process Launcher Request - Path: {0}, Args: {1}, Supress Window: {2}", path, args, suppressWindow);

                NetNamedPipeBinding binding = new NetNamedPipeBinding();
                binding.TransferMode = TransferMode.Streamed;
                // Closing or disposing the factory also closes the channels it created, so the
                // proxy does not outlive this call even on the early returns below.
                using (ChannelFactory<IXtuUiLauncher> channelFactory = new ChannelFactory<IXtuUiLauncher>(binding, UiLauncherBindingUri))
                {
                    IXtuUiLauncher launcherProxy = channelFactory.CreateChannel();
                    bool success = false;

                    int PID = -1;
                    // PID keeps -1 unless the service assigns it, and it is only read when success
                    // is true.
                    success = launcherProxy.TryStartProcess(path, args, suppressWindow, out PID);
                    launcherProxy = null;
                    channelFactory.Close();

                    if (success)
                    {
                        Log.LogInformation("Process reported as started - PID: {0}", PID);
                        // GetProcessById throws if the process has already exited by now. The
                        // catch below turns that into a null result.
                        return Process.GetProcessById(PID);
                    }
                    else
                    {
                        Log.LogInformation("Xtu launcher reports being unable to launch the specified process - see the launcher logs for details");
                        return null;
                    }
                }
            }
            catch(System.Exception e)
            {
                // Connection failures, such as nothing listening on the pipe, also land here, so
                // callers get null rather than an exception.
                Log.LogError("{0}Exception caught attempting to launch process using the XTU UI process launcher", e);
            }
            return null;
        }
    }
}
