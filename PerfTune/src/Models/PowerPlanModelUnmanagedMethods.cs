/*
 * Exposes four Windows power-management functions from PowrProf.dll through public static wrappers
 * that forward every argument and return the Win32 status code unchanged, where zero means
 * success. The extern declarations are private, so callers must go through the methods ending in
 * UM.
 */
using System;
using System.Runtime.InteropServices;

namespace PerfTune.Models
{
    public class PowerPlanModelUnmanagedMethods
    {
        /// <summary>
        /// Callers pass an increasing index from zero, receiving one GUID in buffer per call, and
        /// stop when a non-zero status such as the no-more-items code comes back.
        /// </summary>
        [DllImport("PowrProf.dll", CallingConvention = CallingConvention.Winapi)]
        static extern UInt32 PowerEnumerate(
            IntPtr rootPowerKey,
            IntPtr schemeGuid,
            IntPtr subGroupOfPowerSettingGuid,
            UInt32 acessFlags,
            uint index,
            ref Guid buffer,
            ref UInt32 bufferSize);

        /// <summary>
        /// Passing IntPtr.Zero as buffer reports the required byte size in bufferSize, so callers
        /// can allocate unmanaged memory of that size and call again; the name is written as UTF-16
        /// text.
        /// </summary>
        [DllImport("PowrProf.dll", CallingConvention = CallingConvention.Winapi)]
        static extern UInt32 PowerReadFriendlyName(
            IntPtr rootPowerKey,
            ref Guid schemeGuid,
            IntPtr subGroupOfPowerSettingGuid,
            IntPtr powerSettingGuid,
            IntPtr buffer,
            ref UInt32 bufferSize);

        /// <summary>
        /// On success activePolicyGuid points to a GUID allocated by Windows, which the caller
        /// reads with Marshal.PtrToStructure and must release with LocalFree.
        /// </summary>
        [DllImport("PowrProf.dll", CallingConvention = CallingConvention.Winapi)]
        static extern UInt32 PowerGetActiveScheme(
            IntPtr userRootPowerKey,
            ref IntPtr activePolicyGuid);

        /// <summary>
        /// Switches the active power plan to the scheme whose GUID is passed.
        /// </summary>
        [DllImport("PowrProf.dll", CallingConvention = CallingConvention.Winapi)]
        static extern UInt32 PowerSetActiveScheme(
            IntPtr userRootPowerKey,
            ref Guid schemeGuid);

        public static UInt32 PowerEnumerateUM(IntPtr rootPowerKey, IntPtr schemeGuid, IntPtr subGroupOfPowerSettingGuid, UInt32 acessFlags, uint index, ref Guid buffer, ref UInt32 bufferSize)
        {
            return PowerEnumerate(rootPowerKey, schemeGuid, subGroupOfPowerSettingGuid, acessFlags, index, ref buffer, ref bufferSize);
        }

        public static UInt32 PowerReadFriendlyNameUM(IntPtr rootPowerKey, ref Guid schemeGuid, IntPtr subGroupOfPowerSettingGuid, IntPtr powerSettingGuid, IntPtr buffer, ref UInt32 bufferSize)
        {
            return PowerReadFriendlyName(rootPowerKey, ref schemeGuid, subGroupOfPowerSettingGuid, powerSettingGuid, buffer, ref bufferSize);
        }

        public static UInt32 PowerGetActiveSchemeUM(IntPtr userRootPowerKey, ref IntPtr activePolicyGuid)
        {
            return PowerGetActiveScheme(userRootPowerKey, ref activePolicyGuid);
        }

        public static UInt32 PowerSetActiveSchemeUM(IntPtr userRootPowerKey, ref Guid schemeGuid)
        {
            return PowerSetActiveScheme(userRootPowerKey, ref schemeGuid);
        }
    }
}
