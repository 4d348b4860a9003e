/*
 * Declares a process-launch abstraction and the WCF contract it can use. The contract's operation
 * reports success and gives back the started process id.
 */
using System;
using System.ServiceModel;
using System.Diagnostics;

namespace BravaRex.Core.Client.Launcher
{
    public interface IProcessLauncher
    {
        Process LaunchProcessAsUser(string path, string args);
        Process LaunchProcessAsUser(string path, string args, bool suppressWindow);
    }

    [ServiceContract]
    public interface IXtuUiLauncher
    {
        [OperationContract]
        bool TryStartProcess(String path, String args, bool suppressWindow, out int pid);
    }
}
