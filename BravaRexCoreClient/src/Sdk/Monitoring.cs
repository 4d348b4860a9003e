namespace Intel.Overclocking.SDK.Monitoring
{
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.Core.Client;

    /// <summary>
    /// The server's monitors: which there are, their values, and the server's polling of them.
    /// </summary>
    public interface IMonitoringLibrary
    {
        bool Initialize();

        List<ClientMonitor> GetAvailableMonitors();

        decimal GetValue(uint id);

        /// <summary>
        /// The current value of every monitor, by id, in one call.
        /// </summary>
        IDictionary<uint, decimal> GetValues();

        bool MonitorIsReady(uint id);

        void Start();

        void Stop();

        bool IsRunning();

        /// <summary>
        /// The server's polling period, in milliseconds.
        /// </summary>
        void UpdatePollingPeriod(int period);

        /// <summary>
        /// Switches logging off (or back on) for every process of the suite.
        /// </summary>
        void UpdateLoggingStatus(bool isDisable);
    }

    /// <summary>
    /// The process's one monitoring library, a client of the server through its
    /// MonitoringConnection: over the pipe, or in-process once ClientLibrary.Initialize has
    /// registered a direct connection.
    /// </summary>
    public class MonitoringLibrary : IMonitoringLibrary
    {
        private readonly object sync = new object();
        private MonitoringConnection connection;

        public static MonitoringLibrary Instance { get; } = new MonitoringLibrary();

        /// <summary>
        /// Connects unless connected already (a new connection then lists the monitors once);
        /// false when the server cannot be reached. The connection takes the registered
        /// IClientLibrary for the names of drive monitors.
        /// </summary>
        public bool Initialize()
        {
            lock (sync)
            {
                if (connection == null || connection.Server == null)
                {
                    connection = new MonitoringConnection();
                    connection.Initialize(IoC.IsRegistered<IDirectServerConnection>());
                }

                return connection.Server != null;
            }
        }

        public List<ClientMonitor> GetAvailableMonitors()
        {
            return connection.GetAvailableMonitors();
        }

        public decimal GetValue(uint id)
        {
            return connection.GetValue(id);
        }

        public IDictionary<uint, decimal> GetValues()
        {
            return connection.Server.GetValues();
        }

        public bool MonitorIsReady(uint id)
        {
            return connection.MonitorIsReady(id);
        }

        public void Start()
        {
            connection.Server.Start();
        }

        public void Stop()
        {
            connection.Server.Stop();
        }

        public bool IsRunning()
        {
            return connection.Server.IsRunning();
        }

        public void UpdatePollingPeriod(int period)
        {
            connection.Server.UpdatePollingPeriod(period);
        }

        public void UpdateLoggingStatus(bool isDisable)
        {
            Log.DisableXtuLogging(isDisable);
        }
    }
}
