using System.Collections.Generic;
using System.Linq;

namespace BravaRex.Common
{
    /// <summary>
    /// Monitor ids the clients look up by meaning. Per-core monitors are numbered from 0xA2000000
    /// (kind in bits 15:8, core in bits 7:0: P-cores 0-7, E-cores from 0x10); the single ids are
    /// those of XtuMetadata's MonitorMetadata.xml.
    /// </summary>
    public static class MonitorIdHelper
    {
        public const uint ThermalThrottling = 3;
        public const uint PowerLimitThrottling = 22;
        public const uint CurrentLimitThrottling = 23;

        public static IReadOnlyList<uint> CoreFrequency { get; } = PerCore(0x01, 0, 8);
        public static IReadOnlyList<uint> CoreVoltage { get; } = PerCore(0x02, 0, 8);
        public static IReadOnlyList<uint> CoreTemperature { get; } = PerCore(0x03, 0, 8);
        public static IReadOnlyList<uint> ECoreFrequency { get; } = PerCore(0x01, 0x10, 16);
        public static IReadOnlyList<uint> ECoreVoltage { get; } = PerCore(0x02, 0x10, 16);
        public static IReadOnlyList<uint> ECoreTemperature { get; } = PerCore(0x03, 0x10, 16);

        /// <summary>
        /// Memory timing monitors; this build has none (the memory speed is monitor 17).
        /// </summary>
        public static IEnumerable<uint> MemoryTimingMonitors { get; } = new uint[0];

        /// <summary>
        /// The monitors that read 1 while the processor throttles, with the reason each names.
        /// </summary>
        public static IReadOnlyDictionary<uint, string> throttleMonitors { get; } = new Dictionary<uint, string>
        {
            { ThermalThrottling, "Thermal Throttling" },
            { PowerLimitThrottling, "Power Limit Throttling" },
            { CurrentLimitThrottling, "Current Limit Throttling" }
        };

        public static string GetThrottleMonitorName(uint monitorId)
        {
            return throttleMonitors.TryGetValue(monitorId, out string name) ? name : monitorId.ToString();
        }

        /// <summary>
        /// How a monitor is named where its metadata cannot be read: its id, as ControlIdHelper
        /// names a control.
        /// </summary>
        public static string MonitorIdToMonitorName(uint monitorId)
        {
            return ControlIdHelper.ControlIdToString(monitorId);
        }

        private static uint[] PerCore(uint kind, uint firstCore, int count)
        {
            return Enumerable.Range(0, count).Select(i => 0xA2000000u | (kind << 8) | (firstCore + (uint)i)).ToArray();
        }
    }

    /// <summary>
    /// The monitors the GUI shows as throttling indicators. Only ThermalThrottling is a monitor of
    /// this build's service; the other ids belong to no monitor here.
    /// </summary>
    public enum MonitorGroup : uint
    {
        ThermalThrottling = MonitorIdHelper.ThermalThrottling,
        TVAThermalThrottling,
        NonTVAThermalThrottling,
        HWPThermal,
        CoreTemperature,
        PECICurrentTemperature,
        ePcieT
    }
}
