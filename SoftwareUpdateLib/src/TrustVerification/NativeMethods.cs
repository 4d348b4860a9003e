/*
 * Wraps two Win32 calls behind managed methods. CallWinVerifyTrust copies a WinVerifyTrustData
 * structure into unmanaged memory, calls WinVerifyTrust and frees the memory afterwards.
 * CallCreateProcess builds a quoted command line, starts an executable with CreateProcess and
 * returns its process id. The nested ProcessInformation and StartupInfo classes give CreateProcess
 * sequential layouts to read and fill. The only shared state is the static lock object, which
 * serializes every WinVerifyTrust call made through any instance.
 */
namespace SoftwareUpdateLib.TrustVerification
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text;

    /// <summary>
    /// Class for invoking native methods needed for trust verification.
    /// </summary>
    internal class NativeMethods : INativeMethods
    {
        /// <summary>
        /// A constant that indicates that a value is the invalid handle value.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// The CREATE_BREAKAWAY_FROM_JOB constant generated from the Win32 process creation flags.
        /// </summary>
        public const int CREATE_BREAKAWAY_FROM_JOB = 0x01000000;

        /// <summary>
        /// Synchronization object for native API.
        /// </summary>
        private static object synchObject = new object();

        /// <summary>
        /// WinVerifyTrust is reached only through CallWinVerifyTrust, which passes it a pointer to
        /// a structure that method has marshalled itself. The Guid is marshalled as a pointer to
        /// the GUID. SetLastError is false because the outcome comes back in the return value.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
        [SecurityCritical]
        static extern WinVerifyTrustReturn WinVerifyTrust(
            [In] IntPtr hwnd,
            [In][MarshalAs(UnmanagedType.LPStruct)] Guid pgActionId,
            [In] IntPtr pWVTData);

        /// <summary>
        /// Native method to create a system process.
        /// </summary>
        /// <param name="lpApplicationName">
        /// Defines the application name.
        /// </param>
        /// <param name="lpCommandLine">
        /// Defines the command line arguments.
        /// </param>
        /// <param name="lpProcessAttributes">
        /// Defines security attributes.
        /// </param>
        /// <param name="lpThreadAttributes">
        /// Defines thread attributes.
        /// </param>
        /// <param name="bInheritHandles">
        /// Defines inherited handles memory.
        /// </param>
        /// <param name="dwCreationFlags">
        /// Defines process creation flags.
        /// </param>
        /// <param name="lpEnvironment">
        /// Defines environment variables.
        /// </param>
        /// <param name="lpCurrentDirectory">
        /// Defines process current directory.
        /// </param>
        /// <param name="lpStartupInfo">
        /// Defines process startup info.
        /// </param>
        /// <param name="lpProcessInformation">
        /// Defines process information.
        /// </param>
        /// <returns>
        /// True if process creation is successful.
        /// </returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [SecurityCritical]
        static extern bool CreateProcess(
            [MarshalAs(UnmanagedType.LPTStr)] string lpApplicationName,
            StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            int dwCreationFlags,
            IntPtr lpEnvironment,
            [MarshalAs(UnmanagedType.LPTStr)] string lpCurrentDirectory,
            NativeMethods.StartupInfo lpStartupInfo,
            NativeMethods.ProcessInformation lpProcessInformation);

        /// <summary>
        /// Performs WinVerifyTrust on a file.
        /// </summary>
        /// <param name="hwnd">
        /// Handle to the window that the UI displays. 
        /// </param>
        /// <param name="actionId">
        /// ID of the action being performed. 
        /// </param>
        /// <param name="data">
        /// Pointer to a WINTRUST_DATA structure.
        /// </param>
        /// <returns>
        /// Status of the verification operation.
        /// The return value is zero if the verification was successful. A non-zero value indicates an error code from WinError.h or an HRESULT value. The HRESULT values returned by WinVerifyTrust are not the same as the error values WinError.h returns. 
        /// </returns>
        [SecuritySafeCritical]
        public WinVerifyTrustReturn CallWinVerifyTrust(IntPtr hwnd, Guid actionId, WinVerifyTrustData data)
        {
            WinVerifyTrustReturn retVal;
            IntPtr dataPtr = IntPtr.Zero;

            try
            {
                // Allocates exactly Marshal.SizeOf(WinVerifyTrustData) bytes of COM task memory
                // and copies the structure in. fDeleteOld is false because the block is fresh and
                // holds nothing to release. Pointers inside data, such as UnionPointer, are copied
                // as values, so the memory they refer to belongs to the caller and must stay alive
                // until this call returns.
                dataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinVerifyTrustData)));
                Marshal.StructureToPtr(data, dataPtr, false);

                // The lock is static, so only one WinVerifyTrust call runs at a time in the
                // process, whichever instance makes it.
                lock (synchObject)
                {
                    retVal = WinVerifyTrust(hwnd, actionId, dataPtr);
                }
            }
            finally
            {
                // The finally block frees the buffer whether the native call returns or throws.
                // The zero check covers a failure before the allocation succeeded.
                if (dataPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(dataPtr);
                }
            }

            // The native result is returned unchanged, so deciding success or failure is left to
            // the caller.
            return retVal;
        }

       /// <summary>
        /// Creates a process and invokes a native call to execute it.
        /// </summary>
        /// <param name="applicationPath">
        /// Fully-qualified file path to the executable the method should invoke.
        /// </param>
        /// <param name="arguments">
        /// Arguments to provide to the executable on command line. If the argument is null,
        /// the process will be launched without command-line arguments.
        /// </param>
        /// <param name="processId">PID of the created process.</param>     
        /// <returns>
        /// Returns <b>true</b> if the create process was successful, <b>false</b> otherwise.
        /// </returns>
        [SecuritySafeCritical]
        public static bool CallCreateProcess(string applicationPath, string arguments, out uint processId)
        {
            // returnValue stays false and processId stays 0 unless CreateProcess succeeds and a
            // usable process handle comes back.
            bool returnValue = false;
            processId = 0;
            try
            {
                StringBuilder commandLine = new StringBuilder();
                // A null or empty path returns false without an exception and without calling
                // CreateProcess.
                if (string.IsNullOrEmpty(applicationPath))
                {
                    return returnValue;
                }

                // A path that already starts with a quote is used as given; otherwise it is
                // wrapped in quotes so spaces don't split it. For example, C:\Program
                // Files\App\setup.exe with arguments /quiet becomes "C:\Program
                // Files\App\setup.exe" /quiet.
                if (applicationPath.StartsWith("\"", StringComparison.Ordinal))
                {
                    commandLine.Append(applicationPath);
                }
                else
                {
                    commandLine.Append("\"").Append(applicationPath).Append("\"");
                }

                if (!string.IsNullOrEmpty(arguments))
                {
                    commandLine.Append(" ");
                    commandLine.Append(arguments);
                }

                // StartupInfo's constructor sets cb to its own marshalled size, which
                // CreateProcess reads. ProcessInformation receives the new process and thread
                // handles and ids when the call returns.
                NativeMethods.StartupInfo startupInfo = new NativeMethods.StartupInfo();
                NativeMethods.ProcessInformation processInfo = new NativeMethods.ProcessInformation();

                // lpApplicationName is null, so the executable is taken from the first token of
                // the command line, which is why the quoting above matters. The StringBuilder
                // supplies a writable buffer for the command line.
                returnValue = CreateProcess(
                                    null,
                                    commandLine,
                                    IntPtr.Zero,
                                    IntPtr.Zero,
                                    /*Defines inherited handles memory.*/
                                    true,
                                    /* Allows the new process to break away from the 
                                       parent process job object */
                                    NativeMethods.CREATE_BREAKAWAY_FROM_JOB,
                                    IntPtr.Zero,
                                    null,
                                    startupInfo,
                                    processInfo);

                if (!returnValue)
                {
                    // The error code is read immediately after the call; SetLastError = true on
                    // the import is what makes it available.
                    int errorCode = Marshal.GetLastWin32Error();
                    throw new Exception(string.Format("Application invocation failed. Error Code = {0}, Application = {1}", errorCode, applicationPath));
                }
                else
                {
                    // Success also requires a process handle that is neither zero nor
                    // INVALID_HANDLE_VALUE before the PID is reported.
                    if ((IntPtr.Zero != processInfo.hProcess) && (INVALID_HANDLE_VALUE != processInfo.hProcess))
                    {
                        processId = processInfo.dwProcessId;
                    }
                    else
                    {
                        // processId has not been assigned at this point, so this message always
                        // shows PID = 0.
                        throw new Exception(string.Format("Application was launched but process handle is invalid. PID = {0}, Application = {1}", processId, applicationPath)); 
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure in the try, including the two exceptions thrown above, is rethrown
                // wrapped with the original as InnerException. Callers therefore see true or an
                // exception, and false only for an empty path.
                throw new Exception("Exception caught during update invocation", e);
            }

            return returnValue;
        }

        /// <summary>
        /// Mirrors the Win32 PROCESS_INFORMATION layout: two handles followed by the process and
        /// thread ids, all filled in by CreateProcess.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class ProcessInformation
        {
            public IntPtr hProcess = IntPtr.Zero;
            public IntPtr hThread = IntPtr.Zero;
            public uint dwProcessId = 0;
            public uint dwThreadId = 0;
        }


        /// <summary>
        /// Mirrors the STARTUPINFO field order. Every field except cb is zero, and with dwFlags
        /// zero CreateProcess uses none of the optional window or standard-handle fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class StartupInfo
        {
            public int cb;
            public IntPtr lpReserved = IntPtr.Zero;
            public IntPtr lpDesktop = IntPtr.Zero;
            public IntPtr lpTitle = IntPtr.Zero;
            public Int32 dwX = 0;
            public Int32 dwY = 0;
            public Int32 dwXSize = 0;
            public Int32 dwYSize = 0;
            public Int32 dwXCountChars = 0;
            public Int32 dwYCountChars = 0;
            public Int32 dwFillAttribute = 0;
            public Int32 dwFlags = 0;
            public Int16 wShowWindow = 0;
            public Int16 cbReserved2 = 0;
            public IntPtr lpReserved2 = IntPtr.Zero;
            public IntPtr hStdInput = IntPtr.Zero;
            public IntPtr hStdOutput = IntPtr.Zero;
            public IntPtr hStdError = IntPtr.Zero;

            public StartupInfo()
            {
                // Marshal.SizeOf(this) gives the unmanaged size of the sequential layout, which
                // differs between 32-bit and 64-bit processes because of the IntPtr fields.
                this.cb = Marshal.SizeOf(this);
            }
        }
    }
}
