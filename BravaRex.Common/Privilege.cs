/*
 * Turns named token privileges on around a piece of work and off again afterwards.
 * ElevatePrivileges enables each name on the process token at once and returns an object whose
 * Dispose clears the same names, so callers wrap the work in a using block. Elevate takes that
 * path only on Windows NT; elsewhere it returns an object with no names, whose Adjust returns
 * without calling Windows. A failed lookup or adjustment throws Win32Exception, and names already
 * handled keep their new state.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BravaRex.Common.Privileges
{
    /// <summary>
    /// Enables named privileges for as long as the returned object is not disposed.
    /// </summary>
    public interface IPrivilege
    {
        IDisposable Elevate(string[] privileges);
    }

    /// <summary>
    /// Enables named privileges (such as SeSystemEnvironmentPrivilege) on the process token for
    /// as long as the returned object is not disposed. Token privileges exist only on Windows;
    /// elsewhere the instance method Elevate enables nothing.
    /// </summary>
    public sealed class Privilege : IDisposable, IPrivilege
    {
        private const uint TokenAdjustPrivileges = 0x20;
        private const uint TokenQuery = 0x8;
        /// <summary>
        /// The attribute that enables a privilege. Dispose passes 0 instead, which leaves the same
        /// privileges disabled.
        /// </summary>
        private const uint SePrivilegeEnabled = 0x2;
        private readonly string[] names;

        public Privilege() : this(new string[0])
        {
        }

        private Privilege(string[] names)
        {
            this.names = names;
        }

        public IDisposable Elevate(string[] privileges)
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? ElevatePrivileges(privileges) : new Privilege();
        }

        public static Privilege ElevatePrivileges(string[] privileges)
        {
            Privilege privilege = new Privilege(privileges);
            // Enabling happens in the factory itself, so the caller holds an already elevated
            // object and disposing it is the only way to undo the change.
            privilege.Adjust(SePrivilegeEnabled);
            return privilege;
        }

        public void Dispose()
        {
            Adjust(0);
        }

        private void Adjust(uint attributes)
        {
            // An empty name list means there is nothing to change. This is why objects made by the
            // parameterless constructor do nothing on either Elevate or Dispose.
            if (names.Length == 0)
            {
                return;
            }

            IntPtr token;
            // A fresh token handle is opened on every call with adjust and query rights. The
            // finally block closes it even when one of the names fails.
            if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token))
            {
                // The parameterless Win32Exception picks up the last Win32 error, which the
                // SetLastError setting on the imports preserves.
                throw new Win32Exception();
            }

            try
            {
                foreach (string name in names)
                {
                    // Each name is adjusted in its own call with a one-entry structure. The first
                    // name that fails throws, and the names after it are left untouched.
                    TokenPrivileges privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = attributes };
                    if (!LookupPrivilegeValue(null, name, out privileges.Luid)
                        || !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                    {
                        throw new Win32Exception();
                    }
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Pack = 4 places Luid straight after the 4-byte count, matching the native layout of a
        /// single privilege entry with its attributes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState,
            uint bufferLength, IntPtr previousState, IntPtr returnLength);
    }
}
