namespace PlatformDetection {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Management;
    using BravaRex.Common;
    public class PlatformDetect : IPlatformDetect {
        // Device ID list of GT4e
        static readonly string[] Gt4DeviceID = new string[] {"193B", "1932"};
        // WMI namespace to pull Device info from
        private const string WmiNamespace = @"\root\cimv2";

        // WQL query to get Device IDs
        private const string WqlQuery = "Select HardwareID, DeviceID from Win32_PnPEntity";

        // WMI Object List from Windows
        private static ManagementObjectCollection wmiObjectList;
        // Used to indicate whether a GT4 is present or not
        private bool graphicsSupported;

        // Used to indicate whether we can install GT4 drivers or not
        private bool gfxT4Enabled = false;

        /// <summary>
        /// initialize Platform Detection
        /// </summary>
        public PlatformDetect()
        {
            Log.LogImportant("Initializing WMI Based Platform Detection");
            GetObjectCollection();
            // Both detection methods depend on the collection filled just above; when it is null,
            // each method only logs an error and leaves its flag false.
            GetGT4Enabled();
            GetGraphicsInfo();
        }

        /// <summary>
        /// True once any vendor-8086 PCI hardware ID carries a display base class.
        /// </summary>
        public bool IsiGfxPresent {
            get {
                return graphicsSupported;
            }
        }

        /// <summary>
        /// True when a vendor-8086 PCI device ID matches an entry in Gt4DeviceID.
        /// </summary>
        public bool IsGt4Enable { get { return gfxT4Enabled; } }

        /// <summary>
        /// Function to get list of device present on PC and get Object Collection.
        /// </summary>
        private static void GetObjectCollection()
        {
            try
            {
                // The collection is static and cached, so every later instance reuses the first
                // query's results and never sees devices added afterwards. If the query fails it
                // stays null and is retried by the next instance.
                if (wmiObjectList == null)
                {
                    Log.LogInformation("Creating WMI Object Searcher - Namespace = {0} Query = \"{1}\"", WmiNamespace, WqlQuery);

                    ConnectionOptions con = new ConnectionOptions();
                    ManagementScope ms = new ManagementScope(WmiNamespace, con);
                    ObjectQuery objQuery = new ObjectQuery(WqlQuery);

                    using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(ms, objQuery))
                    {
                        // Get() returns the collection before the searcher is disposed; the two
                        // later loops each enumerate that same collection.
                        wmiObjectList = objSearcher.Get();    // Retrieve the list of objects matching the search criteria
                    }
                    Log.LogInformation("Search Object Created - Object List Retrieved");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"{ex.ToString()}" + "Exception thrown while retrieving WMI object collection for query: " + WqlQuery);

            }
        }

        /// <summary>
        /// Function to detect whether GT4 enabled or not.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "chipsetID")]
        private void GetGT4Enabled()
        {
            // Reset first so that any failure part way through leaves false unless a match was
            // already seen.
            gfxT4Enabled = false;

            try
            {
                Contract.Assert(wmiObjectList != null, "WMI object collection must not be null.");

                Log.LogInformation("Searching object list for platform ID");
                // Search for Target Device in WMI Object List
                foreach (ManagementBaseObject obj in wmiObjectList)
                {
                    // Every entry is assumed to have a DeviceID; a null here makes Split throw and
                    // abandons the scan.
                    string deviceId = (string)obj["DeviceID"];

                    // Separate HardwareID in to individual objects for further processing
                    string[] deviceIdParts = deviceId.Split(new char[] { '\\' });
                    string[] deviceKeyValue = null;
                    ushort chipsetID = 0x0;

                    // Verify that Device ID is PCI device
                    if (deviceIdParts.Length > 0 && deviceIdParts[0] == "PCI")
                    {
                        // Separate out individual key-value pairs of Device ID
                        deviceKeyValue = deviceIdParts[1].Split(new char[] { '&' });
                        // At least vendor and device parts are needed, as in "VEN_8086&DEV_xxxx".
                        if (deviceKeyValue.Length < 2)
                            continue;

                        // Determine whether VEN = "8086"
                        if(deviceKeyValue[0] != "VEN_8086")
                            continue;

                        // The segment after the first '_' in the second '&' part is the device ID,
                        // compared as text, so case and width must match the entries exactly, e.g.
                        // "DEV_193B" yields "193B". A part with no '_' throws here, which ends the
                        // whole search.
                        if (Gt4DeviceID.Contains(deviceKeyValue[1].Split(new char[] { '_' })[1]))
                        {
                            gfxT4Enabled = true;
                        }
                        // The parsed value is never read; a non-hex device ID throws here and
                        // stops the scan of the remaining devices, though a match already found
                        // stays set.
                        chipsetID = Convert.ToUInt16(deviceKeyValue[1].Split(new char[] { '_' })[1], 16);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to get platform device Id via WMI.");
                Log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Function to list all device present on PC and find if iGfx is installed or not
        /// </summary>
        private void GetGraphicsInfo()
        {
            // Stays false on every path except a display-class match.
            graphicsSupported = false;

            try
            {
                Contract.Assert(wmiObjectList != null, "WMI object collection must not be null.");

                Log.LogInformation("Searching object list for integrated graphics devices");
                // Search for iGfx in WMI Object List
                foreach (ManagementBaseObject obj in wmiObjectList)
                {
                    string[] hardwareId = (string[])obj["HardwareID"];
                    // Some entries carry no hardware IDs; skipping them keeps the scan going.
                    if (hardwareId == null)
                    {
                        continue;
                    }

                    // Process each Hardware ID in list of HardwareIds
                    foreach (string rawHardwareId in hardwareId)
                    {
                        // Separate HardwareID in to individual objects for further processing
                        string[] hardwareIdParts = rawHardwareId.Split(new char[] { '\\' });
                        string[] deviceKeyValue = null;

                        // Verify that Hardware ID is PCI device
                        if (hardwareIdParts.Length > 0 && hardwareIdParts[0] == "PCI")
                        {
                            // Separate out individual key-value pairs of Hardware ID
                            deviceKeyValue = hardwareIdParts[1].Split(new char[] { '&' });
                            // IDs holding only a vendor part carry no class code to test.
                            if (deviceKeyValue.Length < 2)
                                continue;

                            // Determine whether VEN = "8086"
                            if (deviceKeyValue[0] != "VEN_8086")
                                continue;

                            // The class code is not at a fixed position among the parts, so every
                            // part is scanned for the "CC" key.
                            for (int i = 0; i < deviceKeyValue.Length; i++)
                            {
                                string[] deviceClass = deviceKeyValue[i].Split(new char[] { '_' });
                                if (deviceClass.Length < 2)
                                    continue;

                                // Find subclass of the device
                                if (deviceClass[0] == "CC")
                                {
                                    // Only the first two hex digits of the class code are the base
                                    // class, e.g. "CC_030000" gives 0x03, so display subclasses
                                    // all count. A code shorter than two characters throws and
                                    // ends the search with the flag false.
                                    uint devClass = Convert.ToUInt32(deviceClass[1].Substring(0, 2), 16);

                                    // If device is of class 'Display device'
                                    if (devClass == 0x03)
                                    {
                                        Log.LogImportant("Platform detection found integrated graphics device");
                                        graphicsSupported = true;
                                        // Returning on the first match skips the warning below,
                                        // which is logged both when nothing matched and when an
                                        // exception stopped the scan.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to obtain integrated graphics information via WMI.");
                Log.LogError(ex.ToString());
            }

            Log.LogWarning("Platform detection did not find an integrated graphics device.");
        }
    }
}
