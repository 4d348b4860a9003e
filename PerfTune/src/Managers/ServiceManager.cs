/*
 * Makes sure the Windows service named by XTUServiceName is running, or stops it, by finding it
 * among the installed services and driving it through ServiceController. StartServiceIfNecessary
 * works in stages: it reads the current status, waits out a pending stop, starts the service if
 * needed, and then polls until the service reports Running or Stopped, pumping Windows Forms
 * messages while it waits. Both methods log and swallow exceptions, so callers see only a bool or
 * nothing.
 */
using PerfTuneCommon;
using System;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace PerfTune.Managers
{
    public static class ServiceManager
    {
        private const string XTUServiceName = "XtuService";

        /// <summary>
        /// Start's the services if it is not already running
        /// </summary>
        /// <returns>whether the service was started or already started</returns>
        public static bool StartServiceIfNecessary()
        {
            bool serviceStarted = false;
            try
            {
                // The name match upper-cases both sides with the invariant culture, so the lookup
                // ignores case; the same lookup is repeated below whenever a fresh status is
                // needed.
                ServiceController service = ServiceController.GetServices().FirstOrDefault(p => p.ServiceName.ToUpper(CultureInfo.InvariantCulture) == XTUServiceName.ToUpper(CultureInfo.InvariantCulture));
                if (service != null)
                {
                    bool startIt = false;
                    bool waitForStop = false;

                    Logging.LogInfo("Current service status: " + service.Status.ToString());
                    // Statuses not listed, such as Paused or PausePending, leave both flags false
                    // and go straight to the polling loop; StartPending likewise only logs and
                    // then polls.
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.Running:
                            return true;
                        case ServiceControllerStatus.StartPending:
                            Logging.LogError("GUI is waiting for service in start pending state to start");
                            break;
                        case ServiceControllerStatus.Stopped:
                            Logging.LogError("!!!!! ********* Service is stopped, it should be running or starting ************ !!!!!");
                            startIt = true;
                            break;
                        case ServiceControllerStatus.StopPending:
                            waitForStop = true;
                            startIt = true; // Start it after waiting
                            break;
                    }

                    if (waitForStop)
                    {
                        Logging.LogInfo("Waiting for service to stop");
                        try
                        {
                            // Waits at most one minute; if the stop has not finished by then, the
                            // timeout exception is logged and the start below is still attempted.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));
                        }
                        catch (Exception f)
                        {
                            Logging.LogError("Error waiting for service to complete stopping");
                            Logging.LogError(f.ToString());
                        }
                    }

                    if (startIt)
                    {
                        bool startSuccess = false;
                        Logging.LogInfo("Starting service");
                        try
                        {
                            // Start only sends the request; the polling loop below decides the
                            // outcome.
                            service.Start();
                            startSuccess = true;
                        }
                        catch (Exception ex)
                        {
                            Logging.LogError("Error starting service");
                            Logging.LogError(ex.ToString());

                            // Because of a race condition where the icon monitor starts the service
                            // the same time the main GUI also attempts to, an exception may occur
                            // restablishing controller in this case, won't be that necessary...
                            service = ServiceController.GetServices().FirstOrDefault(p => p.ServiceName.ToUpper(CultureInfo.InvariantCulture) == XTUServiceName.ToUpper(CultureInfo.InvariantCulture));

                            // now it should be start pending
                            if (service.Status == ServiceControllerStatus.Running ||
                                service.Status == ServiceControllerStatus.StartPending)
                            {
                                // Treating this as success lets the code fall through to the same
                                // pause and polling as a normal start.
                                Logging.LogError("Service managed to start despite exception");
                                startSuccess = true;
                            }
                        }

                        // Returns false only when Start threw and the fresh controller showed
                        // neither Running nor StartPending.
                        if (!startSuccess)
                        {
                            return false;
                        }

                        // After a start request, pauses two seconds before polling; a service that
                        // was already StartPending skips this pause.
                        Thread.Sleep(2000);
                    }

                    try
                    {
                        Logging.LogInfo("Waiting up to 30 seconds for service to start");
                        // 300 polls of 100 ms make the 30 seconds the log message states; DoEvents
                        // keeps a Windows Forms UI on this thread responsive meanwhile.
                        for (int i = 0; i < 300; i++)
                        {
                            Logging.LogInfo(".");
                            var checkService = ServiceController.GetServices().FirstOrDefault(p => p.ServiceName.ToUpper(CultureInfo.InvariantCulture) == XTUServiceName.ToUpper(CultureInfo.InvariantCulture));
                            // Each poll builds a new controller, so the status is current; Stopped
                            // ends the wait at once with false, and any other status keeps
                            // polling.
                            if (checkService.Status == ServiceControllerStatus.Running)
                            {
                                return true;
                            }
                            else if (checkService.Status == ServiceControllerStatus.Stopped)
                            {
                                // Gave up on it
                                return false;
                            }
                            else
                            {
                                Thread.Sleep(100);
                                Application.DoEvents();
                            }
                        }
                    }
                    catch (Exception g)
                    {
                        // Also covers a service that disappears mid-wait, because reading Status
                        // from the null lookup result throws here.
                        Logging.LogError("Error waiting for service to start");
                        Logging.LogError(g.ToString());
                        return false;
                    }

                    // All 300 polls ended without Running or Stopped, for example with the service
                    // still in StartPending.
                    Logging.LogInfo("Reached end of wait period without the service listing as running");
                    return false;
                }
                else
                {
                    Logging.LogError("XTU Service not located");
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Error locating XTU service");
                Logging.LogError(ex.ToString());
            }

            // serviceStarted is never set to true, so this end is reached only when the service
            // was not found or the lookup threw, and it returns false.
            return serviceStarted;
        }

        /// <summary>
        /// Requests a stop only from Running or StartPending; Stop does not wait for the service to
        /// reach Stopped, so the method can return while it is still stopping.
        /// </summary>
        public static void StopService()
        {
            try
            {
                ServiceController service = ServiceController.GetServices().FirstOrDefault(p => p.ServiceName.ToUpper(CultureInfo.InvariantCulture) == XTUServiceName.ToUpper(CultureInfo.InvariantCulture));
                if (service != null)
                {
                    Logging.LogInfo("Checking if service should be stopped: " + service.Status);
                    if (service.Status == ServiceControllerStatus.Running ||
                         service.Status == ServiceControllerStatus.StartPending)
                    {
                        service.Stop();
                    }
                    else
                    {
                        // Any other status, including StopPending and Paused, is logged as already
                        // stopped and left alone.
                        Logging.LogInfo("Service was already stopped.");
                    }
                }
                else
                {
                    Logging.LogInfo("Service was null.");
                }
            }
            catch(Exception e)
            {
                // Errors from the lookup or from Stop are logged and not rethrown, so callers get
                // no signal of failure.
                Logging.LogError("Attempt to stop service failed with exception: " + e.ToString() );
            }
        }
    }
}
