using static Intel.Telemetry;
using BravaRex.Common;
using BravaRex.Core.Client;
using PerfTune.Managers.Interfaces;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace PerfTune.Managers
{
    /// <summary>
    /// Telemetry Manager
    /// </summary>
    public class TelemetryManager : ITelemetryManager
    {
        /// <summary>
        /// Active Telemetry Session
        /// </summary>
        private static IntPtr session;
        /// <summary>
        /// Segments are built once per Initialize by SetupSegments and handed to the telemetry
        /// config.
        /// </summary>
        List<KeyValuePair<string, string>> initializeSegments;
        private bool telemetryRunning = false;

        //  Values required for Initialization of Telemetry
        private string appName = "XTU";
        private readonly string telemetryId = "YOUR_TELEMETRY_ID";

        /// <summary>
        /// TelemetryManager Constructor. Makes sure the session id has a default value.
        /// </summary>
        public TelemetryManager()
        {
            // session is static, so constructing another TelemetryManager resets the handle shared
            // by every instance.
            session = IntPtr.Zero;
            TelemetryRunning = false;
        }

        /// <summary>
        /// Property for telemetry status
        /// </summary>
        public bool TelemetryRunning
        {
            get
            {
                return this.telemetryRunning;
            }

            private set
            {
                this.telemetryRunning = value;
            }
        }

        /// <summary>
        /// Gets the telemetry id
        /// </summary>
        public string TelemetryId
        {
            get
            {
                return this.telemetryId;
            }
        }

        /// <summary>
        /// Initialize Telemetry
        /// </summary>
        /// <returns>Operation status</returns>
        public bool Initialize()
        {
            // Returns false when already running, so the caller cannot tell "already running"
            // apart from a failed start.
            if (telemetryRunning)
            {
                return false;
            }

            // Create a config with the app name, version and Telemetry Id used by XTU. Include the OEM information as well
            int result = 0;
            // SetupSegments runs WMI and IoC lookups outside the try block, so any exception from
            // it reaches the caller of Initialize.
            initializeSegments = SetupSegments();

            Config cfg = new Config
            {
                AppName = appName,
                AppVersion = BravaRex.Common.VersionInformation.Version,
                TelemetryId = TelemetryId,
                Segments = initializeSegments,
                Options = "{\"sys_consent\": false}",
                StoreFolder = FileSystemCommon.XtuDataDirectory
            };

            // Initialize Telemetry with the configured info. If any of it fails, log an error and abort
            try
            {
                result = Intel.Telemetry.Initialize(cfg);
                Logging.LogImportant("Telemetry Initialize Result: " + result.ToString("X8"));
            }
            catch(Exception e)
            {
                Logging.LogError("Exception in Telemetry Manager Initialize : " + e.ToString());
                telemetryRunning = false;
            }

            // Directory access is removed whatever the initialize result was. It comes after the
            // library call because that call is handed XtuDataDirectory as its store folder.
            FileSystemCommon.RemoveTelemetryDirectoryAccess();

            // A non-zero result means the library did not initialize, so no session is started.
            if (result != 0)
            {
                telemetryRunning = false;
                return telemetryRunning;
            }

            // Start session. If we fail, log an error and abort
            telemetryRunning = BeginSession();
           
            return telemetryRunning;
        }

        /// <summary>
        /// Each band includes its upper bound: 10 gives "0-10C" and 10.5 gives "10-20C". Above 90
        /// the exact value is returned, e.g. 95.5 gives "95.5C". Negative values give "&lt; 0C".
        /// </summary>
        public string GetTemperatureRange(decimal temp)
        {
            if (temp < 0)
                return "< 0C";
            else if (temp <= 10)
                return "0-10C";
            else if (temp <= 20)
                return "10-20C";
            else if (temp <= 30)
                return "20-30C";
            else if (temp <= 40)
                return "30-40C";
            else if (temp <= 50)
                return "40-50C";
            else if (temp <= 60)
                return "50-60C";
            else if (temp <= 70)
                return "60-70C";
            else if (temp <= 80)
                return "70-80C";
            else if (temp <= 90)
                return "80-90C";
            else
                return temp.ToString() + "C";
        }

        /// <summary>
        /// Begin Session
        /// </summary>
        /// <returns>Operation status</returns>
        public bool BeginSession()
        {
            // Start session. If we fail, log an error and abort
            try
            {
                // session is passed by ref so the library can write the new handle into the shared
                // static field.
                int result = Intel.Telemetry.BeginSession(ref session);
                Logging.LogInfo("Telemetry BeginSession Result:" + result.ToString("X8") + "Session ID: " +  session.ToString());

                if (result != 0)
                {
                    Logging.LogError("Telemetry BeginSession was not Success");
                    return false;
                }

            }
            catch(Exception e)
            {
                Logging.LogError("Exception in Telemetry Manager BeginSession : " + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Record an event with a count associated
        /// </summary>
        /// <param name="dataName">Name of the value to log</param>
        /// <param name="dataCount">Value to log</param>
        public void RecordEvent(string dataName, uint dataCount)
        {
            try
            {
                // Events are dropped without logging while telemetry is not running.
                if (telemetryRunning)
                {
                    int result = Intel.Telemetry.RecordEvent(session, dataName, dataCount);
                    if (result != 0)
                    {
                        Logging.LogError("RecordEvent Is not success. Result:" + result.ToString());
                    }
                }
            }
            catch(Exception e)
            {
                Logging.LogError("Exception in Telemetry Manager RecordEvent : " + e.ToString());
            }
        }

        /// <summary>
        /// Records an event along with an include segment that adds info to this event
        /// </summary>
        /// <param name="eventName"> Event name to log</param>
        /// <param name="dataCount"> Number of occurences of the event</param>
        /// <param name="segment">Segment that contains additional info about this Event. Required</param>
        public void RecordEvent(string eventName, uint dataCount, IEnumerable<KeyValuePair<string, string>> segment)
        {
            try
            {
                if (telemetryRunning)
                {
                    // The segment is passed through unchanged and adds extra key/value data to
                    // this event only.
                    int result = Intel.Telemetry.RecordEvent(session, eventName, dataCount, segment);
                    if (result != 0)
                    {
                        Logging.LogError("RecordEvent Is not success. Result:" + result.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError("RecordEvent failed with Exception." + e?.ToString());
            }
        }

        /// <summary>
        /// Attaches an Event to a session
        /// </summary>
        /// <param name="eventName">Event name to log</param>
        /// <param name="dataCount">Number of occurences of the event</param>
        /// <param name="sum">Sum of values to accompany the event</param>
        /// <param name="segment">Segment that contains additional info about this Event. Required</param>
        public void RecordEvent(string eventName, uint dataCount, double sum, IEnumerable<KeyValuePair<string, string>> segment)
        {
            try
            {
                if (telemetryRunning)
                {
                    int result = Intel.Telemetry.RecordEvent(session, eventName, dataCount, sum, segment);
                    if (result != 0)
                    {
                        Logging.LogError("RecordEvent Is not success. Result:" + result.ToString());
                    }
                }
            }
            catch(Exception e)
            {
                Logging.LogError("Exception in Telemetry Manager RecordEvent : " + e.ToString());
            }
        }

        /// <summary>
        /// Attaches a file to event
        /// </summary>
        /// <param name="eventName">Name of the event the file is attached to</param>
        /// <param name="payload">File to attach</param>
        public void Attach(string eventName, byte[] payload)
        {
            try
            {
                // Attachments are dropped without logging while telemetry is not running.
                if (telemetryRunning)
                {
                    int result = Intel.Telemetry.Attach(session, eventName, payload);
                    if (result != 0)
                    {
                        Logging.LogError("Telemetry Attach is not success. Result:" + result.ToString());
                    }
                }
            }
            catch(Exception e)
            {
                Logging.LogError("Exception in Telemetry Manager Attach : " + e.ToString());
            }
        }

        /// <summary>
        /// Attaches a file to event with additional segment to it
        /// </summary>
        /// <param name="eventName">Name of the event the file is attached to</param>
        /// <param name="payload">File to attach</param>
        /// <param name="segments">Additional Segments associated with the Event</param>
        public void Attach(string eventName, byte[] payload, IEnumerable<KeyValuePair<string, string>> segments)
        {
            try
            {
                if (telemetryRunning)
                {
                    int result = Intel.Telemetry.Attach(session, eventName, payload , segments);
                    if (result != 0)
                    {
                        Logging.LogError("Telemetry Attach is not success. Result:" + result.ToString());
                    }
                }
            }
            catch(Exception e)
            {
                Logging.LogError("Exception in Telemetry Manager Attach : " + e.ToString());
            }
        }

        /// <summary>
        /// Ends the Session
        /// </summary>
        /// <returns>Operation status</returns>
        public bool EndSession()
        {
            try
            {
                // Does not check telemetryRunning; it always uses whatever handle is in session.
                int result = Intel.Telemetry.EndSession(session);
                if (result != 0)
                {
                    Logging.LogError("Telemetry EndSession is not Successful");                    
                    return false;
                }

                Logging.LogInfo("Telemetry EndSession is Successful");
                return true;
            }
            catch(Exception e)
            {
                Logging.LogError("Exception while Telemetry EndSession" + e?.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deinitializes the telemetry manager. If this is not called then uploads won't work until next time XTU is reopened
        /// </summary>
        public void DeInitialize()
        {
            // Does nothing unless Initialize succeeded, so calling it twice is harmless.
            if (telemetryRunning)
            {

                try
                {
                    // The EndSession result is ignored; deinitialize goes ahead either way.
                    EndSession();

                    int result = Intel.Telemetry.Deinitialize();
                    if (result != 0)
                    {
                        Logging.LogWarning("Telemetry DeInitialize is not Successful");
                        // The flag is cleared even on failure, so a later DeInitialize call will
                        // not try again.
                        telemetryRunning = false;
                        return;
                    }
                    Logging.LogInfo("Telemetry DeInitialize is Successful");
                    telemetryRunning = false;
                    // The upload runs only after a successful deinitialize. Its options ask it to
                    // wait and not to show anything, and its result is not checked.
                    result = Intel.Telemetry.Upload(TelemetryId, "{\"show\":false, \"wait\":true}");
                }
                catch(Exception e)
                {
                    Logging.LogError("Exception in Telemetry Manager DeInitialize : " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Setting up OEM defined segments
        /// </summary>
        private List<KeyValuePair<string, string>> SetupSegments()
        {
            // Four segments in a fixed order: IGFX, DGFX, Motherboard, PlatformType.
            List<KeyValuePair<string, string>> segments = new List<KeyValuePair<string, string>>();

            // Is GFX present
            IClientLibrary clientLibrary = IoC.Resolve<IClientLibrary>();
            // IGFX is "1" when the processor reports integrated graphics, otherwise "0".
            segments.Add(new KeyValuePair<string, string>(key: "IGFX", value: (clientLibrary.ServiceInfo.Processor.IsIntegratedGraphicsPresent() ? "1" : "0")));

            // Graphics Processor used
            segments.Add(new KeyValuePair<string, string>(key: "DGFX", value: GetDgfxBrandString()));

            // Motherboard Details
            segments.Add(new KeyValuePair<string, string>(key: "Motherboard", value: GetMotherBoardBrandString()));

            // Platform Type
            segments.Add(new KeyValuePair<string, string>(key: "PlatformType", value: GetPlatformType()));

            return segments;
        }

        /// <summary>
        /// Tries to get Graphics brand string if available
        /// </summary>
        /// <returns>Dgfx brand string or empty</returns>
        private string GetDgfxBrandString()
        {
            ISystemInfoManager systemInfoManager = IoC.Resolve<ISystemInfoManager>();

            // GraphicsName0 is preferred, GraphicsName1 is the fallback, and an empty string is
            // returned when neither exists.
            var gfxName0 = systemInfoManager.GetComponents().FirstOrDefault(x => x.Category == "Graphics" && x.Id == "GraphicsName0");
            if (gfxName0 != null)
            {
                return gfxName0.Value;
            }

            var gfxName1 = systemInfoManager.GetComponents().FirstOrDefault(x => x.Category == "Graphics" && x.Id == "GraphicsName1");
            if (gfxName1 != null)
            {
                return gfxName1.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the motherboard brand string served by OEM
        /// </summary>
        /// <returns>MotherBoard string</returns>
        private string GetMotherBoardBrandString()
        {
            using (ManagementObjectSearcher Moc = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
            {
                // When no board is found, all three fields stay empty and the result is "--".
                string Vendor = string.Empty, Model = string.Empty, SN = string.Empty;
                // Each Get() call runs the WMI query again. If more than one board object is
                // returned, the values from the last one win.
                if (Moc.Get().Count > 0)
                {
                    foreach (ManagementObject Mo in Moc.Get())
                    {
                        foreach (PropertyData Pd in Mo.Properties)
                        {
                            if (Pd.Name == "Manufacturer")
                            {
                                Vendor = Pd.Value?.ToString() ?? string.Empty;
                            }
                            if (Pd.Name == "Product")
                            {
                                Model = Pd.Value?.ToString() ?? string.Empty;
                            }
                            if (Pd.Name == "SerialNumber")
                            {
                                SN = Pd.Value?.ToString() ?? string.Empty;
                            }
                        }
                    }
                }
                // Format is Manufacturer-Product-SerialNumber, e.g. "A-B-C".
                var result = Vendor + "-" + Model + "-" + SN;
                return result;
            }
        }

        /// <summary>
        /// Gets Platform Type Desktop/Mobile
        /// </summary>
        /// <returns></returns>
        private string GetPlatformType()
        {
            // The presence of any battery instance marks the machine as Mobile. Any WMI exception
            // gives "Desktop".
            try
            {
                using (ManagementObjectSearcher Moc = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_Battery"))
                {
                    if (Moc.Get().Count > 0)
                    {
                        return "Mobile";
                    }
                }

                // Win32_PortableBattery is checked only when Win32_Battery returned nothing.
                using (ManagementObjectSearcher Moc = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_PortableBattery"))
                {
                    if (Moc.Get().Count > 0)
                    {
                        return "Mobile";
                    }
                }
            }
            catch (Exception)
            {
                return "Desktop";
            }

            return "Desktop";
        }

    }
}
