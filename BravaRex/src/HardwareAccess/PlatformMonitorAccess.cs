/*
 * Exposes a fixed set of hardware monitors as pairs of id and reader. The constructor records each
 * monitor's id and range in a list and puts its read function in a dictionary.
 * GetMonitorCurrentValue then runs that reader when asked. Readers built on Sample share one
 * cached snapshot of the telemetry node and the per-core temperature array, refreshed under a lock
 * once it is older than the sample age, while mailbox readers go to the mailbox on every call.
 * Start and stop only flip a flag, so values can be read before StartMonitors and after
 * StopMonitors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Newtonsoft.Json.Linq;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The platform's monitors: core temperatures from the framework's per-core thermal provider
    /// (the package temperature is the hottest core, and thermal throttling is that core at
    /// Platform.SOC.Info.TjMax), power, utilization, core voltage, current and throttling from
    /// the Platform.SOC.Telemetry node, and the clocks from the OC mailbox: the base clocks, and
    /// ratios that monitors 17, 20 and 1004 report (XtuMonitoring scales them by the SoC base
    /// clock, monitor 1012). Telemetry and temperatures are read once per MinimumSampleAge.
    /// </summary>
    public class PlatformMonitorAccess : IHardwareMonitorAccess
    {
        /// <summary>
        /// Readers called within this span of the last refresh reuse the cached data: calls at 0 ms
        /// and 60 ms share one sample, and a call at 150 ms takes a new one.
        /// </summary>
        private static readonly TimeSpan MinimumSampleAge = TimeSpan.FromMilliseconds(100);

        private readonly IIpfService ipf;
        private readonly IOcMailboxAccess mailbox;
        private readonly Dictionary<uint, Func<decimal>> readers = new Dictionary<uint, Func<decimal>>();
        private readonly List<HardwareMonitorData> monitors = new List<HardwareMonitorData>();
        private readonly object sync = new object();
        /// <summary>
        /// Starts at DateTime.MinValue so the first Sample call always refreshes.
        /// </summary>
        private DateTime sampled = DateTime.MinValue;
        private JToken telemetry;
        /// <summary>
        /// Empty until the first refresh; readers index P-cores from 0 and E-cores from the P-core
        /// count.
        /// </summary>
        private decimal[] temperatures = new decimal[0];
        private bool started;

        public PlatformMonitorAccess(IIpfService ipf, IOcMailboxAccess mailbox, IPlatformInformation platform)
        {
            this.ipf = ipf;
            this.mailbox = mailbox;
            // Without an IPF connection no monitor is registered, so AvailableMonitors is empty
            // and every read returns decimal.MinValue.
            if (ipf.IpfStatus != IpfConnectionStatus.IPF_CONNECTION_OK)
            {
                return;
            }

            int pCores = (int)platform.NumPhysicalPCores;
            int eCores = (int)platform.NumPhysicalECores;
            // Read once here and used both as the temperature monitors' maximum and as the
            // throttling threshold.
            decimal tjMax = ipf.GetUintValue("Platform.SOC.Info.TjMax");

            // DefaultIfEmpty keeps Max from throwing on the empty array before the first refresh,
            // giving 0 instead.
            Add(2701131777, 0, tjMax, () => Sample(() => temperatures.DefaultIfEmpty(0).Max()));
            // Any core at or above TjMax gives 1: readings 88 and 100 with a TjMax of 100 report
            // 1.
            Add(MonitorIdHelper.ThermalThrottling, 0, 1, () => Sample(() => temperatures.Any(t => t >= tjMax) ? 1 : 0));
            Add(MonitorIdHelper.PowerLimitThrottling, 0, 1, () => Sample(() => (bool)telemetry["PowerLimitThrottling"] ? 1 : 0));
            Add(MonitorIdHelper.CurrentLimitThrottling, 0, 1, () => Sample(() => (bool)telemetry["CurrentLimitThrottling"] ? 1 : 0));
            Add(1000, 0, 500, () => Sample(() => (decimal)telemetry["PackagePower"]));
            Add(1003, 0, 2, () => Sample(() => (decimal)telemetry["CoreVoltage"]));
            Add(1008, 0, 100, () => Sample(() => (decimal)telemetry["Utilization"]));
            Add(1013, 0, 500, () => Sample(() => (decimal)telemetry["PackageCurrent"]));
            Add(17, 0, 120, () => Sample(() => (decimal)telemetry["MemoryRatio"]));
            // Each domain's field lies 4 apart from VfFields, so domain value n reads VfFields +
            // 4n; these readers skip Sample and read the mailbox on every call.
            Add(20, 0, 255, () => mailbox.ReadMailboxValue(OcMailboxAccess.VfFields + 4u * (byte)MailboxDomain.CLR));
            Add(1004, 0, 255, () => mailbox.ReadMailboxValue(OcMailboxAccess.VfFields + 4u * (byte)MailboxDomain.Ragtime));
            Add(1012, 0, 200, () => mailbox.ReadFormattedMailboxValue(OcMailboxAccess.SocBaseClock));
            Add(1010, 0, 10, () => Gigahertz(OcMailboxAccess.PCoreTurboRatioLimits));
            Add(1011, 0, 10, () => Gigahertz(OcMailboxAccess.ECoreTurboRatioLimits));

            // Stops at whichever runs out first, the P-core count or the monitor ids, so cores
            // beyond the id list get no monitor.
            for (int i = 0; i < pCores && i < MonitorIdHelper.CoreTemperature.Count; i++)
            {
                // Copied because a lambda capturing the for variable would share it and read its
                // final value.
                int core = i;
                Add(MonitorIdHelper.CoreTemperature[i], 0, tjMax, () => Sample(() => temperatures[core]));
                Add(MonitorIdHelper.CoreFrequency[i], 0, 10000, () => Megahertz(OcMailboxAccess.PCoreRatioLimits + (uint)core));
            }

            for (int i = 0; i < eCores && i < MonitorIdHelper.ECoreTemperature.Count; i++)
            {
                int core = i;
                // E-core temperatures sit after the P-core entries, at index pCores + core.
                Add(MonitorIdHelper.ECoreTemperature[i], 0, tjMax, () => Sample(() => temperatures[pCores + core]));
                Add(MonitorIdHelper.ECoreFrequency[i], 0, 10000, () => Megahertz(OcMailboxAccess.ECoreRatioLimits + (uint)core));
            }
        }

        public IEnumerable<HardwareMonitorData> AvailableMonitors => monitors;

        public bool MonitorsReady => started;

        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            // Unknown ids yield decimal.MinValue instead of throwing.
            return readers.TryGetValue(monitorId, out Func<decimal> read) ? read() : decimal.MinValue;
        }

        public void StartMonitors()
        {
            // Only sets the flag MonitorsReady reports; no reader checks it.
            started = true;
        }

        /// <summary>
        /// Values are read when asked for, so the polling period needs nothing here.
        /// </summary>
        public void UpdatePollingPeriod(int period)
        {
        }

        public void StopMonitors()
        {
            started = false;
        }

        /// <summary>
        /// One lock covers both the refresh and the evaluation, so a reader never mixes telemetry
        /// from one sample with temperatures from another.
        /// </summary>
        private decimal Sample(Func<decimal> value)
        {
            lock (sync)
            {
                if (DateTime.UtcNow - sampled > MinimumSampleAge)
                {
                    telemetry = ipf.GetIpfNode("Platform.SOC.Telemetry");
                    // Asks for every core the framework counts, 0 through CoreCount - 1.
                    var cores = Enumerable.Range(0, (int)ipf.CoreCount);
                    IpfPerCoreResponse response = ipf.GetPerCoreValues(CommonDefinitions.PerCoreFeature.Temperature, ipf.ConvertCoresListToGroupAffinities(cores), false);
                    temperatures = response.Data.Select(t => (decimal)t).ToArray();
                    // Stamped after the reads, so the age counts from the end of the refresh.
                    sampled = DateTime.UtcNow;
                }

                return value();
            }
        }

        private decimal Megahertz(uint ratioField)
        {
            // Ratio times base clock: a ratio of 48 with a base clock of 100 gives 4800.
            return mailbox.ReadMailboxValue(ratioField) * mailbox.ReadFormattedMailboxValue(OcMailboxAccess.BaseClock);
        }

        private decimal Gigahertz(uint ratioField)
        {
            // The same product divided by 1000: 4800 becomes 4.8.
            return Megahertz(ratioField) / 1000m;
        }

        /// <summary>
        /// A repeated id would add a second list entry while the dictionary kept only the last
        /// reader.
        /// </summary>
        private void Add(uint id, decimal minimum, decimal maximum, Func<decimal> read)
        {
            monitors.Add(new HardwareMonitorData { MonitorId = id, Minimum = minimum, Maximum = maximum });
            readers[id] = read;
        }
    }
}
