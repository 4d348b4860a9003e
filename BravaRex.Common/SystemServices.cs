using System.ComponentModel;
using System.Runtime.InteropServices;
using BravaRex.Common.Privileges;
using Microsoft.Win32;

namespace BravaRex.Common
{
    public interface ISystemMethods
    {
        void Reboot();
    }

    /// <summary>
    /// Operating-system actions the service takes on the user's behalf.
    /// </summary>
    public class SystemMethods : ISystemMethods
    {
        private const uint ExitWindowsReboot = 0x2;
        private const uint ReasonPlanned = 0x80000000;

        public void Reboot()
        {
            using (Privilege.ElevatePrivileges(new[] { "SeShutdownPrivilege" }))
            {
                if (!ExitWindowsEx(ExitWindowsReboot, ReasonPlanned))
                {
                    throw new Win32Exception();
                }
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);
    }

    public interface IRegistryAbstraction
    {
        string IpfNullOverride { get; }

        /// <summary>
        /// Where benchmark results are compared online; empty when none is set.
        /// </summary>
        string BenchmarkCompareAddress { get; }

        uint UIInterfaceLevelOverride { get; }

        bool EnableMidnightCanyon { get; }
    }

    /// <summary>
    /// Settings an administrator can leave in the service's registry key; a missing value reads
    /// as empty.
    /// </summary>
    public class RegistryAbstraction : IRegistryAbstraction
    {
        private const string ServiceKey = @"SOFTWARE\Intel\XTUService";

        public string IpfNullOverride => Read("IpfNullOverride") as string ?? string.Empty;

        public string BenchmarkCompareAddress => Read("BenchmarkCompareAddress") as string ?? string.Empty;

        /// <summary>
        /// The GUI's interface level set by an administrator; 0, the default, sets none.
        /// </summary>
        public uint UIInterfaceLevelOverride
        {
            get { return (uint)(Read("UIInterfaceLevelOverride") as int? ?? 0); }
        }

        /// <summary>
        /// Whether application and hotkey profile pairing is turned on; off by default.
        /// </summary>
        public bool EnableMidnightCanyon
        {
            get { return (Read("EnableMidnightCanyon") as int? ?? 0) != 0; }
        }

        private static object Read(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKey))
            {
                return key?.GetValue(name);
            }
        }
    }

    /// <summary>
    /// Native calls that the hosts resolve through the container; no member is called yet.
    /// </summary>
    public interface INativeMethodsWrapper
    {
    }

    public class NativeMethodsWrapper : INativeMethodsWrapper
    {
    }
}
