/*
 * Starts a process at a service client's request through a process launch library and reports the
 * new process ID. WCF keeps one service instance for all calls, so every call shares the launcher
 * created in the constructor.
 */
using BravaRex.Common;
using BravaRex.Common.Interfaces;
using BravaRex.Core.Client.Launcher;
using System;
using System.ServiceModel;
using static BravaRex.Common.Log;

namespace XtuUiLauncher
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class UiLauncherService : IXtuUiLauncher
    {
        private IProcessLaunchLibrary processLauncher;

        public UiLauncherService()
        {
            processLauncher = new ProcessLaunchLibrary();
        }

        public bool TryStartProcess(string path, string args, bool suppressWindow, out int pid)
        {
            LogInformation("TryStartProcess Called - Path: {0}, Args: {1}, Suppress Window: {2}", path, args, suppressWindow);

            try
            {
                uint suppressWindowParam = suppressWindow ? 0x1u : 0x0u;
                var process = processLauncher.LaunchProcess(path, args, suppressWindowParam);

                // A null result and a thrown exception end the same way, with false and pid -1, so
                // callers can't tell them apart.
                if (process == null)
                {
                    LogWarning("Unable to start specified process");
                    pid = -1;
                    return false;
                }

                // pid is meaningful only when the method returns true.
                pid = process.Id;
                LogInformation("Process started - PID: {0}", pid);
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex + "Exception caught attempting to start process");
                pid = -1;
                return false;
            }
        }
    }
}
