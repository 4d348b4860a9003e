/*
 * Keeps Windows from sleeping on idle by setting the calling thread's execution state through
 * Kernel32; DelaySleep sets it and RestoreSleep clears it.
 */
using System;
using System.Runtime.InteropServices;
using BravaRex.Common;

namespace BravaRex.Core.Client
{
    public static class SleepCoverage
    {
        [Flags]
        private enum EXECUTION_STATE : uint
        {
            ES_SYSTEM_REQUIRED = 1,
            ES_DISPLAY_REQUIRED = 2,
            ES_AWAYMODE_REQUIRED = 64,
            ES_CONTINUOUS = 2147483648
        }

        [DllImport("Kernel32.DLL", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE state);

        public static void DelaySleep()
        {
            Log.LogInformation("Disabling the system sleep time-out.");
            // ES_CONTINUOUS keeps the system-required flag in force until the next call, rather
            // than resetting the idle timer only once.
            SetThreadExecutionState(EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS);
        }

        public static void RestoreSleep()
        {
            Log.LogInformation("Re-enabling the system sleep time-out.");
            // ES_CONTINUOUS alone clears this thread's flags, so call it on the same thread that
            // called DelaySleep.
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
        }
    }
}
