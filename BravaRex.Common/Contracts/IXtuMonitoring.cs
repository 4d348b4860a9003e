using System.Collections.Generic;
using System.ServiceModel;

namespace BravaRex.Common
{
    /// <summary>
    /// The server's monitoring endpoint (net.pipe://localhost/ExtremeTuningUtility/Monitoring).
    /// </summary>
    [ServiceContract]
    public interface IXtuMonitoring
    {
        /// <summary>
        /// Registers the calling process; false refuses the connection.
        /// </summary>
        [OperationContract]
        bool Connect(int processId);

        [OperationContract]
        void Ping();

        [OperationContract]
        List<XtuMonitorData> GetMonitorIds();

        [OperationContract]
        decimal GetValue(uint id);

        [OperationContract]
        bool MonitorIsReady(uint id);

        /// <summary>
        /// The current value of every monitor, by id.
        /// </summary>
        [OperationContract]
        Dictionary<uint, decimal> GetValues();

        /// <summary>
        /// Start, Stop and UpdatePollingPeriod (milliseconds) drive the server's polling of the
        /// monitors.
        /// </summary>
        [OperationContract]
        void Start();

        [OperationContract]
        void Stop();

        [OperationContract]
        bool IsRunning();

        [OperationContract]
        void UpdatePollingPeriod(int period);
    }
}
