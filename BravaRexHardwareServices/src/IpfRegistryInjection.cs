using System;
using System.IO;
using System.Security;
using System.Threading;
using BravaRex.Common;
using Microsoft.Win32;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Grants this application its role in the platform framework by writing the role value under
    /// the framework's registry key, the Windows way. IpfService connects only once Status is
    /// Success.
    /// </summary>
    public class IpfRegistryInjection : IIpfRegistryInjection
    {
        private const string RolesKey = @"SOFTWARE\Intel\IPF\Roles";
        private const string RoleName = "XTU";

        public IpfRegistryInjectionStatus Status { get; private set; } = IpfRegistryInjectionStatus.NotAttempted;

        public void ActivateXTURoleInIPF(int retries, int retryInterval)
        {
            for (int attempt = 1; attempt <= retries; attempt++)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RolesKey))
                    {
                        key.SetValue(RoleName, 1, RegistryValueKind.DWord);
                    }

                    Status = IpfRegistryInjectionStatus.Success;
                    return;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
                {
                    Log.LogWarning("Attempt {0} to activate XTU in IPF failed: {1}", attempt, ex.Message);
                    Thread.Sleep(retryInterval);
                }
            }

            Status = IpfRegistryInjectionStatus.Failed;
        }
    }
}
