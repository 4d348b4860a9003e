/*
 * Runs the program as a single instance through the Visual Basic application framework: the first
 * launch builds an AppManager, shows the splash and runs it inside OnStartup, while later launches
 * are passed to the running process, which brings itself forward.
 */
using System;
using System.Runtime.Remoting;
using Microsoft.VisualBasic.ApplicationServices;
using PerfTuneCommon;
using PerfTune;

namespace PerfTune
{
    public class SingleInstanceManager : WindowsFormsApplicationBase
    {
        AppManager app;

        public SingleInstanceManager()
            : base()
        {
            this.IsSingleInstance = true;
        }

        protected override bool OnStartup(StartupEventArgs eventArgs)
        {
            this.app = new AppManager();

            int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            AppManager.DisplaySplash();

            try
            {
                this.app.Run();
            }
            catch (RemotingException ex) 
            {
                AppManager.LostConnection();
                PerfTuneCommon.Logging.LogException(ex, "App run exception");
            }

            // Returning false cancels the framework's own startup, so it does not go on to run a
            // main form after app.Run returns.
            return false;
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            try
            {
                base.OnStartupNextInstance(eventArgs);
                // Uses the app field set by the first instance's OnStartup.
                this.app.Activate();
            }
            catch (CantStartSingleInstanceException ex)
            {
                PerfTuneCommon.Logging.LogException(ex, "Exception starting next instance");
            }
        }
    }
}
