using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using BravaRex.Common;
using Intel.Overclocking.SDK.Event;
using Intel.Overclocking.SDK.Monitoring;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using BravaRex.Core.Client;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Xtu3ServiceLayer
{
    /// <summary>
    /// Bridges service monitors to the UI. A background thread polls all values every pollingPeriod
    /// ms and can append selected monitors to a CSV file.
    /// </summary>
    public class Xtu3MonitoringModel : IMonitoringModel
    {
        /// <summary>
        /// Monitor IDs whose values are converted to Fahrenheit in the log when that unit is
        /// chosen.
        /// </summary>
        static readonly uint CpuPackageTemperatureMonitor = 2701131777u;
        static readonly uint[] CpuCoreTemperatureMonitors = MonitorIdHelper.CoreTemperature.ToArray();

        private Thread pollingThread;
        private int pollingPeriod;
        private IMonitoringLibrary connection;
        private IEventBroadcastLibrary eventLibrary;

        private const int defaultPollingPeriod = 1000;   // default polling interval in milliseconds
        private const int minimumPollingPeriod = 100;    // minimum time between polls
        private bool threadRunning = false;
        private bool isDisableLogging = false;
        private bool useFahrenheit = false;
        private List<BasicMonitor> monitors = null;
        private List<BasicMonitor> serviceMonitors = new List<BasicMonitor>();
        private bool isMonitorLoggingEnabled = false;
        private List<uint> activeControlIds = null;

        public event Action OnLostConnection;

        public event PerfTuneCommon.Interfaces.MonitorStateChangeDelegate OnMonitorStateChanged;

        public event MonitorDataChangedHandler OnMonitorDataChanged;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="directConnect">Use direct connect to service, bypass callback interface</param>
        public Xtu3MonitoringModel(bool directConnect)
        {
            this.connection = IoC.Resolve<IClientLibrary>().Monitoring;

            this.eventLibrary = IoC.Resolve<IClientLibrary>().EventBroadcastLibrary;
            this.eventLibrary.OnMonitorStateChanged += this.EventLibraryOnMonitorStateChanged;

            this.pollingPeriod = defaultPollingPeriod;

            // Monitor list is captured once here; later changes on the service are not seen.
            List<ClientMonitor> serviceSupportedMonitors = this.connection.GetAvailableMonitors();

            foreach (ClientMonitor m in serviceSupportedMonitors)
            {
                var ui = new BasicMonitor {
                    Id = m.Id.ToString(),
					DisplayName = m.Name,
                    Units = m.Units,
                };

                ui.Minimum = m.Minimum;
                ui.Maximum = m.Maximum;

                if (!string.IsNullOrEmpty(m.FormatString))
                {
                   ui.FormatString = m.FormatString;
                }

                serviceMonitors.Add(ui);
            }
        }

        /// <summary>
        /// Retrieves list of the currently available monitors.
        /// </summary>
        /// <returns>List of monitors</returns>
        public List<BasicMonitor> GetAvailableMonitors()
        {
            try
            {
                // Builds the returned list lazily under a lock; callers share the same list and
                // monitor objects.
                lock (this)
                {
                    if (monitors == null)
                    {
                        monitors = new List<BasicMonitor>();
                        // Return the Monitors gathered from service initialization
                        foreach (BasicMonitor m in serviceMonitors)
                        {
                            monitors.Add(m);
                        }
                    }

                    return monitors;
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.ToString() + "Exception occurred getting available monitors");
                throw;
            }
        }

        /// <summary>
        /// Gets data from specified monitors
        /// </summary>
        /// <param name="monitorIds">List of Ids of monitor to retrieve data from</param>
        /// <returns>List of Monitor data</returns>
        public List<MonitorData> GetMonitorData(List<string> monitorIds)
        {
            // we're not going to support this
            var retVal = new List<MonitorData>();

            return retVal;
        }

        /// <summary>
        /// Returns empty data; only signals a lost connection once the polling thread has been
        /// cleared.
        /// </summary>
        public MonitorData GetMonitorData(string monitorId)
        {
            MonitorData retValue = new MonitorData();

            try
            {
                // if pollingThread is null -- maybe the thread died because of error caught in try-catch in RunPollingLoop()
                // therefore we can no longer communicate w/ the service and want to kill the entire XTU UI
                if (this.pollingThread == null)
                {
                    throw new Exception();
                }
            }
            catch
            {
                if (OnLostConnection != null)
                {
                    this.OnLostConnection();
                }
            }
            return retValue;
        }



        public void Start()
        {
            // Only one polling thread is started; a second call is ignored while pollingThread is
            // set.
            lock (this)
            {
                // If we're already running, return
                if (this.pollingThread != null)
                {
                    return;
                }

                // indicate connection is running
                threadRunning = true;

                pollingThread = new Thread(new ThreadStart(RunThread));

                // Start it up
                pollingThread.Start();
            }
        }

        /// <summary>
        /// Waits for the loop to end, then raises an empty data event. pollingThread is never
        /// reset, so Start cannot start again.
        /// </summary>
        public void Stop()
        {
            if (!threadRunning || pollingThread == null)
            {
                return;
            }

            threadRunning = false;
            pollingThread.Join();

            if (OnMonitorDataChanged != null)
            {
                OnMonitorDataChanged(this, new MonitorDataEventArgs());
            }
        }

		public void StartMonitorPolling()
		{
			this.connection.Start();
		}

		public void StopMonitorPolling()
		{
			this.connection.Stop();
		}

        public bool IsRunning()
        {
            return this.connection.IsRunning();
        }

		private void EventLibraryOnMonitorStateChanged(bool status)
		{
			if (this.OnMonitorStateChanged != null)
			{
				this.OnMonitorStateChanged(status);
			}
		}

        public bool MonitorsReady()
        {
            // check to see if monitors are ready
            foreach (BasicMonitor m in serviceMonitors)
            {
                // Monitor IDs are numeric strings; a non-numeric one makes Convert throw.
                uint id = System.Convert.ToUInt32(m.Id);

                if (!this.connection.MonitorIsReady(id))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the list; entries that are not unsigned integers are skipped. The order here
        /// sets the CSV column order.
        /// </summary>
        public void SetActiveMonitorControlIds(List<string> controlIds)
        {
            activeControlIds = new List<uint>();
            foreach (var item in controlIds)
            {
                uint id;
                if (uint.TryParse(item, out id))
                {
                    activeControlIds.Add(id);
                }
            }
        }

        /// <summary>
        /// Enable/Disable monitor logging
        /// </summary>
        /// <param name="ifEnable"></param>
        public void SetMonitorLoggingStatus(bool ifEnable)
        {
            isMonitorLoggingEnabled = ifEnable;
        }

        /// <summary>
        /// Update the polling period
        /// </summary>
        /// <param name="newPeriod">New period in ms</param>
        public void UpdateMonitorPollingPeriod(int newPeriod)
        {
            // The value is not checked against minimumPollingPeriod.
            this.pollingPeriod = newPeriod;

            this.connection.UpdatePollingPeriod(newPeriod);
        }

        /// <summary>
        /// Update logging Status
        /// </summary>
        /// <param name="isDisable"></param>
        public void UpdateLoggingStatus(bool isDisable)
        {
            this.isDisableLogging = isDisable;

            this.connection.UpdateLoggingStatus(isDisable);
        }

        public void UpdateTemperatureUnits(bool isFahrenheit)
        {
            useFahrenheit = isFahrenheit;
        }

        /// <summary>
        /// Handles creating a log file if logging is currently enabled, else it simply creates a writer
        /// </summary>
        /// <returns>The stream writer for this file</returns>
        private StreamWriter CreateMonitorLogFile()
        {
            StreamWriter fileWriter = null;
            try
            {
                var logFilePath = Path.Combine(BravaRex.Common.FileSystemCommon.XtuMonitorLogsDirectory, "MonitorLog" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".csv");
                fileWriter = File.CreateText(logFilePath);
                if (fileWriter != null)
                {
                    // Where files have no access control (Mono), the log is written all the same.
                    try
                    {
                    File.SetAccessControl(logFilePath, new FileSecurity(logFilePath, AccessControlSections.Audit));
                    }
                    catch (PlatformNotSupportedException)
                    {
                    }
                }
            }
            catch
            {
                if (fileWriter != null)
                {
                    fileWriter.Dispose();
                    fileWriter = null;
                }
                Logging.LogError("Failed to Create Monitor Log File");
            }

            return fileWriter;
        }

        /// <summary>
        /// Inits the log file by writing the heading row
        /// </summary>
        /// <param name="fileWriter">The file writer</param>
        /// <param name="monitorLookup">The available monitors by id</param>
        private void InitializeLogFile(StreamWriter fileWriter, Dictionary<uint, BasicMonitor> monitorLookup)
        {
            // write the timestamp heading column always first
            fileWriter.Write("TimeStamp,");

            BasicMonitor tempMon = null;
            string monitorHeading;

            // The last column is found by value, so a repeated ID equal to the last one drops its
            // comma too.
            foreach (var id in activeControlIds)
            {
                // We should always find the ID, but just to be safe
                if (monitorLookup.ContainsKey(id))
                {
                    tempMon = monitorLookup[id];

                    if (!id.Equals(activeControlIds[activeControlIds.Count - 1]))
                    {
                        monitorHeading = tempMon.DisplayName + ",";
                    }
                    else
                    {
                        monitorHeading = tempMon.DisplayName;
                    }

                    fileWriter.Write(monitorHeading);
                }
            }

            fileWriter.Write(System.Environment.NewLine);
        }

        /// <param name="writerToClose">The file writer to close</param>
        private void CloseMonitorLogFile(StreamWriter writerToClose)
        {
            try
            {
                writerToClose.Close();
            }

            catch
            {
                Logging.LogError("Failed to Close Monitor Log File ");
            }
        }

        /// <summary>
        /// Polls monitors at specified intervals and notifies UI of data changes
        /// </summary>
        private void RunThread()
        {
            // Initialize dictionary of returnable monitors
            Dictionary<uint, BasicMonitor> monitorLookup = new Dictionary<uint, BasicMonitor>();
            foreach (var m in GetAvailableMonitors())
            {
                uint n;
                if (uint.TryParse(m.Id, out n))
                {
                    if (monitorLookup.ContainsKey(n))
                    {
                        Logging.LogWarning("There are multiple monitors with the id " + m.Id + " from the GetAvailableMonitors call");
                    }
                    else
                    {
                        monitorLookup.Add(n, m);
                    }
                }
            }

            int sleepTime = 0;
            // Monitor log variables
            StreamWriter monitorLogWriter = null;

            // continue polling until told to exit
            while (threadRunning)
            {
                // sleep in small segments so that exit notification is not delayed.
                int delayTime = minimumPollingPeriod;
                // Sleeps in slices of at most 100 ms so Stop takes effect quickly. With period
                // 1000 and 350 ms spent polling, the rest is slept as 100 ms slices plus a 50 ms
                // one.
                if (this.pollingPeriod - sleepTime < minimumPollingPeriod)
                {
                    delayTime = this.pollingPeriod - sleepTime;
                }

                if (delayTime > 0)
                {
                    Thread.Sleep(delayTime);
                    sleepTime += delayTime;
                }

                // don't poll until we've slept...
                if (sleepTime < pollingPeriod)
                {
                    continue;
                }

                // The time spent polling counts toward the next wait, so polls start about
                // pollingPeriod apart.
                DateTime start = DateTime.Now;

                //
				// Get monitors and update them in our list
				//
                try
                {
                    var values = this.connection.GetValues();
                    foreach (var kvp in monitorLookup)
                    {
                        decimal val;
                        if(values.TryGetValue(kvp.Key, out val))
                        {
                            kvp.Value.UpdateValue(val);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError(ex.ToString() + "Exception polling monitors, determine if we can still talk to service");
                    // For the UI, if an exception is caught in between the connection updates, disable the app and bring up lost connection UI
                    if (OnLostConnection != null)
                    {
                        // Polling ends only if someone listens for lost connection; otherwise
                        // errors are logged and polling continues.
                        threadRunning = false;
                        this.OnLostConnection();
                        break;
                    }
                }

                if (isMonitorLoggingEnabled)
                {
                    // Monitor Logging -- only if at least monitors have been updated/gathered
                    // len(activeControlIds) > 0 ensures that we always see at least one monitor in a log file
                    // When certain Pages have NO monitors no .csv file should be output
                    // When most Pages have no monitors at all this causes very undesireable behavior
                    if (monitorLookup.Count > 0 && activeControlIds != null && activeControlIds.Count > 0)
                    {
                        // Create log file
                        if (monitorLogWriter == null)
                        {
                            monitorLogWriter = CreateMonitorLogFile();
                            if (monitorLogWriter != null)
                            {
                                InitializeLogFile(monitorLogWriter, monitorLookup);
                            }
                            else
                            {
                                Logging.LogError("Monitor log file writer could not be created.");
                            }
                        }

                        // Write monitor session
                        if (monitorLogWriter != null)
                        {
                            BasicMonitor tempMonitor = null;
                            monitorLogWriter.Write(DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ",");
                            foreach (var id in activeControlIds)
                            {
                                // Again this should always be the case, but still do these checks just to be safe
                                if (monitorLookup.ContainsKey(id))
                                {
                                    tempMonitor = monitorLookup[id];

                                    decimal monitorValue;

                                    if (this.useFahrenheit && (CpuCoreTemperatureMonitors.Contains(id) || id == CpuPackageTemperatureMonitor))
                                    {
                                        // Celsius to Fahrenheit: 50 becomes 9/5 × 50 + 32 = 122.
                                        monitorValue = 9.0M / 5.0M * tempMonitor.Value + 32M;
                                    }
                                    else
                                    {
                                        monitorValue = tempMonitor.Value;
                                    }

                                    // Values are quoted so the culture's decimal separator cannot
                                    // split a column.
                                    string monitorValueString = "\"" + monitorValue.ToString("0.####") + "\"";

                                    if (!id.Equals(activeControlIds[activeControlIds.Count - 1]))
                                    {
                                        monitorValueString += ",";
                                    }

                                    monitorLogWriter.Write(monitorValueString);
                                }
                            }

                            monitorLogWriter.Write(Environment.NewLine);
                        }
                    }
                }
                else
                {
                    // Close & Destroy log file
                    if (monitorLogWriter != null)
                    {
                        // Turning logging off closes the file; turning it on again opens a new,
                        // timestamped one.
                        CloseMonitorLogFile(monitorLogWriter);
                    }
                    monitorLogWriter = null;
                }

                // calculate latest time it took to refresh
                sleepTime = (int)(DateTime.Now - start).TotalMilliseconds;
            }

            // Close & Destroy log file
            isMonitorLoggingEnabled = false;
            if (monitorLogWriter != null)
            {
                CloseMonitorLogFile(monitorLogWriter);
            }
            monitorLogWriter = null;
        }
    }
}
