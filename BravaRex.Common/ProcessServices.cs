/*
 * Thin wrappers over Windows process services. NativeMethods reports the session attached to the
 * console. JobManager owns one job object handle from construction until Close; the calls made in
 * between set the job's priority class and add processes to it. TaskScheduler runs schtasks.exe to
 * create or delete a logon task for the entry assembly. The job and session wrappers throw
 * Win32Exception on failure, while the task methods only log a warning.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BravaRex.Common
{
    public static class NativeMethods
    {
        /// <summary>
        /// The session attached to the physical console.
        /// </summary>
        public static uint GetConsoleSessionId()
        {
            // Returns the id straight from WTSGetActiveConsoleSessionId, without checking it.
            return WTSGetActiveConsoleSessionId();
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();
    }

    /// <summary>
    /// A Windows job object for the program's processes: their priority class is set through the
    /// job, and Close ends the job's hold on them.
    /// </summary>
    public class JobManager
    {
        private const int BasicLimitInformation = 2;
        private const uint LimitPriorityClass = 0x20;

        private IntPtr job;

        public JobManager()
        {
            // Creates an unnamed job with default security. A zero handle is the failure value.
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero)
            {
                throw new Win32Exception();
            }
        }

        public void SetJobObjectPriorityClass(uint priorityClass)
        {
            // LimitFlags tells the system which fields to read. Here only PriorityClass is
            // flagged, so the other limits stay zero and are ignored.
            BasicLimit limit = new BasicLimit { LimitFlags = LimitPriorityClass, PriorityClass = priorityClass };
            // Info class 2 selects the basic limit structure. Its marshalled size is passed so the
            // system can check the length.
            if (!SetInformationJobObject(job, BasicLimitInformation, ref limit, (uint)Marshal.SizeOf(typeof(BasicLimit))))
            {
                throw new Win32Exception();
            }
        }

        public void AddProcess(IntPtr processHandle)
        {
            if (!AssignProcessToJobObject(job, processHandle))
            {
                throw new Win32Exception();
            }
        }

        public void Close()
        {
            // Zeroing the handle after closing it makes a second Close do nothing.
            if (job != IntPtr.Zero)
            {
                CloseHandle(job);
                job = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Field order and types follow the native basic limit structure. The UIntPtr fields change
        /// size with the process bitness, so Marshal.SizeOf gives the right length in both 32-bit
        /// and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimit
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref BasicLimit info, uint length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }

    /// <summary>
    /// Starts the program again when the user next logs on, through a task of the Windows task
    /// scheduler named by the key; a task that cannot be made or removed is logged.
    /// </summary>
    public class TaskScheduler
    {
        private readonly string taskName;

        public TaskScheduler(string taskName)
        {
            this.taskName = taskName;
        }

        public void PrepareAppForRestartOnOsLoad()
        {
            string program = Assembly.GetEntryAssembly().Location;
            // /F replaces a task of the same name, /SC ONLOGON runs it at every logon, and /RL
            // HIGHEST runs it with the highest rights available. The program path is wrapped in
            // escaped quotes so a path containing spaces stays one command. For example, the path
            // C:\A B\p.exe ends the arguments as /TR "\"C:\A B\p.exe\"".
            RunSchtasks($"/Create /F /TN \"{taskName}\" /SC ONLOGON /RL HIGHEST /TR \"\\\"{program}\\\"\"");
        }

        public void EndAppRestartOnOsLoad()
        {
            RunSchtasks($"/Delete /F /TN \"{taskName}\"");
        }

        private static void RunSchtasks(string arguments)
        {
            try
            {
                // Shell execution is off and no window is created, so the tool runs hidden.
                // WaitForExit blocks the caller until schtasks ends.
                using (Process process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        Log.LogWarning("schtasks {0} ended with {1}", arguments, process.ExitCode);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("schtasks {0} could not run: {1}", arguments, e.Message);
            }
        }
    }
}
