using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// Hardware monitors; check MonitorsReady before reading values.
    /// </summary>
    public interface IHardwareMonitorAccess
    {
        IEnumerable<HardwareMonitorData> AvailableMonitors { get; }
        bool MonitorsReady { get; }

        /// <summary>
        /// Returns the value of the monitor with the provided ID.
        /// </summary>
        /// <returns>The monitor's value, or Decimal.MinValue if the monitor ID is not valid.</returns>
        decimal GetMonitorCurrentValue(uint monitorId);
        /// <summary>
        /// Starts all available monitors.
        /// </summary>
        void StartMonitors();
        /// <summary>
        /// Changes how often running monitors are sampled.
        /// </summary>
        void UpdatePollingPeriod(int period);
        void StopMonitors();
    }
}
