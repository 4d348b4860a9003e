/*
 * Starts the desktop client: it reads the command line, refuses to run when Windows booted into
 * safe mode, then builds an AppManager and runs it on the STA main thread. The /DIRECT switch sets
 * AppManager.DirectConnect before the manager is created. After Run returns, any in-process server
 * connection registered in the IoC container is stopped. Remoting and WCF fault exceptions from
 * Run are logged and passed to AppManager.LostConnection without ending Main abnormally. A corrupt
 * assembly image, or any other exception, is shown or logged and then rethrown.
 */
namespace PerfTune
{
    using System;
    using System.Globalization;
    using System.Runtime.Remoting;
    using System.ServiceModel;
    using System.Threading;
    using System.Windows;
    using System.Windows.Forms;

    using BravaRex.Common;
    using BravaRex.Core.Client;
    using PerfTuneCommon;
    using MessageBox = System.Windows.MessageBox;
    using SystemInformation = System.Windows.Forms.SystemInformation;

    public class EntryPoint
    {
        /// <summary>
        /// WPF windows and message boxes need the main thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {

            int threadId = Thread.CurrentThread.ManagedThreadId;

            // Runs first so AppManager.DirectConnect is already set when the AppManager below is
            // created and run.
            ParseArguments(args);

            // DetectSafeMode returns true for a normal boot, so true here means the app may run.
            if (DetectSafeMode())
            {
                try
                {
                    AppManager app = new AppManager();

                    int tid1 = Thread.CurrentThread.ManagedThreadId;

                    try
                    {
                        app.Run();

                        // With /DIRECT the server runs in this process: however the application
                        // ended, its monitoring thread would keep the process alive.
                        if (IoC.IsRegistered<IDirectServerConnection>())
                        {
                            IoC.Resolve<IDirectServerConnection>().Stop();
                        }
                    }
                    catch (RemotingException ex)
                    {
                        AppManager.LostConnection(); // In case we connected but it died
                        Logging.LogError(ex?.ToString() + "App run exception");
                    }
                    catch (FaultException ex)
                    {
                        Logging.LogError(ex?.ToString() + "App run exception");
                        AppManager.LostConnection(); // In case we connected but it died
                    }
                }
                catch (BadImageFormatException)
                {
                    // The rethrow after the dialog still ends the process with the original
                    // exception.
                    MessageBox.Show("The XTU installation is corrupted. Please reinstall", "Bad Image Format", MessageBoxButton.OK, MessageBoxImage.Stop);
                    throw;
                }
                catch (Exception ex)
                {
                    // Also catches exceptions from the AppManager constructor and from
                    // LostConnection inside the inner handlers; they are logged and then rethrown.
                    Logging.LogError(ex?.ToString() + "Exception around running single instance manager");
                    throw;
                }
            }
            else
            {
                MessageBox.Show("This application can not be run in safe mode");
            }
        }

        /// <summary>
        /// Helper function that parses command line inputs
        /// </summary>
        /// <param name="args"></param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.String.ToUpper", Justification = "Purpose of this control is to allow setting of data on it")]
        private static void ParseArguments(string[] args)
        {
            foreach (string arg in args)
            {
                // Matching is case-insensitive through invariant upper-casing, so /direct and
                // /Direct also count. Other arguments are ignored, and an empty array leaves
                // DirectConnect unchanged.
                if (arg.ToUpper(CultureInfo.InvariantCulture) == "/DIRECT")
                {
                    AppManager.DirectConnect = true;
                }
            }
        }

        private static Boolean DetectSafeMode()
        {
            // Safe mode reports FailSafe or FailSafeWithNetwork. Any value other than Normal is
            // logged and rejected.
            if (SystemInformation.BootMode != BootMode.Normal)
            {
                Logging.LogError("Application was started in safe mode");
                return false;
            }
            return true;

        }
    }
}
