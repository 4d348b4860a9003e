/*
 * Builds a flat list of labelled system details for display, first from local WMI queries and then
 * from values the tuning server reports. GetAvailableSystemInfo asks GetSystemInfoClass for each
 * WMI class in turn and reads each instance's properties through GetSystemInfoProperty. It passes
 * memory sizes and dates through the two formatters before wrapping each value in a
 * ClientSystemInfoItem. That item carries a category, an id, a label, an instance number and a
 * sort order. Failures shrink the result rather than abort it: a class WMI cannot supply adds no
 * rows, and an exception while reading server items is logged while the WMI rows already gathered
 * are still returned.
 */
namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using BravaRex.Common;

    /// <summary>
    /// Provides a client-side view of system properties for display
    /// </summary>
    public class ClientSystemInfo
    {
        /// <summary>
        /// Holds category names for callers; the "XTU" value equals the category string given to
        /// the service, client, driver and session rows built below.
        /// </summary>
        public static class SystemInfoCategory
        {
            /// <summary>
            /// Property category for XTU-specific properties
            /// </summary>
            public const string Xtu = "XTU";
        }

        /// <summary>
        /// Get Available System Info the server
        /// </summary>
        /// <returns>List of system info items</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502: Reduce cyclomatic complexity to 25.", Justification = "Reducing complexity from 26 to 25 is not necessary.")]
        public static List<ClientSystemInfoItem> GetAvailableSystemInfo()
        {
            // Rows are appended group by group: Memory, Graphics, BIOS, Operating System,
            // Motherboard, then the server-supplied groups. Ordering within a group is carried by
            // each item's last constructor argument, not by list position.
            List<ClientSystemInfoItem> systemInfoList = new List<ClientSystemInfoItem>();

            // Get the hardware info from WMI
            ulong installedMemory = 0;

            // Receives each class's instance count from GetSystemInfoClass; it is zero whenever
            // the query returned null, so the loops and guards below never pass a null collection
            // on.
            int systemInfoInstances = 0;

            // Memory information
            ManagementObjectCollection memoryInfo = ClientSystemInfo.GetSystemInfoClass("Win32_PhysicalMemory", out systemInfoInstances);
            // Memory rows use instance + 1 as their InstanceId, numbering banks from 1. This
            // leaves InstanceId 0 for the total row added after the loop.
            for (int instance = 0; instance < systemInfoInstances; instance++)
            {
                // The last argument, 1 to 5 across the bank's rows, is the display order within
                // one bank.
                systemInfoList.Add(new ClientSystemInfoItem("Memory", "MemoryBankLabel" + instance, "Bank Label", ClientSystemInfo.GetSystemInfoProperty(memoryInfo, "BankLabel", instance), string.Empty, instance + 1, 1));
                systemInfoList.Add(new ClientSystemInfoItem("Memory", "MemoryDeviceLocator" + instance, "Device Locator", ClientSystemInfo.GetSystemInfoProperty(memoryInfo, "DeviceLocator", instance), string.Empty, instance + 1, 2));
                systemInfoList.Add(new ClientSystemInfoItem("Memory", "MemoryDefault Speed" + instance, "Default Speed", ClientSystemInfo.GetSystemInfoProperty(memoryInfo, "Speed", instance) + " MHz", string.Empty, instance + 1, 3));

                string capacityProperty = ClientSystemInfo.GetSystemInfoProperty(memoryInfo, "Capacity", instance);

                // An empty or non-numeric capacity string counts as zero toward the total, so the
                // bank's rows are still listed.
                ulong capacity;
                ulong.TryParse(capacityProperty, NumberStyles.Integer, CultureInfo.InvariantCulture, out capacity);
                installedMemory += capacity;

                // The raw capacity string is formatted on its own. For example, "8589934592" bytes
                // is divided by 1024 three times to give "8.00 GB".
                systemInfoList.Add(new ClientSystemInfoItem("Memory", "MemoryCapacity" + instance, "Capacity", ClientSystemInfo.WmiMemoryFormatter(capacityProperty), string.Empty, instance + 1, 4));
                systemInfoList.Add(new ClientSystemInfoItem("Memory", "MemoryManufacturer" + instance, "Manufacturer", ClientSystemInfo.GetSystemInfoProperty(memoryInfo, "Manufacturer", instance), string.Empty, instance + 1, 5));
            }

            // The total row is skipped when no bank produced a parsable capacity, for example when
            // WMI returned no memory instances.
            if (installedMemory > 0)
            {
                // Total Physical Memory
                systemInfoList.Add(new ClientSystemInfoItem("Memory", "TotalInstalledMemory", "Total Installed Memory", ClientSystemInfo.WmiMemoryFormatter(installedMemory.ToString(CultureInfo.InvariantCulture)), string.Empty, 0, 0));
            }

            // The out parameter is always assigned by GetSystemInfoClass, so this reset does not
            // change what the loop sees.
            systemInfoInstances = 0;
            // Graphics rows use the zero-based loop index as InstanceId, unlike memory banks.
            ManagementObjectCollection graphicsInfo = ClientSystemInfo.GetSystemInfoClass("Win32_VideoController", out systemInfoInstances);
            for (int instance = 0; instance < systemInfoInstances; instance++)
            {
                systemInfoList.Add(new ClientSystemInfoItem("Graphics", "GraphicsName" + instance, "Name", ClientSystemInfo.GetSystemInfoProperty(graphicsInfo, "Name", instance), string.Empty, instance, 1));
                systemInfoList.Add(new ClientSystemInfoItem("Graphics", "GraphicsCompatibility" + instance, "Compatibility", ClientSystemInfo.GetSystemInfoProperty(graphicsInfo, "AdapterCompatibility", instance), string.Empty, instance, 2));
                // AdapterRAM arrives as a byte count and is scaled with the same formatter as
                // memory capacity.
                systemInfoList.Add(new ClientSystemInfoItem("Graphics", "GraphicsRAM" + instance, "RAM", ClientSystemInfo.WmiMemoryFormatter(ClientSystemInfo.GetSystemInfoProperty(graphicsInfo, "AdapterRAM", instance)), string.Empty, instance, 3));
                systemInfoList.Add(new ClientSystemInfoItem("Graphics", "GraphicsDACType" + instance, "DAC Type", ClientSystemInfo.GetSystemInfoProperty(graphicsInfo, "AdapterDACType", instance), string.Empty, instance, 4));
                systemInfoList.Add(new ClientSystemInfoItem("Graphics", "GraphicsDriverVersion" + instance, "Driver Version", ClientSystemInfo.GetSystemInfoProperty(graphicsInfo, "DriverVersion", instance), string.Empty, instance, 5));
                systemInfoList.Add(new ClientSystemInfoItem("Graphics", "GraphicsDriverDate" + instance, "Driver Date", ClientSystemInfo.WmiDateTimeFormatter(ClientSystemInfo.GetSystemInfoProperty(graphicsInfo, "DriverDate", instance)), string.Empty, instance, 6));
            }

            // BIOS, operating system, baseboard and enclosure are read as single instances through
            // the overload that takes the first object in the collection.
            ManagementObjectCollection biosInfo = ClientSystemInfo.GetSystemInfoClass("Win32_BIOS", out systemInfoInstances);
            if (systemInfoInstances > 0 && biosInfo != null)
            {
                systemInfoList.Add(new ClientSystemInfoItem("BIOS", "BIOSManufacturer", "Manufacturer", ClientSystemInfo.GetSystemInfoProperty(biosInfo, "Manufacturer"), string.Empty, 0, 1));
                systemInfoList.Add(new ClientSystemInfoItem("BIOS", "BIOSVersion", "Version", ClientSystemInfo.GetSystemInfoProperty(biosInfo, "SMBIOSBIOSVersion"), string.Empty, 0, 2));
                systemInfoList.Add(new ClientSystemInfoItem("BIOS", "BIOSReleaseDate", "Release Date", ClientSystemInfo.WmiDateTimeFormatter(ClientSystemInfo.GetSystemInfoProperty(biosInfo, "ReleaseDate")), string.Empty, 0, 3));
            }

            ManagementObjectCollection osInfo = ClientSystemInfo.GetSystemInfoClass("Win32_OperatingSystem", out systemInfoInstances);
            if (systemInfoInstances > 0 && osInfo != null)
            {
                systemInfoList.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemManufacturer", "Manufacturer", ClientSystemInfo.GetSystemInfoProperty(osInfo, "Manufacturer"), string.Empty, 0, 1));
                systemInfoList.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemName", "Name", ClientSystemInfo.GetSystemInfoProperty(osInfo, "Caption"), string.Empty, 0, 2));
                systemInfoList.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemVersion", "Version", ClientSystemInfo.GetSystemInfoProperty(osInfo, "Version"), string.Empty, 0, 3));
                systemInfoList.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemServicePack", "Service Pack", ClientSystemInfo.GetSystemInfoProperty(osInfo, "CSDVersion"), string.Empty, 0, 4));
                systemInfoList.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemSystemName", "System Name", ClientSystemInfo.GetSystemInfoProperty(osInfo, "CSName"), string.Empty, 0, 5));
                systemInfoList.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemBootDevice", "Boot Device", ClientSystemInfo.GetSystemInfoProperty(osInfo, "BootDevice"), string.Empty, 0, 6));
            }

            ManagementObjectCollection motherboardInfo = ClientSystemInfo.GetSystemInfoClass("Win32_BaseBoard", out systemInfoInstances);
            if (systemInfoInstances > 0 && motherboardInfo != null)
            {
                systemInfoList.Add(new ClientSystemInfoItem("Motherboard", "MotherboardManufacturer", "Manufacturer", ClientSystemInfo.GetSystemInfoProperty(motherboardInfo, "Manufacturer"), string.Empty, 0, 1));
                systemInfoList.Add(new ClientSystemInfoItem("Motherboard", "MotherboardModel", "Model", ClientSystemInfo.GetSystemInfoProperty(motherboardInfo, "Product"), string.Empty, 0, 2));
                systemInfoList.Add(new ClientSystemInfoItem("Motherboard", "MotherboardVersion", "Version", ClientSystemInfo.GetSystemInfoProperty(motherboardInfo, "Version"), string.Empty, 0, 3));
                systemInfoList.Add(new ClientSystemInfoItem("Motherboard", "MotherboardSerialNumber", "Serial Number", ClientSystemInfo.GetSystemInfoProperty(motherboardInfo, "SerialNumber"), string.Empty, 0, 4));
            }

            // The enclosure's asset tag is filed under the Motherboard category with order 5, so
            // it sorts after the four baseboard rows.
            ManagementObjectCollection enclosureInfo = ClientSystemInfo.GetSystemInfoClass("Win32_SystemEnclosure", out systemInfoInstances);
            if (systemInfoInstances > 0 && enclosureInfo != null)
            {
                systemInfoList.Add(new ClientSystemInfoItem("Motherboard", "MotherboardAssetTag", "Asset Tag", ClientSystemInfo.GetSystemInfoProperty(enclosureInfo, "SMBIOSAssetTag"), string.Empty, 0, 5));
            }

            // Get the XTU-specific info from the server
            try
            {
                // Everything from resolving the client library to the last lookup sits in one try
                // block. A failure at any point keeps only the server rows added before it.
                IServiceInfoConnection serverInfo = IoC.Resolve<IClientLibrary>().ServiceInfo;

                // Go get watchdog information
                string watchdogPresent;
                // TryLookupItem returns false both when there is no server connection and when the
                // server's value is null or empty. As a result, each server row here appears only
                // when it has a non-empty value.
                if (serverInfo.TryLookupItem("WatchdogPresent", out watchdogPresent))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("Watchdog", "WatchdogPresent", "Watchdog Present", watchdogPresent, string.Empty, 0, 0));
                }

                string watchdogRunning;
                if (serverInfo.TryLookupItem("WatchdogRunning", out watchdogRunning))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("Watchdog", "RunningAtBoot", "Running at Boot", watchdogRunning, string.Empty, 0, 0));
                }

                string watchdogFailed;
                if (serverInfo.TryLookupItem("WatchdogFailed", out watchdogFailed))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("Watchdog", "WatchdogFailed", "Failed", watchdogFailed, string.Empty, 0, 0));
                }

                string cpuModel;
                if (serverInfo.TryLookupItem("BrandString", out cpuModel))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("Processor", "BrandString", "Brand String", cpuModel, string.Empty, 0, 0));
                }

                string numCpuCores;
                if (serverInfo.TryLookupItem("NumPhysicalCpuCores", out numCpuCores))
                {
                    // Processor rows are added in a different sequence from their display order:
                    // Instructions 1, Feature Flags 2, Turbo Overclockable 3, Possible Turbo Bins
                    // 4, Logical 5, Physical 6. Brand String and Microcode Update use 0.
                    systemInfoList.Add(new ClientSystemInfoItem("Processor", "PhysicalCpuCores", "Physical CPU Cores", numCpuCores, string.Empty, 0, 6));
                }

                string numLogicalCpuCores;
                if (serverInfo.TryLookupItem("NumLogicalCpuCores", out numLogicalCpuCores))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("Processor", "LogicalCpuCores", "Logical CPU Cores", numLogicalCpuCores, string.Empty, 0, 5));
                }

                int turboBinValue;
                // TryLookupIntItem succeeds only if the server string parses as an int. A
                // non-numeric value adds no turbo bin row.
                if (serverInfo.TryLookupIntItem("NumAllowedOCTurboBins", out turboBinValue))
                {
                    string turboBins = turboBinValue.ToString(CultureInfo.CurrentUICulture);
                    // Values of zero or less, and exactly 7, are shown as "Unlimited". Any other
                    // value is shown as its number, so 4 becomes "4".
                    if (turboBinValue <= 0 || turboBinValue == 7)
                    {
                        turboBins = "Unlimited";
                    }

                    systemInfoList.Add(new ClientSystemInfoItem("Processor", "OverclockableTurboBins", "Possible Turbo Bins", turboBins, string.Empty, 0, 4));
                }

                string overclockableTurbo;
                if (serverInfo.TryLookupItem("TurboOverclockable", out overclockableTurbo))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("Processor", "TurboOverclockable", "Turbo Overclockable", overclockableTurbo, string.Empty, 0, 3));
                }

                string featureFlags;
                if (serverInfo.TryLookupItem("FeatureFlags", out featureFlags))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("Processor", "FeatureFlags", "Feature Flags", featureFlags, string.Empty, 0, 2));
                }

                string cpuInstructionSets;
                if (serverInfo.TryLookupItem("InstructionSets", out cpuInstructionSets))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("Processor", "Instructions", "Instructions", cpuInstructionSets, string.Empty, 0, 1));
                }

                int microcodeUpdateWmiValue = 0;
                if (serverInfo.TryLookupIntItem("MicrocodeUpdate", out microcodeUpdateWmiValue))
                {
                    // Shown as uppercase hex with a 0x prefix; 47 becomes "0x2F". A negative int
                    // prints its 32-bit two's complement, so -1 becomes "0xFFFFFFFF".
                    systemInfoList.Add(new ClientSystemInfoItem("Processor", "MicrocodeUpdate", "Microcode Update", string.Format(CultureInfo.InvariantCulture, "0x{0:X}", microcodeUpdateWmiValue), string.Empty, 0, 0));
                }

                string serviceVerison = string.Empty;
                if (serverInfo.TryLookupItem("ServiceVersion", out serviceVerison))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("XTU", "XtuServiceVersion", "Service Version", serviceVerison, string.Empty, 0, 0));
                }

                string clientVersion = string.Empty;
                if (serverInfo.TryLookupItem("ClientVersion", out clientVersion))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("XTU", "XtuClientVersion", "Client Version", clientVersion, string.Empty, 0, 0));
                }

                string hardwareSupportDriver = string.Empty;
                // Driver version rows are added only when the lookup succeeds and the returned
                // string is non-empty.
                if (serverInfo.TryLookupItem("IocbiosDriverVersion", out hardwareSupportDriver) && !string.IsNullOrEmpty(hardwareSupportDriver))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("XTU", "XtuIocbiosDriverVersion", "Intel Overclocking Bios Driver Version", hardwareSupportDriver, string.Empty, 0, 0));
                }

                string cpuControlDriver = string.Empty;
                if (serverInfo.TryLookupItem("AcpiDriverVersion", out cpuControlDriver) && !string.IsNullOrEmpty(cpuControlDriver))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("XTU", "XtuAcpiDriverVersion", "Intel Acpi Control Driver Version", cpuControlDriver, string.Empty, 0, 0));
                }

                string watchdogDriver = string.Empty;
                if (serverInfo.TryLookupItem("WdtDriverVersion", out watchdogDriver) && !string.IsNullOrEmpty(watchdogDriver))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("XTU", "XtuWdtDriverVersion", "Intel ICC Watchdog Timer Driver Version", watchdogDriver, string.Empty, 0, 0));
                }

                string serviceSessionId = string.Empty;
                if (serverInfo.TryLookupItem("ServiceSessionId", out serviceSessionId))
                {
                    systemInfoList.Add(new ClientSystemInfoItem("XTU", "XtuServiceSessionId", "XTU Session Id", serviceSessionId, string.Empty, 0, 0));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so callers always receive a list,
                // possibly holding only the WMI rows or nothing at all.
                Log.LogError(ex, "Exception reading client system info");
            }

            return systemInfoList;
        }

        /// <summary>
        /// Reduces a WMI CIM datetime string of the form yyyyMMddHHmmss.ffffff followed by a signed
        /// UTC offset to a short date in the current culture. Null or empty input gives an empty
        /// string.
        /// </summary>
        private static string WmiDateTimeFormatter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            // trim the time zone
            input = input.Substring(0, input.IndexOfAny(new char[] { '+', '-' }));

            // The offset was cut off above, so AssumeUniversal reads the remaining digits as UTC.
            // Only the calendar date is kept and printed.
            DateTimeOffset result;
            if (DateTimeOffset.TryParseExact(
                    input,
                    "yyyyMMddHHmmss.FFFFFF",
                    CultureInfo.CurrentUICulture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal,
                    out result))
            {
                // Return date without time
                return result.ToUniversalTime().Date.ToShortDateString();
            }

            // If the trimmed text does not match the pattern, it is returned as is, without the
            // offset.
            return input;
        }

        /// <summary>
        /// Turns a byte count string into a value with two decimals and a binary unit. Each
        /// division by 1024 moves one step along the suffix list; inputs below 1024, including
        /// negative ones, stay in Bytes.
        /// </summary>
        private static string WmiMemoryFormatter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            string[] suffix = { "Bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

            decimal byteCount;
            // Parsing uses the current culture, and a string that is not a number is returned
            // unchanged. For example, "4294967296" is divided three times to give "4.00 GB".
            if (decimal.TryParse(input, out byteCount))
            {
                int order = 0;
                while (byteCount >= 1024)
                {
                    order++;
                    byteCount /= 1024;
                }

                return string.Format(CultureInfo.CurrentCulture, "{0:F2} {1}", byteCount, suffix[order]);
            }

            return input;
        }

        /// <summary>
        /// Returns every instance of the class along with its count, or null with a count of zero
        /// when WMI returns none.
        /// A query WMI cannot answer is treated the same way.
        /// </summary>
        private static ManagementObjectCollection GetSystemInfoClass(string wmiClass, out int count)
        {
            // Selects all properties of every instance of the named class from the default WMI
            // scope.
            string queryStr = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", wmiClass);

            // The searcher is disposed when this method returns, on the success path and on the
            // error path alike.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryStr))
            try
            {
                // Count is set before Get runs, so the out parameter has a value even if the call
                // throws.
                count = 0;
                var classes = searcher.Get();
                count = classes.Count;
                if (count > 0)
                {
                    return classes;
                }

                // An empty result is logged and turned into null. The caller then sees a count of
                // 0 and skips that group.
                Log.LogError("No WMI objects retrieved for class " + wmiClass);
                return null;
            }
            catch (Exception ex)
            {
                // A class WMI lacks, or no WMI at all (as under Mono).
                Log.LogError(ex, "No WMI objects retrieved for class " + wmiClass);
                count = 0;
                return null;
            }
        }

        /// <summary>
        /// Reads the property from the first object, for classes treated as having one instance.
        /// </summary>
        private static string GetSystemInfoProperty(ManagementObjectCollection wmiClassObjects, string property)
        {
            return GetSystemInfoProperty(wmiClassObjects, property, 0);
        }

        /// <summary>
        /// Walks the collection, counting objects until it reaches the requested index, and returns
        /// that object's property as text. If the property is null at that index, the counter moves
        /// past the index, so no later object can match and the result is an empty string. An index
        /// beyond the collection also gives an empty string.
        /// </summary>
        private static string GetSystemInfoProperty(ManagementObjectCollection wmiClassObjects, string property, int index)
        {
            try
            {
                Contract.Assert(wmiClassObjects != null, "The query object list parameter must not be null.");

                int itemIndex = 0;
                foreach (ManagementObject obj in wmiClassObjects)
                {
                    // GetPropertyValue throws for a property the class does not define. The catch
                    // below turns that into an empty value plus a log entry naming the property.
                    object value = obj.GetPropertyValue(property);
                    if (value != null && itemIndex == index)
                    {
                        string strValue = value.ToString();
                        return strValue;
                    }

                    itemIndex++;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                // An error from any one property only blanks that row's value; the caller keeps
                // building the rest of the list.
                Log.LogError(ex, "Exception thrown while retrieving property: " + property);
                return string.Empty;
            }
        }
    }
}
