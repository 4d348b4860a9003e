/*
 * Polls hardware monitor values on a background thread and keeps the latest reading per monitor id
 * in a shared dictionary. Initialize gathers the monitor lists of the monitor access objects.
 * Start gives each of them the polling period, starts them and launches Run; Stop signals Run
 * through monitorRunEvent, joins it and then stops them. Suspend and resume notifications stop and
 * restart monitoring, and XtuMonitorReset is raised only on a Start or Stop that these
 * notifications did not trigger. Readings for a few monitor ids are scaled by a bus clock value
 * before they are stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using Unity;

using BravaRex.Common;
using BravaRex.Common.Privileges;
using BravaRex.HardwareAccessInterfaces;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.XtuApplication
{
    public class XtuMonitoring : IMonitoring, IDisposable
    {
        /// <summary>
        /// Non-null exactly while monitoring runs. Start and Stop change it under synchLock, and
        /// IsRunning reports it.
        /// </summary>
        private Thread runThread = null;

        private IEnumerable<IHardwareMonitorAccess> hardwareAccessMonitors = null;

        /// <summary>
        /// Stop sets this to end Run's wait loop. Start resets it first, so a leftover signal
        /// cannot end the new thread at once.
        /// </summary>
        private AutoResetEvent monitorRunEvent = new AutoResetEvent(false);

        private object synchLock = new object();

        /// <summary>
        /// One entry per monitor reported by each access object. A monitor id reported by two
        /// objects appears twice.
        /// </summary>
        private List<HardwareMonitorData> monitorList = new List<HardwareMonitorData>();

        /// <summary>
        /// Latest value per monitor id, written by Run under _valuesLock and exposed through
        /// CurrentValues.
        /// </summary>
        private ConcurrentDictionary<uint, decimal> curValues = new ConcurrentDictionary<uint, decimal>();

        private int pollingPeriod;

        IServiceStateNotification serviceStateNotifier = null;

        /// <summary>
        /// True only between a suspend notification that stopped a running monitor and the matching
        /// resume. It keeps XtuMonitorReset from firing for those stops and starts.
        /// </summary>
        bool suspended = false;

        /// <summary>
        /// Used only by SoCBclkFrequency to read the active value of one tuning control.
        /// </summary>
        ITuning tuning = null;

        bool disposed = false;

        object _valuesLock = new object();

        // This is a semi-arbitrary choice for the default polling period ms
        private const int defaultPollingPeriod = 1000;

        // This is the granularity of polling.  Monitoring is constantly ticking at this interval,
        // but it only will update monitoring data when elapsed time since the last poll exceeds the 
        // pollingPeriod member value.  This allows us to implement save/transfer and restore of state
        // without affecting performance at all
        private const int minimumPollingPeriod = 100;

        public event Action XtuMonitorReset;

        /// <summary>
        /// This will return the list of monitors identified by aggregating for the "IObtainMonitorId.MonitorList
        /// property from the various hardware components
        /// </summary>
        public IEnumerable<HardwareMonitorData> AvailableControls { get { return monitorList; } }

        /// <summary>
        /// Returns the same dictionary Run keeps updating rather than a snapshot, so callers see
        /// values added later.
        /// </summary>
        public IReadOnlyDictionary<uint, decimal> CurrentValues
        {
            get 
            {
                lock (_valuesLock)
                {
                    return  curValues; 
                }
            }
        }

        public bool IsRunning { get { lock (synchLock) return runThread != null; } }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
                         Justification = "Handled by assert of serviceStateNotifier != null")]
        public XtuMonitoring(IServiceStateNotification serviceStateNotifier, ITuning tuning)
        {
            Contract.Assert(serviceStateNotifier != null, "serviceStateNotifier must not be null");
            Contract.Assert(tuning != null, "tuning must not be null");

            this.serviceStateNotifier = serviceStateNotifier;
            this.tuning = tuning;

            this.serviceStateNotifier.OnSystemEnteringSuspend += OnSystemEnteringSuspend;
            this.serviceStateNotifier.OnSystemResumingFromSuspend += OnSystemResumingFromSuspend;

            this.pollingPeriod = defaultPollingPeriod;
            
        }

        /// <summary>
        /// The finalizer passes false, so only the disposed flag is set and the thread and event
        /// are left alone.
        /// </summary>
        ~XtuMonitoring()
        {
            Dispose(false);
        }

        /// <summary>
        /// Initialize via dependency injection.  Otherwise unit testing doesn't work.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Stays empty if resolution throws. Initialize then runs with no monitors, and Run
            // never stores a value.
            var hardwareAccessMonitors = new List<IHardwareMonitorAccess>();

            try
            {
                string[] enablePrivileges = new string[] {"SeSystemEnvironmentPrivilege"};

                // The access objects are resolved while SeSystemEnvironmentPrivilege is elevated.
                // The returned object is disposed when the block ends.
                using (var privilege = IoC.Resolve<IPrivilege>().Elevate(enablePrivileges))
                {
                    hardwareAccessMonitors = IoC.TryResolveAll<IHardwareMonitorAccess>().ToList();
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception resolving IHardwareMonitorAccess");
            }
               
            Initialize(hardwareAccessMonitors);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Initialize(IEnumerable<IHardwareMonitorAccess> hardwareMonitors)
        {
            Contract.Assert(hardwareMonitors != null, "hardwareMonitors must not be null");

            Log.LogImportant("Initializing all monitors");

            // A snapshot, so Start, Stop, UpdatePollingPeriod and Run all iterate the same fixed
            // set.
            this.hardwareAccessMonitors = hardwareMonitors.ToList();

            foreach (var curAccess in hardwareAccessMonitors)
            {
                Contract.Assert(curAccess.AvailableMonitors != null, "Available monitors collection must not be null");

                Log.LogInformation("Aggregating monitors from {0} hardware monitor service", curAccess);
                this.monitorList.AddRange(curAccess.AvailableMonitors);
            }

            Contract.Assert(hardwareAccessMonitors != null, "Hardware monitor access enumeration must not be null");

            Log.LogInformation("Monitor aggregation initialization completed");
        }

        /// <summary>
        /// A Start call while the thread already runs does nothing.
        /// </summary>
        public void Start()
        {
            try
            {
                lock (synchLock)
                {
                    if (this.runThread == null)
                    {
                        Log.LogImportant("XtuMonitoring -> Starting Monitoring");

                        this.monitorRunEvent.Reset();

                        Log.LogImportant("XtuMonitoring -> Starting monitoring access devices");

                        foreach (IHardwareMonitorAccess curAccess in this.hardwareAccessMonitors)
                        {
                            // Each access object gets the current period before it starts, so a
                            // period set while stopped takes effect.
                            curAccess.UpdatePollingPeriod(pollingPeriod);
                            curAccess.StartMonitors();
                        }

                        Log.LogInformation("XtuMonitoring -> Starting monitoring thread");

                        this.runThread = new Thread(this.Run);
                        this.runThread.Start();

                        if (XtuMonitorReset != null && !suspended)
                        {
                            XtuMonitorReset();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Failed to start monitoring.");
            }
        }

        /// <summary>
        /// Takes effect without a restart, because Run reads pollingPeriod on every tick and each
        /// access object is told at once. A period of 0 or less makes Run sample on every 100 ms
        /// tick.
        /// </summary>
        public void UpdatePollingPeriod(int period)
        {
            this.pollingPeriod = period;

            foreach (IHardwareMonitorAccess access in hardwareAccessMonitors)
            {
                access.UpdatePollingPeriod(pollingPeriod);
            }
        }

        public int GetPollingPeriod()
        {
            return pollingPeriod;
        }

        /// <summary>
        /// Blocks until Run returns, which can take one 100 ms wait plus the rest of any sampling
        /// round in progress, all while holding synchLock.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (synchLock)
                {
                    if (this.runThread != null)
                    {
                        Log.LogImportant("XtuMonitoring -> Stopping Monitoring");
                        Log.LogInformation("Stack trace:");
                        Log.LogInformation(Environment.StackTrace);

                        // Must come before Join. Otherwise Run's WaitOne keeps timing out and the
                        // loop never ends.
                        this.monitorRunEvent.Set();

                        Log.LogInformation("XtuMonitoring -> Waiting for monitoring thread to stop");

                        this.runThread.Join();

                        this.runThread = null;
                    
                        Log.LogInformation("XtuMonitoring -> Monitoring thread closed");

                        Log.LogInformation("XtuMonitoring -> Stopping monitoring access devices");

                        // The access objects are stopped only after the thread has ended, so Run
                        // never reads from a stopped monitor.
                        foreach (IHardwareMonitorAccess curAccess in this.hardwareAccessMonitors)
                        {
                            curAccess.StopMonitors();
                        }

                        Log.LogInformation("XtuMonitoring -> Stopped monitoring access devices");

                        if (XtuMonitorReset != null && !suspended)
                        {
                            XtuMonitorReset();
                        }

                        Log.LogInformation("XtuMonitoring -> Resolved all XtuMonitorReset events.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Failed to stop monitoring.");
            }
        }

        /// <summary>
        /// Only the managed path stops monitoring and closes the event. The disposed flag makes
        /// repeat calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Stop();
                    monitorRunEvent.Close();
                }
                disposed = true;
            }
        }

        private void OnSystemEnteringSuspend(object sender, EventArgs args)
        {
            lock (synchLock)
            {
                if (IsRunning)
                {
                    Log.LogImportant("XtuMonitoring -> Received Suspend Notification, Stopping Monitoring");
                    // Set before Stop so that Stop skips XtuMonitorReset. It is set only if
                    // monitoring was running, so resume restarts only what suspend stopped.
                    suspended = true;
                    Stop();
                }
            }
        }

        private void OnSystemResumingFromSuspend(object sender, EventArgs args)
        {
            lock (synchLock)
            {
                if (suspended)
                {
                    Log.LogImportant("XtuMonitoring -> Received Resume Notification, Restarting Monitoring");
                    // Start runs while suspended is still true, so the restart also skips
                    // XtuMonitorReset. The flag is cleared only afterwards.
                    Start();
                    suspended = false;
                }
            }
        }

        private void Run()
        {
            int elapsedTime = 0;
            
            Log.LogImportant("Monitoring thread running");

            // WaitOne returns false on each 100 ms timeout, which keeps the loop going. It returns
            // true once Stop sets the event.
            while (!monitorRunEvent.WaitOne(minimumPollingPeriod, false))
            {
                // With a period of 1000, the first round runs on the 11th tick and later rounds
                // every 10 ticks. A period of 250 rounds up to every 3 ticks, that is 300 ms.
                if (elapsedTime >= pollingPeriod)
                {
                    elapsedTime = 0;

                    foreach (HardwareMonitorData curMonitor in monitorList)
                    {
                        try
                        {
                            foreach (IHardwareMonitorAccess hardwareMonitorAccess in hardwareAccessMonitors)
                            {
                                // A monitor is read from every access object that lists its id and
                                // reports MonitorsReady. When several qualify, the last one's
                                // value is the one left stored.
                                if (hardwareMonitorAccess.AvailableMonitors.Select(v => v.MonitorId).ToList().Contains(curMonitor.MonitorId) &&
                                    hardwareMonitorAccess.MonitorsReady)
                                {
                                    decimal value = GetValue(curMonitor.MonitorId, hardwareMonitorAccess);

                                    // Multiply the power controls current value to our SoC BCLK Frequency
                                    lock (_valuesLock)
                                    {
                                        // For example, a reading of 40 with monitor 1012 stored at
                                        // 100 is stored as 4000. If 1012 comes later in
                                        // monitorList, its value from the previous round is used.
                                        if (curMonitor.MonitorId == 1004 || curMonitor.MonitorId == 17 || curMonitor.MonitorId == 20)
                                        {
                                            decimal busClockFrequencyRatio;
                                            if (!curValues.TryGetValue(1012, out busClockFrequencyRatio))
                                            {
                                                value = value * SoCBclkFrequency;
                                            }
                                            else
                                            {
                                                value = value * busClockFrequencyRatio;
                                            }                                            
                                        }

                                        curValues[curMonitor.MonitorId] = value;
                                    }
                                }
                            }
                           
                        }
                        catch (Exception e)
                        {
                            // A failure skips the remaining access objects for this monitor but
                            // not the other monitors.
                            Log.LogError("Failed to get the current value of monitor id = {0}", curMonitor.MonitorId);
                            Log.LogError(e.ToString());
                        }
                    }
                }

                // Counts waits rather than clock time, so the time spent sampling is not included
                // in the period.
                elapsedTime += minimumPollingPeriod;
            }

            Log.LogImportant("Monitoring thread stopped");
        }

        decimal GetValue(uint id, IHardwareMonitorAccess curAccess)
        {
            decimal value = 0;

            value = curAccess.GetMonitorCurrentValue(id);

            return value;
        }

        /// <summary>
        /// Falls back to 100.0 when no tuning control with id 32005 is listed. It is looked up on
        /// every scaled reading rather than cached, so a change made through tuning applies from
        /// the next round.
        /// </summary>
        private decimal SoCBclkFrequency
        {
            get
            {
                var bclkControl = tuning.AvailableControls.SingleOrDefault(v => v.ControlId == 32005);

                if (bclkControl != null)
                    return bclkControl.Active;
                else
                    return 100.0m; //Default for SCSS.
            }
        }
    }
}
