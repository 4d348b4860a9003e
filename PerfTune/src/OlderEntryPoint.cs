/*
 * Starts the application. If the system did not boot normally, it shows a message and exits.
 * Otherwise it passes the command-line arguments to SingleInstanceManager.Run, and any exception
 * that escapes is logged and rethrown.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using PerfTuneCommon;
using System.Threading;



namespace PerfTune
{
    public class EntryPoint
    {
        [STAThread]
        public static void Main(string[] args)
        {
            int mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // DetectSafeMode returns true for a normal boot, so this branch is the safe-mode case.
            if (!DetectSafeMode())
            {
                System.Windows.MessageBox.Show("This application can not be run in safe mode");
                return;
            }

            try
            {
                SingleInstanceManager manager = new SingleInstanceManager();
                manager.Run(args);
            }


            catch (Exception ex)
            {              
                Logging.LogException(ex, "Exception around running single instance manager");
                // Rethrowing after logging lets the exception still end Main with its original
                // stack trace.
                throw;
            }
        }

        /// <summary>
        /// Returns true only when BootMode is Normal; every other boot mode is logged and gives
        /// false.
        /// </summary>
        static bool DetectSafeMode()
        {
            var bootMode = SystemInformation.BootMode;
            if (bootMode != BootMode.Normal)
            {
                Logging.LogError("Application was started in safe mode");
                return false;
            }
            return true;
        }
    }
}
