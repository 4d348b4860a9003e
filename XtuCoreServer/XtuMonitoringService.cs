using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BravaRex.Common;
using BravaRex.XtuApplication;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// The monitoring endpoint over the engine's IMonitoring, which the server keeps polling.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class XtuMonitoringService : IXtuMonitoring
    {
        private readonly IMonitoring monitoring;

        public XtuMonitoringService(IMonitoring monitoring)
        {
            this.monitoring = monitoring;
        }

        /// <summary>
        /// Every process is accepted; its id is logged.
        /// </summary>
        public bool Connect(int processId)
        {
            Log.LogInformation("Monitoring client connected from process {0}", processId);
            return true;
        }

        public void Ping()
        {
        }

        public List<XtuMonitorData> GetMonitorIds()
        {
            return monitoring.AvailableControls.Select(m => new XtuMonitorData { Id = m.MonitorId, Minimum = m.Minimum, Maximum = m.Maximum }).ToList();
        }

        /// <summary>
        /// The latest reading; a monitor not read yet (not ready) has none and the call fails.
        /// </summary>
        public decimal GetValue(uint id)
        {
            return monitoring.CurrentValues[id];
        }

        public bool MonitorIsReady(uint id)
        {
            return monitoring.CurrentValues.ContainsKey(id);
        }

        public Dictionary<uint, decimal> GetValues()
        {
            return monitoring.CurrentValues.ToDictionary(v => v.Key, v => v.Value);
        }

        public void Start()
        {
            monitoring.Start();
        }

        public void Stop()
        {
            monitoring.Stop();
        }

        public bool IsRunning()
        {
            return monitoring.IsRunning;
        }

        public void UpdatePollingPeriod(int period)
        {
            monitoring.UpdatePollingPeriod(period);
        }
    }
}
