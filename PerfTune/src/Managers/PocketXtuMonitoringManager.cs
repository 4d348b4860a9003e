using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers.Interfaces;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Managers
{
    /// <summary>
    /// The PocketXTU manager for monitoring.
    ///
    /// This class provides a wrapper for the standard IMonitoringManager for
    /// PocketXTU-specific functionality.
    /// </summary>
    public class PocketXtuMonitoringManager : IPocketXtuMonitoringManager, IDisposable
    {
        /// <summary>
        /// The amount of time in ms between polling for updates.
        /// </summary>
        private const int MonitoringPollTimeMs = 1000;

        /// <summary>
        /// The id to use when displaying thread utilization counters.
        /// </summary>
        private const string ThreadUtilizationId = "ThreadUsage:{0}";

        /// <summary>
        /// The monitor Ids of the monitors required for the PocketXTU UI.
        /// </summary>
        private readonly string[] monitorIds = new[]
        {
            ((uint)BasicMonitorIds.ProcessorFrequency).ToString(CultureInfo.InvariantCulture),
            ((uint)BasicMonitorIds.ProcessorUsage).ToString(CultureInfo.InvariantCulture),
            ((uint)BasicMonitorIds.ProcessorUsageBalance).ToString(CultureInfo.InvariantCulture),
            ((uint)BasicMonitorIds.ProcessorPower).ToString(CultureInfo.InvariantCulture),
            ((uint)BasicMonitorIds.BaseFrequency).ToString(CultureInfo.InvariantCulture),
            ((uint)BasicMonitorIds.MemoryUsage).ToString(CultureInfo.InvariantCulture),
            ((uint)BasicMonitorIds.Frequency).ToString(CultureInfo.InvariantCulture),
            ((uint)BasicMonitorIds.RingFrequency).ToString(CultureInfo.InvariantCulture),
            ((uint)BasicMonitorIds.ReportedFrequency).ToString(CultureInfo.InvariantCulture),
            "CPUPerfmonMonitor",
            "MemoryPerfmonMonitor"
        };

        /// <summary>
        /// The object to use when performing thread locks.
        /// </summary>
        private readonly Object synchLock = new Object();

        /// <summary>
        /// The monitoring manager (from UI layer)
        /// </summary>
        private readonly IMonitoringManager monitoringManager;

        /// <summary>
        /// The performance counters used to track thread utilization.
        /// </summary>
        private readonly List<PerformanceCounter> threadUtilizationCounters = new List<PerformanceCounter>();

        /// <summary>
        /// The monitoring thread used to poll the UI layer for updates.
        /// </summary>
        private Thread monitorUpdateThread;

        /// <summary>
        /// The object used to signal the monitoring thread to exit.
        /// </summary>
        private readonly AutoResetEvent monitoringResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Initializes a new instance of the PocketXtuMonitoringManager class.
        /// </summary>
        /// <param name="monitoringManager">The UI-layer monitoring manager.</param>
        public PocketXtuMonitoringManager(IMonitoringManager monitoringManager)
        {
            Contract.Assert(monitoringManager != null, "monitoringManager must not be null");

            this.monitoringManager = monitoringManager;

            try
            {
                // Upon construction, record the number of threads in the system and initialize thread counters for each thread.
                for (int threadIndex = 0; threadIndex < Environment.ProcessorCount; threadIndex++)
                {
                    // Counter instance names are the zero-based logical processor index, for
                    // example "0" to "7" when ProcessorCount is 8. If a constructor throws
                    // partway, the counters already added stay in the list, and the poll loop
                    // reports only those.
                    threadUtilizationCounters.Add(new PerformanceCounter("Processor", "% Processor Time", threadIndex.ToString(CultureInfo.InvariantCulture)));
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so the manager still works and publishes
                // only the monitor values without per-thread usage.
                Log.LogError(ex, "Exception caught attempting to create thread utilization monitors");
            }
        }

        /// <summary>
        /// The event handler for a monitoring update event.
        /// </summary>
        public event Action<IEnumerable<MonitorData>> MonitorUpdate = delegate { };

        /// <summary>
        /// Starts monitoring for monitor updates on a background thread.
        /// </summary>
        public void StartMonitoring()
        {
            // The lock makes StartMonitoring and StopMonitoring serialize. A second start while a
            // thread exists does nothing.
            lock (synchLock)
            {
                // Start the monitor update thread.
                if (monitorUpdateThread == null)
                {
                    monitorUpdateThread = new System.Threading.Thread(MonitorThreadProc);
                    monitorUpdateThread.Start();
                }
            }
        }

        /// <summary>
        /// Stops monitoring for monitor updates and exits the background thread.
        /// </summary>
        public void StopMonitoring()
        {
            lock (synchLock)
            {
                // Shut down the monitor update thread.
                if (monitorUpdateThread != null)
                {
                    // Signal the monitor update thead to exit.
                    monitoringResetEvent.Set();

                    // Wait for it to exit.
                    monitorUpdateThread.Join();
                    // Clearing the field after Join lets a later StartMonitoring create a new
                    // thread. The exiting WaitOne already consumed the AutoResetEvent signal, so
                    // the new thread waits the full interval again.
                    monitorUpdateThread = null;
                }
            }
        }

        /// <summary>
        /// Free the manager resources.
        /// </summary>
        public void Dispose()
        {
            // Call StopMonitoring before this. The polling thread waits on this event and needs it
            // open until it exits.
            monitoringResetEvent.Close();
        }

        /// <summary>
        /// The the procedure run in the thread for polling the UI layer for monitor updates.
        /// </summary>
        private void MonitorThreadProc()
        {
            // The monitor list is read once per thread start. Monitors that appear later are only
            // seen after monitoring is stopped and started again.
            List<BasicMonitor> monitors = monitoringManager.GetAvailableMonitors();
            Log.LogInformation("PocketXtuMonitoringManager - Monitoring Update Thread Started");

            // The thread loop should exit when the monitoring thread is asked to exit.
            while (!monitoringResetEvent.WaitOne(MonitoringPollTimeMs, true))
            {
                List<MonitorData> monitors2 = new List<MonitorData>();

                // Poll for monitor values to display in PocketXTU.
                foreach (string monitorId in monitorIds)
                {
                    // Values are published in monitorIds order. Ids with no matching monitor, or
                    // with a monitor that is not ready, are skipped without notice.
                    BasicMonitor monitor = monitors.FirstOrDefault(v => v.Id == monitorId);
                    if (monitor != null && monitor.MonitorIsReady)
                    {
                        monitors2.Add(new MonitorData() { MonitorId = monitor.Id, Value = monitor.Value });
                    }
                }

                // Monitor the thread usages of each thread.
                for (int threadIndex = 0; threadIndex < threadUtilizationCounters.Count; threadIndex++)
                {
                    // Published ids follow ThreadUtilizationId, so index 3 gives "ThreadUsage:3".
                    // A processor-time counter needs two samples, so its first NextValue returns 0
                    // and real readings start on the second poll.
                    monitors2.Add(new MonitorData()
                    {
                        MonitorId = string.Format(CultureInfo.InvariantCulture, ThreadUtilizationId, threadIndex),
                        Value = (decimal)threadUtilizationCounters[threadIndex].NextValue()
                    });
                }

                // The event is raised on the monitoring thread, not the UI thread. Subscribers
                // must marshal the data themselves. A poll that produces nothing raises no event.
                if (monitors2.Count > 0)
                {
                    // Update the UI.
                    MonitorUpdate(monitors2);
                }
            }

            Log.LogInformation("PocketXtuMonitoringManager - Monitoring Thread Stopped");
        }
    }
}
