using System;
using System.Runtime.InteropServices;
namespace Intel
{
    /// <summary>
    /// Loads the native SDK dll found through the normal system DLL search, instead of the copy
    /// bundled in the x86/x64 folders, and binds its exports by name.
    /// </summary>
    internal sealed class NativeMethodsDynamicLoader
    {
        internal const string IntelAnalyticsNativeDll = "intel-ias2.dll";

        private static readonly NativeMethodsDynamicLoader instance = new NativeMethodsDynamicLoader();

        private readonly IntPtr module = IntPtr.Zero;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Where kernel32 itself is missing (not on Windows) the load fails quietly and IsGood stays
        /// false, so the bundled bindings are used.
        /// </summary>
        private NativeMethodsDynamicLoader()
        {
            try
            {
                module = LoadLibrary(IntelAnalyticsNativeDll);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // Not logged: Log may not load where kernel32 is missing either.
            }
        }

        internal static NativeMethodsDynamicLoader Instance
        {
            get { return instance; }
        }

        internal bool IsGood
        {
            get { return module != IntPtr.Zero; }
        }

        /// <summary>
        /// Returns null when the loaded dll has no export of that name.
        /// </summary>
        internal T LoadFunction<T>(string name) where T : class
        {
            IntPtr function = GetProcAddress(module, name);
            if (function == IntPtr.Zero)
                return null;
            return Marshal.GetDelegateForFunctionPointer<T>(function);
        }
    }
}
